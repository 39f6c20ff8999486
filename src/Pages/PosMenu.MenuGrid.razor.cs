using GarmeTo.POS.Components.Dialogs;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Navigation;
using GarmeTo.POS.Services.Printing;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The primary POS screen.
/// <para>
/// The engine renders every button (label, colours, position); clicking a category switches
/// the screen's active button class, and clicking a product rings it up on the current ticket.
/// </para>
/// </summary>
public partial class PosMenu : CosmicMainLayoutPageComponentBase, IAsyncDisposable
{
    /// <summary>The ASP layer pre-loaded a menu by putting its number on the query string.</summary>
    [SupplyParameterFromQuery(Name = "menu")]
    public int? MenuParam { get; set; }

    /// <summary>Open this ticket on load — sent back from the reports' works-order recall.</summary>
    [SupplyParameterFromQuery(Name = "ticketId")]
    public int? TicketIdParam { get; set; }

    private void OpenTicketParam()
    {
        // Each ticketId from the query is applied once. OnParametersSet runs on every re-render,
        // and without this guard a ticket the user has since switched away from would be reopened.
        if (TicketIdParam is not (> 0) || TicketIdParam == _appliedTicketParam) return;
        // The parameter is marked as applied before the lookup. A missing or closed ticket is
        // reported once, not on every parameter pass.
        _appliedTicketParam = TicketIdParam;
        var found = Engine.GetTicket(TicketIdParam!.Value);
        if (found is not { } ticket)
        {
            SetStatus($"Ticket {TicketIdParam} was not found.", "alert-danger");
            return;
        }

        if (ticket.IsPaid || ticket.IsVoided)
        {
            SetStatus($"Ticket #{ticket.TicketNumber} is already {(ticket.IsVoided ? "voided" : "paid")}.",
                "alert-warning");
            return;
        }

        // The current ticket is saved only when switching to a different ticket that already has
        // lines. An empty ticket, or a re-open of the same ticket, is left as it is.
        if (_ticket is not null && _ticket.Value.TicketId != ticket.TicketId && _ticketItems.Any())
            Engine.SaveTicket(_ticket.Value.TicketId);

        _ticket    = ticket;
        // An opened ticket always starts on seat 1.
        _seatNo    = 1;
        RefreshTicketState();
        SetStatus(string.IsNullOrEmpty(ticket.TableNumber)
                ? $"Ticket #{ticket.TicketNumber} opened."
                : $"Table {ticket.TableNumber}: ticket #{ticket.TicketNumber}.", "alert-info");
    }

    /// <summary>
    /// Captions can carry a Windows shortcut marker (<c>&amp;Cook Qty</c>) plus padding,
    /// so strip both.
    /// </summary>
    private static string CleanCaption(string caption) => (caption ?? "").Replace("&", "").Trim();

    private string _currentTitle
    {
        get => _currentTitleValue;
        set
        {
            _currentTitleValue = value;
            // Mirror the ring-up heading into the shell header.
            PageHeaderService.ScreenName = value;
        }
    }

    // ── Computed helpers ─────────────────────────────────────────────────────

    private int UnsentCount => _ticketItems.Count(i => i.SentToKitchen == 0 && i.Voided == 0);

    private double _amountToTender => _tenderQuote is { Applies: true } t ? t.Total : _amountDue;

    private void AskApproval(string permission, string action, int ticketId,
                             double amount, Action then)
    {
        _approvalPermission = permission;
        _approvalAction     = action;
        _approvalTicketId   = ticketId;
        _approvalAmount     = amount;
        _approvalContinue   = then;
        _showApproval       = true;
    }

    private void OnApproved(int approverId)
    {
        _showApproval = false;
        _approverId   = approverId;
        // The continuation is taken and cleared before it runs. That way, if it calls AskApproval
        // again, the new continuation it stores is not wiped afterwards, and a second OnApproved
        // cannot run the same action twice.
        var then = _approvalContinue;
        _approvalContinue = null;
        then?.Invoke();
    }

    private void CancelApproval()
    {
        _showApproval     = false;
        _approvalContinue = null;
        // The approver is reset on cancel so a later action does not carry an approver from a
        // request that was never granted.
        _approverId       = 0;
    }

    // ── Parameter changes ────────────────────────────────────────────────────

    protected override void OnParametersSet()
    {
        // On a back/forward navigation the blazor page is kept alive with the URL's
        // ?menu=N already applied — unlike re-clicking Ordering, which lands on the bare
        // root and must reset. So act only on a CHANGED menu param, or when the screen has
        // since moved off the menu it names, while leaving Ordering→Ordering a no-op.
        if (!_initialised)
        {
            // The first pass only records the query menu, because OnInitializedAsync loads that
            // menu itself. Acting on it here too would load it twice before the engine is
            // initialised.
            _appliedMenuParam = MenuParam;
            return;
        }

        // The ticket parameter is checked before the menu early-return below, so a navigation that
        // changes only ticketId still opens the ticket.
        OpenTicketParam();
        // The menu the screen is on is read from its first button. An empty grid counts as menu 0,
        // which never equals a positive parameter, so that menu is reloaded.
        var currentMenu = _buttons.Count > 0 ? _buttons[0].MenuNo : 0;
        if (MenuParam == _appliedMenuParam && (MenuParam is null || MenuParam == currentMenu))
            return;

        _appliedMenuParam = MenuParam;
        if (MenuParam is > 0 && Engine.GetMenuButtons(MenuParam.Value).Count > 0)
        {
            // The ASP layer handed us a specific menu — honour it rather than resetting.
            _menuStack.Clear();
            _categoryButtons = [];
            _currentTitle = $"Menu {MenuParam}";
            LoadMenu(MenuParam.Value);
        }
        else
        {
            GoToRootMenu();
        }
    }

    // ── Initialisation ───────────────────────────────────────────────────────

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Live resize repaginates: the grid's own box is the measure, and a window resize
            // changes it without any JS event of ours firing.
            _selfRef = DotNetObjectReference.Create(this);
            // The JS resize watcher calls back into OnViewportChanged through _selfRef, so the
            // reference must exist before either watcher starts.
            try { await JSRuntime.InvokeVoidAsync("posMenuWatchResize", _selfRef); }
            catch { /* JS unavailable — the grid keeps its current width */ }

            // Scanner / keyboard-wedge input lands anywhere on the page: the buffered watcher
            // sees a device's burst of keystrokes as one code and hands it to OnBarcodeScanned.
            try { _barcodeWatchToken = await JSRuntime.InvokeAsync<int>("BarcodeWatch.start", _selfRef); }
            catch { /* JS unavailable — auto-ring disabled */ }
        }

        // Measuring runs after every render, not just the first, because the section counts passed
        // to the fit can change with each loaded menu. It re-renders only when the fit really
        // changed, which stops a render loop.
        if (await MeasureGridAsync()) StateHasChanged();
    }

    protected override async Task OnInitializedAsync()
    {
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();

        // Fault containment: never let a broken DB/engine state blank the Ordering screen.
        try { await Engine.InitializeAsync(); }
        catch { /* the screen stays up without the engine */ }

        // Availability is captured after InitializeAsync, whether it succeeded or threw.
        // Everything below reads the engine only when the engine says it is available.
        _engineAvailable = Engine.IsAvailable;
        _nativeMode      = Engine.IsNativeMode;

        if (_engineAvailable && !Session.IsSelfCheckout && Engine.GetConfig("feature_future_orders") != "0")
        {
            var att = FutureOrders.Attention();
            // Attention is kept only when either count is non-zero. Null means nothing to show.
            _futureAttention = att.Item1 + att.Item2 > 0 ? att : null;
        }

        // Self checkout has no staff to permission-check: only tendering stays open.
        if (Session.IsSelfCheckout)
        {
            _canVoid       = false;
            _canTender     = true;
            _canManageCash = false;
            _canDiscount   = false;
        }
        else
        {
            _canVoid       = Engine.CheckPermission("can_void");
            _canManageCash = Engine.CheckPermission("can_manage_cash");
            _canTender     = Engine.CheckPermission("can_tender");
            _canDiscount   = Engine.CheckPermission("can_discount");
        }

        _occasions = Engine.GetOccasions();
        // The first occasion is the default choice. Line 214 can override it when occasions are
        // hidden.
        if (_occasions.Any()) _selectedOccasion = _occasions.First().OccasionId;
        LoadQuoteTimes();

        // Configurable-ordering layer: each feature reads its own switch from config, and
        // with occasions hidden the configured default occasion is preselected.
        _showOccasions = Engine.GetConfig("feature_occasions") != "0";
        _showParkButton = Engine.GetConfig("feature_park_ticket") != "0";
        // Tables need both the switch and at least one room. With no rooms, table features stay
        // off whatever the config says.
        _tablesEnabled = Engine.GetConfig("feature_tables") != "0"
                      && Engine.GetRooms().Count > 0;
        // Tabs and courses are off unless the config is exactly "1". The other features are on
        // unless the config is exactly "0".
        _tabsEnabled   = Engine.GetConfig("feature_tabs") == "1";
        _coursesEnabled = Engine.GetConfig("feature_courses") == "1";
        _modernButtons  = Engine.GetConfig("menu_button_style") != "classic";
        if (!_showOccasions && int.TryParse(Engine.GetConfig("default_occasion"), out var defOcc)
                            && defOcc > 0)
            _selectedOccasion = defOcc;
        LoadParkedTickets();

        // Order entry is ON unless the config turns it off.
        _orderEntryMode = Engine.GetConfig("order_entry_mode") != "0";

        // Set before the menu loads so later OnParametersSet passes compare against the loaded
        // menu instead of only recording it.
        _initialised = true;

        // ASP passes the target menu number via query string; honour it when it resolves.
        if (MenuParam is > 0 && Engine.GetMenuButtons(MenuParam.Value).Count > 0)
        {
            _menuStack.Clear();
            _categoryButtons = [];
            _currentTitle = $"Menu {MenuParam}";
            LoadMenu(MenuParam.Value);
        }
        else
        {
            GoToRootMenu();
        }

        // The ticket is opened last, after the menu and flags are in place, so its status message
        // is not cleared by LoadMenu, which resets _statusMessage.
        OpenTicketParam();
    }

    // ── Category buttons ─────────────────────────────────────────────────────
    //
    // The top row is the root menu's buttons that lead to a non-empty menu; each one
    // opens its column's menu and clears the in-menu trail.

    private static int CategoryTarget(InteropMenuInfo cat) =>
        int.TryParse(cat.MenuAction?.Trim(), out var target) ? target : cat.NextMenu;

    private string CategoryStyle(InteropMenuInfo cat, bool active)
    {
        if (!_modernButtons)
            // The engine's own swatch (pad_buttons.BgColor/FgColor), and the classic
            // inactive-row dim so the active column reads as the current one.
            return $"background-color: {cat.BgColorHex}; color: {cat.FgColorHex};"
                   + (active ? "" : " filter: saturate(0.55) brightness(0.97);");

        // Modern build: a neutral card with an accent strip in the category's stored colour.
        return "--btn-accent: " + AccentColor(cat) + ";";
    }

    private string ButtonStyle(InteropMenuInfo btn)
    {
        if (!_modernButtons)
            return $"background-color: {btn.BgColorHex}; color: {btn.FgColorHex};";

        // Modern build: every tile is a white card carrying a strip of the colour this
        // item holds on the engine's pad.
        return "--btn-accent: " + AccentColor(btn) + ";";
    }

    private static string AccentColor(InteropMenuInfo btn) =>
        // No stored colour, or one too light to show against a white card, falls back
        // to a quiet grey rule.
        btn.BgColor == 0 ? "#D9DBE0"
        : (btn.BgColor & 0xff) is var r && ((btn.BgColor >> 8) & 0xff) is var g
            && ((btn.BgColor >> 16) & 0xff) is var b
            && (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255 > 0.90
                ? "#D9DBE0" : btn.BgColorHex;

    private void SelectCategory(InteropMenuInfo cat)
    {
        var target = CategoryTarget(cat);
        // A category without a positive target is ignored, which leaves the current menu and trail
        // untouched.
        if (target <= 0) return;
        _menuStack.Clear();        // a column change clears the in-menu trail
        ClearPizza();
        ClearBuilderQuiet();       // a half-built mix-and-match ticket goes with the screen it was opened from
        _activeCategory = target;  // the button repaints `active` on its own re-render
        _currentTitle = cat.Caption ?? $"Menu {target}";
        LoadMenu(target);
    }

    private void GoToRootMenu()
    {
        _menuStack.Clear();
        var root = Engine.GetRootMenu();
        // The custom root declares its own category row: the sub-menu behind each
        // category button is that column. Keep only the part of the row that has real items.
        if (root is { } r && int.TryParse(r.MenuAction, out var rootTarget))
        {
            _categoryRootMenu = rootTarget;
            // Each category's target menu is queried to drop buttons that lead to an empty menu. A
            // category row therefore never opens a blank grid.
            _categoryButtons = Engine.GetMenuButtons(rootTarget)
                                     .Where(b => CategoryTarget(b) > 0
                                                 && Engine.GetMenuButtons(CategoryTarget(b)).Count > 0)
                                     .ToList();
            if (_categoryButtons.Count > 0)
            {
                // Opening the first category sets the title, active category and grid together.
                // Returning here skips the plain root load below.
                SelectCategory(_categoryButtons[0]);
                return;
            }
            _categoryButtons = [];    // fall through: the root itself carries the grid
            _currentTitle = r.Caption ?? "POS Menu";
            LoadMenu(rootTarget);
            return;
        }

        _categoryButtons = [];
        var parents = Engine.GetParentMenus();
        if (parents.Any())
        {
            var first = parents.First();
            _currentTitle = first.Caption ?? $"Menu {first.MenuNo}";
            // A numeric MenuAction names the menu to open. Otherwise the parent's own menu number
            // is used.
            LoadMenu(int.TryParse(first.MenuAction, out var d) ? d : first.MenuNo);
        }
    }

    // ── Menu + paging ────────────────────────────────────────────────────────

    /// <summary>
    /// Load a menu's grid with its sections and defaults, and reset paging to the first page.
    /// </summary>
    private void LoadMenu(int menuNo)
    {
        _buttons = LegacyFunctions.WithAddedFunctions(DedupeFunctionButtons(Engine.GetMenuButtons(menuNo)),
                                                      Engine.GetConfig("feature_future_orders") != "0",
                                                      Engine.GetConfig("feature_reports") != "0");
        _statusMessage = null;
        // The header carries the menu's description and its defaults. No header row simply
        // means default flags, so nothing below changes for an ordinary menu.
        var header = Engine.GetMenuHeader(menuNo);
        // Without a header the shape is read off the buttons: an E chain marks a pizza menu.
        _pizzaMode = header?.IsPizzaMenu ?? _buttons.Any(b =>
            (b.ActionType ?? "").Trim().ToUpperInvariant() == "E");
        if (header is { } hdr && !string.IsNullOrWhiteSpace(hdr.Description))
            _currentTitle = hdr.Description.Trim();
        // Hold the Menu: an X/E chain, a P/4 menu type or a minimum item count keeps the
        // guest on this screen.
        var types = _buttons.Select(b => (b.ActionType ?? "").Trim().ToUpperInvariant()).ToList();
        // Any one of the three conditions holds the guest. This flag also changes how
        // BuildSections files links and how Repaginate lays out the page.
        _mustFinishHere = (header?.MinItems ?? 0) > 0
                          || types.Any(t => t is "X" or "E")
                          || (header?.MenuType ?? "").Trim().ToUpperInvariant() is "P" or "4";
        // Sections are built after the hold flag is known, because links go under Finish only on a
        // Hold-the-Menu screen.
        _sections = BuildSections(_buttons, _mustFinishHere);
        ApplyMenuDefaults(header);
        // Paging resets to the first page before repaginating, so a new menu never opens on a page
        // index left over from the old one.
        _page = 0;
        Repaginate();
    }

    /// <summary>
    /// On load, a menu's default size and base pre-fill the Size / Base selections, taking
    /// their captions from the matching buttons; a default class is remembered for later.
    /// </summary>
    private void ApplyMenuDefaults(InteropMenuHeader? header)
    {
        if (header is not { } hdr) return;

        if (hdr.DefaultSize > 0)
        {
            _sizeNo = hdr.DefaultSize;
            // If no button matches the default size, the previous caption is kept while the number
            // changes.
            _sizeCaption = CaptionForAction("Z", hdr.DefaultSize) ?? _sizeCaption;
        }

        if (hdr.DefaultBase > 0)
        {
            _baseNo = hdr.DefaultBase;
            _baseCaption = CaptionForAction("B", hdr.DefaultBase) ?? _baseCaption;
        }

        // Default Class is intent, not a ring-up: _classNo holds it until a
        // class-building action applies it.
        if (hdr.DefaultClass > 0)
            _classNo = hdr.DefaultClass;
    }

    private string? CaptionForAction(string actionType, int action)
    {
        foreach (var b in _buttons)
        {
            if (!string.Equals(b.ActionType?.Trim(), actionType, StringComparison.OrdinalIgnoreCase)) continue;
            // A button matches only when its MenuAction parses as the same number. Text actions
            // never match.
            if (int.TryParse(b.MenuAction?.Trim(), out var n) && n == action) return b.Caption?.Trim();
        }
        return null;
    }

    /// <summary>Ordered cells of the current page — empty while there are no pages.</summary>
    private List<PosMenu.Cell> CurrentPageCells() =>
        _pages.Count == 0 ? [] : _pages[Math.Clamp(_page, 0, _pages.Count - 1)];

    /// <summary>
    /// Lay the sections out into pages of up to cols×rows cells.
    /// <list type="bullet">
    /// <item>A Hold-the-Menu screen is one page that scrolls.</item>
    /// <item>A section that does not fit the rest of a page SPLITS, and with headings shown
    /// every page it runs onto carries its heading again.</item>
    /// <item>With headings shown, the next section starts on a fresh row.</item>
    /// </list>
    /// </summary>
    private void Repaginate()
    {
        // A single section never shows a heading, even when the measure allows headings.
        var showHeads = _showHeads && _sections.Count > 1;

        if (_mustFinishHere)
        {
            // Hold the Menu: ONE screen. The cells run in section order and viewport
            // overflow scrolls — nothing pages, so the guest cannot page over a choice.
            var multi  = _sections.Count > 1;
            // With more than one section, each heading is a cell of its own in the one scrolling
            // list. A single section has no heading.
            var onePage = new List<PosMenu.Cell>();
            foreach (var s in _sections)
            {
                if (multi) onePage.Add(new PosMenu.Cell(s.Title, s.Hint, false, null));
                foreach (var b in s.Buttons)
                    onePage.Add(new PosMenu.Cell(null, null, false, b));
            }
            _pages = [onePage];
            _pageCount = 1;
            _page = 0;
            return;
        }

        // The floor of 1 keeps the cap positive before the grid has been measured, when _cols or
        // _rows may still be zero.
        var cap = Math.Max(1, _cols * _rows);

        // With headings shown, a page holds at least three rows.
        if (showHeads) cap = Math.Max(cap, _cols * 3);

        var pages = new List<List<PosMenu.Cell>>();
        var page  = new List<PosMenu.Cell>();
        var used  = 0;      // slots consumed under the rank packing we are going to render

        void StartPage()
        {
            if (page.Count > 0) pages.Add(page);
            page = [];
            used = 0;
        }

        foreach (var section in _sections)
        {
            var split   = false;
            var emitted = 0;
            while (emitted < section.Buttons.Count)
            {
                // A new page opens only when not even one more slot fits. A section that still has
                // room on this page fills it and splits, rather than moving whole to the next
                // page.
                if (used + 1 > cap) StartPage();
                if (showHeads)
                    page.Add(new PosMenu.Cell(section.Title, split ? null : section.Hint, split, null));
                // The Math.Max(1, …) guarantees at least one button is placed per pass, so the
                // loop always advances even when the heading-row rounding has pushed used to or
                // past cap. Without it a full page would take zero buttons and the while loop
                // would never end.
                var take = Math.Min(Math.Max(1, cap - used), section.Buttons.Count - emitted);
                for (var k = 0; k < take; k++)
                    page.Add(new PosMenu.Cell(null, null, false, section.Buttons[emitted + k]));
                used += take;
                emitted += take;

                if (emitted < section.Buttons.Count)
                {
                    split = true;
                    StartPage();            // the remainder opens the next page under a fresh heading
                }
                else if (showHeads)
                {
                    // The next section — and its heading — starts on the row below.
                    used = (used + _cols - 1) / _cols * _cols;
                }
            }
        }

        if (page.Count > 0) pages.Add(page);
        // There is always at least one page, even an empty one, so _pages[0] and the _page clamp
        // stay valid for an empty menu.
        if (pages.Count == 0) pages.Add([]);

        _pages     = pages;
        _pageCount = pages.Count;
        // The current page is clamped after a repagination that shrank the page count, for example
        // after a resize that fits more cells per page. Otherwise _page would point past the last
        // page.
        if (_page >= _pageCount) _page = _pageCount - 1;
        if (_page < 0) _page = 0;
    }

    private void GoToPage(int p)
    {
        // The upper bound is _pageCount - 1. Repaginate always leaves at least one page, so the
        // range is never empty.
        _page = Math.Clamp(p, 0, _pageCount - 1);
    }

    private void NextPage() { GoToPage(_page + 1); }
    private void PrevPage() { GoToPage(_page - 1); }

    // ── Barcode scanning / auto-ring ────────────────────────────────────────
    //
    // Scanning is a plain keyboard wedge: the scanner fires its digits as one very fast
    // burst, which the JS barcode watcher reassembles into a single callback here.
    // Deliberately never a focused <input> — a text field would drag the on-screen
    // keyboard up on a tablet, while the buffered watcher needs no focus at all.

    /// <summary>Stop the barcode watcher and release the DotNetObjectReference with the
    /// page — it pins this component while JS still holds it.</summary>
    public async ValueTask DisposeAsync()
    {
        PageHeaderService.ScreenName = "";   // leaving the page — the fixed header returns to the brand
        // The token returned by BarcodeWatch.start identifies which watcher to stop. If start
        // failed, the token is still its default value.
        try { await JSRuntime.InvokeVoidAsync("BarcodeWatch.stop", _barcodeWatchToken); }
        catch { /* JS already gone */ }
        // The reference is disposed after the JS watchers are stopped, so no callback arrives on a
        // released reference.
        _selfRef?.Dispose();
        _selfRef = null;
    }

    [JSInvokable]
    public async Task OnBarcodeScanned(string code)
    {
        code = (code ?? "").Trim();
        // A blank or whitespace-only burst is ignored silently, with no status message.
        if (code.Length == 0) return;

        if (!_engineAvailable)
        {
            SetStatus("Engine not initialized.", "alert-warning");
            StateHasChanged();
            return;
        }

        var product = Engine.FindItemByBarcode(code, out var matches);

        if (product is not { } pid)
        {
            SetStatus($"Barcode {code} is not on the menu.", "alert-warning");
            StateHasChanged();
            return;
        }

        // The product is found first so an unknown code and an ambiguous code get different
        // messages. Only an exact single match is rung.
        if (matches > 1)
        {
            // Refuse to auto-ring when the barcode is ambiguous; a tap beats a silent mis-ring.
            SetStatus($"Barcode {code} is on {matches} items. Fix it in Back Office, " +
                      "or ring the item from the menu.", "alert-warning");
            StateHasChanged();
            return;
        }

        var item = Engine.GetMenuItem(pid);
        var name = item is null ? $"Item #{pid}"
            : (string.IsNullOrWhiteSpace(item.Value.TicketDescription)
               ? item.Value.Description : item.Value.TicketDescription).TrimEnd('\0');

        if (Engine.IsPizzaTopping(pid))
        {
            // Free-ring would orphan it off every size/base/recipe group.
            SetStatus($"{name} is a pizza topping — build the pizza and add it there.", "alert-warning");
            StateHasChanged();
            return;
        }

        await AddItemToTicket(pid, name);
        StateHasChanged();
    }

    /// <summary>The viewport changed — recompute the grid and re-render only when it
    /// actually changed.</summary>
    [JSInvokable]
    public async Task OnViewportChanged()
    {
        if (await MeasureGridAsync()) StateHasChanged();
    }

    /// <summary>
    /// Recompute cols×rows, the cell size and whether section headings show, from the
    /// grid's own measure. Returns true when any of them changed, after repaginating, so
    /// the caller re-renders once.
    /// </summary>
    private async Task<bool> MeasureGridAsync()
    {
        try
        {
            var measured = await JSRuntime.InvokeAsync<GridFit>("posMenuFit", "posMenuGrid",
                                   _sections.Select(s => s.Buttons.Count).ToArray());
            // A failed or zero-sized measure, for example while the grid is hidden, leaves the
            // current layout unchanged.
            if (measured is null || measured.Cols <= 0 || measured.Rows <= 0) return false;

            var cellStyle = $"--cell-w: {measured.CellW}px; --cell-h: {measured.CellH}px;";
            // The cell size is compared through the built style string, so a change in width or
            // height alone still triggers a repaginate.
            if (measured.Cols == _cols && measured.Rows == _rows
                && cellStyle == _cellStyle && measured.ShowHeads == _showHeads) return false;

            _cols = measured.Cols;
            _rows = measured.Rows;
            _cellStyle = cellStyle;
            _showHeads = measured.ShowHeads;
            Repaginate();
            return true;
        }
        catch
        {
            // JS unavailable — keep the server default rather than crash the page.
            return false;
        }
    }

    /// <summary>
    /// A named function: its MenuAction is text that is not a number, and its action type
    /// is F, Y, E or O.
    /// </summary>
    private static bool IsNamedFunction(InteropMenuInfo b)
    {
        var label = b.MenuAction?.Trim() ?? "";
        // A numeric MenuAction is a menu link, not a named function, whatever its action type.
        if (label.Length == 0 || int.TryParse(label, out _)) return false;
        var type = (b.ActionType ?? "").Trim().ToUpperInvariant();
        return type is "F" or "Y" or "E" or "O";
    }

    /// <summary>
    /// Group a menu's buttons into sections.
    /// <para>
    /// Named functions share one section. Exits (E/X) — and, on a Hold-the-Menu screen,
    /// links (S/M/P) — go under Finish. On a menu of named functions without option buttons
    /// the links share a "screens" section; everything else groups by its action type.
    /// </para>
    /// <para>
    /// Sections are ordered by their topmost button, then by rank; Finish comes last.
    /// </para>
    /// </summary>
    private static List<PosMenu.MenuSection> BuildSections(List<InteropMenuInfo> buttons,
                                                           bool mustFinish)
    {
        var groups  = new Dictionary<string, List<InteropMenuInfo>>(StringComparer.OrdinalIgnoreCase);
        var order   = new Dictionary<string, (int Y, int Rank)>(StringComparer.OrdinalIgnoreCase);
        var finishHasLinks = false;

        // A menu of named functions with no option buttons never holds the guest.
        var hasHeaders = buttons.Any(IsNamedFunction)
                         && !buttons.Any(b => (b.ActionType ?? "").Trim().ToUpperInvariant()
                                              is "Z" or "B" or "C" or "D" or "I" or "Q");
        if (hasHeaders) mustFinish = false;

        foreach (var b in buttons)
        {
            var type = (b.ActionType ?? "").Trim().ToUpperInvariant();
            // Blank types group together under "?" instead of an empty key.
            if (type.Length == 0) type = "?";      // a completely blank engine row — unknown

            var isNamed    = IsNamedFunction(b);
            var isEx       = !isNamed && type is "E" or "X";
            var isMn       = type is "S" or "M" or "P";

            var key = isNamed                     ? "function"
                      : isEx || (mustFinish && isMn)  ? FinishKey
                      : hasHeaders && isMn            ? "screens"
                      : type;
            if (key == FinishKey && isMn) finishHasLinks = true;

            if (!groups.TryGetValue(key, out var list))
            {
                groups[key] = list = [];
                if (key == FinishKey)
                    order[key] = (int.MaxValue, 200);
                else
                {
                    // Types not listed in SectionOf get rank 95, which places them among the
                    // listed sections when two sections share a top.
                    var rank = SectionOf.TryGetValue(key, out var sec) ? sec.Rank : 95;
                    // A button with no Ytop sorts its section to the bottom, unless a later button
                    // in the same section has a real top. The branch below keeps the smallest
                    // positive Ytop.
                    order[key] = (b.Ytop > 0 ? b.Ytop : int.MaxValue, rank);
                }
            }
            else if (key != FinishKey && b.Ytop > 0 && b.Ytop < order[key].Y)
                order[key] = (b.Ytop, order[key].Rank);

            list.Add(b);
        }

        return groups
            .OrderBy(g => order[g.Key].Y)
            .ThenBy(g => order[g.Key].Rank)
            .Select(g => g.Key == FinishKey
                ? new PosMenu.MenuSection("Finish", finishHasLinks ? "or open another screen first" : null,
                                          g.Value)
                : (SectionOf.TryGetValue(g.Key, out var s)
                       ? new PosMenu.MenuSection(s.Title is { Length: > 0 } ? s.Title : g.Key, s.Hint, g.Value)
                       : new PosMenu.MenuSection(g.Key, null, g.Value)))
            .ToList();
    }
}
