using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Services.Reports;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

public partial class PosMenu : CosmicMainLayoutPageComponentBase, IAsyncDisposable
{
    /// <summary>
    /// A table counts as seated once the seat counter is past 1, or when live top-level lines sit
    /// on more than one seat. Voided lines and add-ons are left out, so an add-on on another seat
    /// never turns seats on by itself.
    /// </summary>
    private bool TicketShowsSeats =>
        _seatNo > 1 || _ticketItems.Where(i => i.Voided == 0 && i.ItemParent <= 0).Select(i => i.SeatNumber).Distinct().Count() > 1;

    /// <summary>
    /// An add-on takes its parent's seat. If the parent is not on the ticket, it keeps its own
    /// seat, so an orphan still sorts somewhere.
    /// </summary>
    private int SeatOf(InteropItemInfo item)
    {
        if (item.ItemParent <= 0)
        {
            return item.SeatNumber;
        }

        // Legacy 1525fg.js: an add-on follows its parent.
        foreach (var parent in _ticketItems)
        {
            if (parent.ItemId == item.ItemParent)
            {
                return parent.SeatNumber;
            }
        }

        return item.SeatNumber;
    }

    /// <summary>Seats the dishes out, the way the legacy sheet draws them: each seat's food under its own
    /// header, the un-seated food last. Only when the table is actually seated: a plain sale stays one list.</summary>
    private IEnumerable<InteropItemInfo> TicketLinesInSeatOrder() => TicketShowsSeats ? _ticketItems.OrderBy(SeatOf) : _ticketItems;

    private void ClearBuilderQuiet()
    {
        _sizeNo = 0;
        _baseNo = 0;
        _classNo = 0;
        _sizeCaption = null;
        _baseCaption = null;
        ClearModifier();
    }

    private void ClearBuilder()
    {
        // This is read before ClearPizza runs, because the message depends on whether a pizza line
        // was open.
        var clearedPizza = _pizzaLineId != 0;
        ClearPizza();
        ClearBuilderQuiet();
        SetStatus(clearedPizza ? "Pizza finished. Size and crust cleared." : "Size and crust cleared.", "alert-info");
    }

    private void GoBack()
    {
        // With an empty stack this does nothing; the root menu has nowhere to go back to.
        if (_menuStack.Count > 0)
        {
            var prev = _menuStack.Pop();
            _currentTitle = prev.Captions;
            _sizeNo = prev.SizeNo;
            _baseNo = prev.BaseNo;
            _classNo = prev.ClassNo;
            _sizeCaption = prev.SizeCaption;
            _baseCaption = prev.BaseCaption;
            // The size, crust and class are put back before LoadMenu, so the reloaded menu is
            // built with the builder state it was left with.
            LoadMenu(prev.MenuNo);
        }
    }

    private void SetStatus(string message, string cssClass)
    {
        _statusMessage = message;
        _statusClass = cssClass;
    }

    /// <summary>Runs a legacy function button (action type F): the button resolves to a menu_action that
    /// names a legacy task, page or back-office choice. Anything not in this build says so, naming the
    /// legacy action it could not resolve rather than doing nothing.</summary>
    private void RunLegacyFunction(InteropMenuInfo btn)
    {
        var name = CleanCaption(btn.Caption);
        var r = Services.Navigation.LegacyFunctions.Resolve(btn.MenuAction);
        // An action the resolver does not know still reports itself, with the raw action text,
        // rather than the button doing nothing.
        if (r == null)
        {
            SetStatus($"{name}: not in this build (legacy {btn.MenuAction?.Trim()}).", "alert-warning");
            return;
        }
        switch (r.Kind)
        {
            case Services.Navigation.LegacyFunctions.Kind.Page:
                // The legacy POS root menu (FpPos) is this page opened fresh: back to the first screen
                // rather than a re-render of the menu the sale may be standing in; any note says what the
                // button asked for that this build does not do.
                if (r.Value.StartsWith("PosMenu", StringComparison.OrdinalIgnoreCase))
                {
                    // This goes to the root menu first, so any note set below replaces the status
                    // the root menu may set.
                    GoToRootMenu();
                    if (r.Note.Length > 0)
                    {
                        SetStatus($"{name}: {r.Note}.", "alert-info");
                    }
                }
                else
                {
                    OpenFunctionPage(name, r.Value);
                }

                break;
            case Services.Navigation.LegacyFunctions.Kind.BackOffice:
                SetStatus($"{name} is done in Back Office (backoffice.example → {r.Value}); the till picks it up at its next sync.", "alert-info");
                break;
            case Services.Navigation.LegacyFunctions.Kind.TillAction:
                switch (r.Value)
                {
                    case "no_sale":
                        NoSale();
                        break;
                    case "logout":
                        Engine.EmployeeLogout();
                        Navigation.NavigateTo("/Login", forceLoad: false);
                        break;
                    default:
                        SetStatus($"{name}: not in this build.", "alert-warning");
                        break;
                }

                break;
            default:
                SetStatus($"{name}: not in this build yet ({r.Value}).", "alert-warning");
                break;
        }
    }

    /// <summary>Opens a legacy function's page, enforcing the gate the legacy program puts in the way:
    /// any legacy feature key, then the second column of the function-button table (security level, or a
    /// report permission). Pages that act on the _current_ ticket pass the ticket through.</summary>
    private void OpenFunctionPage(string caption, string route)
    {
        // The query string is dropped only for the feature and level checks; navigation below uses
        // the full route, query included.
        var page = route.Split('?')[0];

        var featureKey = page switch
        {
            "EndOfDay" => "feature_eod",
            "CashDrawer" or "GarmeTo" => "feature_garmeto",
            "MenuItems" or "Reports" => "feature_reports",
            "FutureOrders" => "feature_future_orders",
            "Kitchen" or "Kms" => "feature_kitchen",
            _ => null
        };
        // Only an explicit "0" switches a feature off. Any other value, including none, leaves it
        // on.
        if (featureKey != null && Engine.GetConfig(featureKey) == "0")
        {
            SetStatus($"{caption} is switched off for this store.", "alert-warning");
            return;
        }

        // Legacy `SecurityFeaturesMap`: drawer-holding functions (`excel_nosales`, `excel_verify`,
        // `excel_tillaudit`, `excel_cash_manage`, `excel_loginout`) are level 6 as the SECOND
        // COLUMN of the function-button table (`GlobalTypes.CktPosFunctionLevel`), which the legacy
        // POS `cktPos_CheckFunctionAccess` enforces. `GarmeTo` = Print GarmeTo (verify).
        string requirement;
        switch (page)
        {
            case "EndOfDay":
            case "CashDrawer":
            case "GarmeTo":
                // A level-6 user passes straight through; anyone else gets the approval dialog
                // rather than a refusal.
                requirement = Engine.HasSecurityLevel(6) ? null : "level:6";
                break;
            case "Reports":
            case "MenuItems":
                requirement = Engine.CheckPermission("can_view_reports") ? null : "can_view_reports";
                break;
            default:
                requirement = null;
                break;
        }

        var required = page switch
        {
            "PrinterSetup" => 6,          // ReceiptPrintersSetup
            "RegisterSetup" => 8,         // RegisterSetup (fp_register_cash_setup)
            _ => 0
        };
        // These pages need the signed-in user's own level. No approval is offered, and this check
        // runs before the approval path.
        if (required > 0 && !Engine.HasSecurityLevel(required))
        {
            SetStatus($"{caption}: security level {required} needed. Sign in as a manager to open it.", "alert-warning");
            return;
        }

        if (requirement == null)
        {
            Navigation.NavigateTo("/" + route, forceLoad: false);
        }
        else
        {
            var needed = requirement == "level:6" ? "security level 6 needed" : "report permission needed";
            // The approval is cleared before navigating, so it does not carry over to the next
            // gated action.
            AskApproval(requirement, $"{caption}: {needed}", _ticket?.TicketId ?? 0, 0, () => { Engine.ClearApproval(); Navigation.NavigateTo("/" + route, forceLoad: false); });
        }
    }

    /// <summary>
    /// Collapses the POS root menu's duplicate function buttons. The legacy root menu carries both a
    /// hardcoded banner block (Signout / Store Info / Till Audit / EOD / Future Orders) and editable
    /// function buttons; where a caption repeats, the same backoffice action appears twice. Kept once per
    /// caption, first occurrence wins (the banner position on Menu 1). Identical by design, not a bug.
    /// </summary>
    private static List<InteropMenuInfo> DedupeFunctionButtons(List<InteropMenuInfo> buttons)
    {
        var kept = new List<string>();
        var result = new List<InteropMenuInfo>(buttons.Count);
        foreach (var btn in buttons)
        {
            // Only function buttons (a legacy task of a function action type) dedupe by caption.
            var action = btn.MenuAction?.Trim() ?? "";
            // A purely numeric action is a menu number, not a function, so it is never
            // deduplicated. Only action types F, Y, E and O count.
            bool isFunction = action.Length > 0 && !int.TryParse(action, out _) &&
                              ((btn.ActionType ?? "").Trim().ToUpperInvariant() is "F" or "Y" or "E" or "O");
            if (isFunction)
            {
                // Keyed on action+caption: captions are the store's own (legacy reuses "Void" for the
                // occasion-163 Void AND its own reprint void), so caption alone collides.
                var key = CleanCaption(btn.Caption) + "|" + Services.Navigation.LegacyFunctions.Key(action);
                // The keys match by prefix in both directions. "Void|ab" and "Void|abc" count as
                // the same button, and whichever came first is kept.
                if (kept.Any(s => s.StartsWith(key, StringComparison.OrdinalIgnoreCase) || key.StartsWith(s, StringComparison.OrdinalIgnoreCase))) continue;
                kept.Add(key);
            }
            // Non-function buttons and first occurrences keep their original order.
            result.Add(btn);
        }
        return result;
    }

    private string GetActionTypeLabel(string type) => (type?.Trim().ToUpper()) switch
    {
        "I" => "Item",
        "M" => "Menu",
        "P" => "POS Root",
        "S" => "Sub-Menu",
        "Z" => "Size",
        "B" => "Crust",
        "C" => "Class",
        "D" => "Product",
        "Q" => "Quadrant",
        "F" => "Function (not implemented)",
        "X" => "Back",
        "E" => "Back",
        "H" => "Occasion",
        "T" => "Table",
        _ => type ?? "Unknown"
    };

    private void OpenReceipt()
    {
        if (_ticket is null) return;
        // A null receipt leaves the dialog closed rather than showing an empty one.
        _receiptData = ReceiptSvc.BuildReceipt(_ticket.Value.TicketId);
        _showReceipt = _receiptData is not null;
    }

    private void NoSale()
    {
        // Legacy excel_nosales (level 6): a no-sale runs the drawer and leaves a no-sale log entry,
        // through the same approval dialog the garmeto uses (a level-6 employee may approve too).
        if (!Engine.HasSecurityLevel(6) && _approverId == 0)
        {
            AskApproval("level:6", "No sale: open the cash drawer (security level 6)", 0, 0, NoSale);
            return;
        }
        // The approver is reset before the drawer runs, so the next no-sale asks again.
        _approverId = 0;
        // Legacy logs the event whether the drawer opens or not (the “no device” case proves it).
        Engine.AddRegisterDrawerEvent(Engine.RegisterNumber, RegCashEvent.NoSale, 0, Engine.GetCurrentEmployee()?.Id ?? 0);
        if (Engine.OpenCashDrawer())
        {
            SetStatus("Drawer opened — no sale.", "alert-info");
        }
        else
        {
            SetStatus("Could not open the drawer: " + Engine.GetLastError(), "alert-warning");
        }
    }

    // --- cooking instructions (comments) ---
    private void OpenNote(InteropItemInfo item)
    {
        _noteItem = item;
        _noteText = "";
    }

    private void CloseNote()
    {
        _noteItem = null;
        _noteText = "";
    }

    private void NoteKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            SaveNote();
        }
        else if (e.Key == "Escape")
        {
            CloseNote();
        }
    }

    private void SaveNote()
    {
        // An empty or blank note returns early and leaves the dialog open, so the text can still
        // be typed.
        if (_noteItem is null || _ticket is null || string.IsNullOrWhiteSpace(_noteText))
        {
            return;
        }

        // The saved note is trimmed; the blank check above already ruled out whitespace-only text.
        if (Engine.AddComment(_ticket.Value.TicketId, _noteItem.Value.ItemId, _noteText.Trim()))
        {
            _comments = Engine.GetTicketComments(_ticket.Value.TicketId);
            SetStatus("Instruction added.", "alert-success");
        }
        else
        {
            SetStatus("Could not add instruction: " + Engine.GetLastError(), "alert-danger");
        }

        // The dialog closes on failure too; the status line carries the error.
        CloseNote();
    }

    // --- kitchen (tickets are created unkitchened and fire on demand) ---
    private async Task<bool> SendToKitchen()
    {
        if (_ticket is null) return false;
        var ticketId = _ticket.Value.TicketId;
        _sendingToKitchen = true;
        try
        {
            var result = await FutureOrders.SendToKitchenAsync(ticketId, _coursesEnabled ? PosEngine.CourseDue : PosEngine.CourseAll);
            if (result.Ok)
            {
                // Ticket, items and comments are reloaded only on success, so a failed send leaves
                // the screen as it was.
                _ticket = Engine.GetTicket(ticketId);
                _ticketItems = Engine.GetTicketItems(ticketId);
                _comments = Engine.GetTicketComments(ticketId);
            }

            var message = result.Message;

            // The legacy pops "Course N is held" after a send, once per held course (pTktKmsLatenessCheck).
            // Reloaded above, so the held figures are this course's new ones; the banner's Next course
            // button is the way to fire the one shown here.
            if (_coursesEnabled && NextHeldCourse is { } held)
            {
                message += $" Course {held.Course} is held ({held.UnsentCount}).";
            }

            // A message that says "did not print" turns a success amber. A failure reads red only
            // when it starts with "Not sent", and amber otherwise.
            SetStatus(message, result.Ok ? result.Message.Contains("did not print") ? "alert-warning" : "alert-success" : result.Message.StartsWith("Not sent") ? "alert-danger" : "alert-warning");
            return result.Ok;
        }
        finally
        {
            _sendingToKitchen = false;
        }
    }

    /// <summary>
    /// The chosen course belongs to the ticket it was set on. Switching tickets reads as course 0
    /// without clearing it, so coming back restores it.
    /// </summary>
    private int CurrentCourse => _ticket is not null && _ticket.Value.TicketId == _courseTicketId ? _courseNo : 0;

    private void SetCourse(int course)
    {
        if (_ticket is null)
        {
            return;
        }

        _courseNo = course;
        _courseTicketId = _ticket.Value.TicketId;
        SetStatus(course == 0 ? "The next items go on no course." : $"The next dishes go on course {course}.", "alert-info");
    }

    private void EnsureCourses()
    {
        // The cache is keyed on list identity: assigning a fresh item list refreshes courses.
        // Changing the same list in place does not.
        if (ReferenceEquals(_ticketItems, _coursesFor))
        {
            return;
        }

        _coursesFor = _ticketItems;
        if (_coursesEnabled && _ticket is not null)
        {
            _courses = Engine.GetTicketCourses(_ticket.Value.TicketId);
            _courseSummary = Engine.GetCourseSummary(_ticket.Value.TicketId);
        }
        else
        {
            // With courses off or no ticket, both stay empty, so CourseOf returns 0 and nothing is
            // held.
            _courses = new();
            _courseSummary = new();
        }
    }


    private int CourseOf(InteropItemInfo item)
    {
        EnsureCourses();
        return _courses.TryGetValue(item.ItemId, out var course) ? course : 0;
    }

    /// <summary>A line is held when its whole course is held and nothing of that course is already out.
    /// An unsent add-on rides with an already-sent parent, so it is not held.</summary>
    private bool IsHeld(InteropItemInfo item) =>
        _coursesEnabled && item.SentToKitchen == 0 && item.Voided == 0 && CourseOf(item) > 0 &&
        _courseSummary.Any(s => s.Course == CourseOf(item) && s.IsHeld) &&
        (item.ItemParent <= 0 || !_ticketItems.Any(p => p.ItemId == item.ItemParent && p.SentToKitchen != 0));

    /// <summary>
    /// Due is what is unsent less what is held. With courses off, every unsent line is due.
    /// </summary>
    private int HeldCount => _coursesEnabled ? _ticketItems.Count(IsHeld) : 0;
    private int DueCount => UnsentCount - HeldCount;
    /// <summary>The lowest held course (KmsLowestOnHold in the legacy POS): what Next course fires.</summary>
    private InteropCourseSummary? NextHeldCourse
    {
        get
        {
            EnsureCourses();
            // This takes the first held entry in the summary's own order.
            foreach (var s in _courseSummary)
            {
                if (s.IsHeld)
                {
                    return s;
                }
            }

            return null;
        }
    }

    private async Task FireCourseAsync(int course)
    {
        // A second tap while a send is running is ignored, so a course cannot fire twice.
        if (_ticket is null || _sendingToKitchen)
        {
            return;
        }

        var ticketId = _ticket.Value.TicketId;
        _sendingToKitchen = true;
        try
        {
            var result = await FutureOrders.SendToKitchenAsync(ticketId, course);
            if (result.Ok)
            {
                _ticket = Engine.GetTicket(ticketId);
                _ticketItems = Engine.GetTicketItems(ticketId);
                _comments = Engine.GetTicketComments(ticketId);
            }

            SetStatus(result.Message, result.Ok ? result.Message.Contains("did not print") ? "alert-warning" : "alert-success" : result.Message.StartsWith("Not sent") ? "alert-danger" : "alert-warning");
        }
        finally
        {
            _sendingToKitchen = false;
        }
    }

    // --- tabs: stay open and charge later (legacy ocp_hold / ocp_hold_full) ---
    /// <summary>The tab on the open ticket, with the server's balance. Re-read only when the ticket
    /// changes; the tab itself is re-read after each hold/charge.</summary>
    private InteropTabInfo? CurrentTab
    {
        get
        {
            var id = _ticket?.TicketId ?? 0;
            // The tab is looked up only when the ticket id changes. An id of 0, meaning no ticket,
            // or tabs switched off gives null.
            if (id != _tabForTicket)
            {
                _tabForTicket = id;
                _tab = id > 0 && _tabsEnabled ? Engine.GetTicketTab(id) : null;
            }

            return _tab;
        }
    }

    private void ReloadTab()
    {
        // -1 is never a ticket id, so the next read always goes back to the engine.
        _tabForTicket = -1;
        _ = CurrentTab;
    }

    /// <summary>The word shown on the button: the tab's name, as the customer gave it.</summary>
    private static string TabLabel(InteropTabInfo tab)
    {
        var name = (tab.TabName ?? "").Trim();
        if (name.Length == 0)
        {
            name = "Tab";
        }

        // The button is one line; the whole name is in the tooltip.
        return name.Length <= 12 ? name : name[..12];
    }

    private void TabSay(string message, string cssClass)
    {
        _tabMessage = message;
        _tabMessageClass = cssClass;
    }

    private void OpenTabDialog()
    {
        // A paid or voided ticket opens no tab dialog.
        if (_ticket is null || _ticket.Value.IsPaid || _ticket.Value.IsVoided)
        {
            return;
        }

        ReloadTab();
        _payTypes = Engine.GetPayTypes();
        LoadTipSettings();
        _tabName = (_tab?.TabName ?? "").Trim();
        // Each opening starts from the store's default hold and no tip, whatever was typed last
        // time.
        _tabHoldAmount = Engine.DefaultTabHold;
        _tabTip = 0;
        _tabMessage = null;
        _tabCanLeave = false;
        _tabConfirmRelease = false;
        _showTab = true;
    }

    private void CloseTabDialog()
    {
        if (_tabBusy)
        {
            // A hold is talking to the terminal; closing now would not stop it.
            return;
        }

        _showTab = false;
    }

    /// <summary>The tip-percent base with the tab's own figures: the settings say whether tax counts,
    /// and the tab's balance stands for what is still due.</summary>
    private double TabTipBase(InteropTabInfo tab) =>
        _ticket is null ? 0
            : Services.Payments.TipPresets.Base(_ticket.Value.SubTotal + (_tipOnTotal ? _ticket.Value.Tax : 0), _ticket.Value.TotalDiscounts, tab.BalanceDue, tab.BalanceDue);

    /// <summary>The tip to pre-authorise: Off, or nothing entered, reserves none. Rounded to cents, as
    /// every tip the till writes is, so the held figure is the tip it will later take.</summary>
    private double TabTip() => _tipMode == "off" || _tabTip <= 0 ? 0 : Math.Round(_tabTip, 2, MidpointRounding.AwayFromZero);

    /// <summary>Renames the open tab, as the legacy tab screen's name box does (ocp_renametab).</summary>
    private void TabRename()
    {
        if (_tab is not { } tab)
        {
            return;
        }

        // A failed rename keeps the typed name in the box, so it can be retried.
        if (Engine.RenameTab(tab.TabId, _tabName))
        {
            ReloadTab();
            TabSay("Renamed.", "alert-success");
        }
        else
        {
            TabSay("Not renamed: " + Engine.GetLastError(), "alert-danger");
        }
    }

    private void TabOpenWithoutCard()
    {
        if (_ticket is null || _tabBusy)
        {
            return;
        }

        // Without a card, the name is the only way to find the tab again.
        if (string.IsNullOrWhiteSpace(_tabName))
        {
            TabSay("A tab with no card needs a name to find it by.", "alert-warning");
            return;
        }

        var r = Tabs.OpenWithoutCard(_ticket.Value.TicketId, _tabName);
        // The tab is reloaded even on failure, since the engine may have opened it part way.
        ReloadTab();
        TabSay(r.Message, r.Ok ? "alert-success" : "alert-danger");
    }

    private async Task TabHoldCardAsync()
    {
        if (_ticket is null || _tabBusy)
        {
            return;
        }

        // The busy flag stops a second terminal call, and stops the dialog closing, until this one
        // returns.
        _tabBusy = true;
        _tabCts = new();
        TabSay("Contacting the card terminal…", "alert-info");
        try
        {
            // An id of 0 means no tab yet, so the hold opens one. The progress callback can run
            // off the render thread, hence InvokeAsync.
            var result = await Tabs.HoldCardAsync(_ticket.Value.TicketId, _tab?.TabId ?? 0, _tabName, _tabHoldAmount, s =>
            {
                TabSay(s, "alert-info");
                InvokeAsync(StateHasChanged);
            }, _tabCts.Token);
            ReloadTab();
            if (result.Ok)
            {
                // Take the name the tab has now: a second hold against the same card keeps the first one's.
                _tabName = (_tab?.TabName ?? _tabName ?? "").Trim();
            }

            TabSay(result.Message, !result.Ok ? "alert-danger" : result.Warn ? "alert-warning" : "alert-success");
        }
        finally
        {
            _tabBusy = false;
            _tabCts?.Dispose();
            _tabCts = null;
        }
    }

    private async Task TabReleaseAsync(bool leaveToExpire)
    {
        if (_tab is not { } tab || _tabBusy)
        {
            return;
        }

        _tabBusy = true;
        _tabCts = new();
        // The confirm prompt closes as soon as the release starts, so it cannot be pressed twice.
        _tabConfirmRelease = false;
        // Leaving a hold to expire, or having no hold, needs no terminal, so no "contacting"
        // message is shown.
        if (tab.HasHold && !leaveToExpire)
        {
            TabSay("Contacting the card terminal…", "alert-info");
        }
        try
        {
            var result = await Tabs.ReleaseAsync(tab, "released on the order screen", leaveToExpire, s =>
            {
                TabSay(s, "alert-info");
                InvokeAsync(StateHasChanged);
            }, _tabCts.Token);
            ReloadTab();
            // "Leave to expire" is offered only after a failed release that the service says can
            // expire on its own.
            _tabCanLeave = !result.Ok && result.CanLeaveToExpire;
            TabSay(result.Message, !result.Ok ? "alert-danger" : result.Warn ? "alert-warning" : "alert-success");
        }
        finally
        {
            _tabBusy = false;
            _tabCts?.Dispose();
            _tabCts = null;
        }
    }

    /// <summary>The order screen as the legacy tab_charge checkbox: take what the tab owes at the till.</summary>
    private async Task TabChargeAsync()
    {
        if (_ticket is null || _tabBusy)
        {
            return;
        }

        // The tab is re-read first, so a hold released or charged elsewhere is seen before the
        // terminal is asked.
        ReloadTab();
        if (_tab is not { } tab || !tab.HasHold)
        {
            TabSay("This tab has no card on hold.", "alert-warning");
            return;
        }

        var cards = _payTypes.Where(p => p.IsCreditCard).ToList();
        if (cards.Count == 0)
        {
            TabSay("This store has no card pay type to record the charge under. Add one in Back Office → Pay Types.", "alert-danger");
            return;
        }

        // A card pay type that is not cashless is preferred. If every card type is cashless, the
        // first one is used.
        var payType = cards.Any(p => !IsCashless(p)) ? cards.First(p => !IsCashless(p)) : cards[0];

        _tabBusy = true;
        _tabCts = new();
        _tabCanLeave = false;
        TabSay("Contacting the card terminal…", "alert-info");
        try
        {
            var charge = await Tabs.ChargeOnTerminalAsync(tab, tab.BalanceDue, TabTip(), s =>
            {
                TabSay(s, "alert-info");
                InvokeAsync(StateHasChanged);
            }, _tabCts.Token);
            // The early return still runs the finally block, so the busy flag and token are
            // cleaned up.
            if (!charge.Ok || charge.Card == null)
            {
                _tabCanLeave = charge.CanLeaveToExpire;

                // A decline says what happened; the customer can go on paying the ticket another way.
                TabSay(charge.Message, "alert-danger");
                return;
            }

            // Legacy ocp_takepayment for a tab: the settle at end-of-table records the drawer cash
            // (tab_cashAmount, forced paid in ocpTab.asp) and the signed delayed slip (tab_signSlip /
            // ocp_putTabOverlay), so the drawer opens with the amount and the charge slip prints.
            _selectedPayType = payType.PayType;
            _tenderPayments = Engine.GetTicketPayments(_ticket.Value.TicketId);
            _tenderAmount = 0;
            _tipAmount = 0;
            _changeDue = 0;
            _tenderMessage = null;
            _tenderComplete = false;
            // The warning is kept for after payment, so the receipt can carry it.
            if (charge.Warn)
            {
                // The before-charge re-check (ocp_acceptTabTotalCheckCharge / Heartland's CreditReauth)
                // found the amount off; legacy orTabChargeWarnings shows the word on the receipt and
                // stores tab_warning on the charge. Card suspect: receipt says SUSPECT.
                _afterPaidNote = charge.Message;
            }

            // The ticket id is captured before the await; the screen may have moved to another
            // ticket by the time payment is recorded.
            var ticketId = _ticket.Value.TicketId;
            await RecordPaymentAsync(charge.Card.Amount, charge.Card.Tips, false, charge.Card, tab.TabId);
            // The status is set only if the same ticket is still open and the tab dialog has
            // closed, so it cannot overwrite another ticket's message.
            if (_ticket?.TicketId == ticketId && !_showTab)
            {
                SetStatus($"The tab's card was charged {charge.Card.Amount:C}. {_amountDue:C} is still due on this ticket.", "alert-warning");
            }
        }
        finally
        {
            _tabBusy = false;
            _tabCts?.Dispose();
            _tabCts = null;
        }
    }

    /// <summary>Open-ticket screen's table buttons (legacy 1525fg.js): a dine-in ticket's server changes
    /// its table; any ticket's table SELECTS one table group. Opens the table map in move mode for this
    /// ticket (TableMap.razor carries the move-vs-select flag).</summary>
    private bool IsDineIn(int occasion) => GetOccasionName(occasion).Contains("dine", StringComparison.OrdinalIgnoreCase);

    private void MoveTable()
    {
        if (_ticket is null || _ticket.Value.IsPaid || _ticket.Value.IsVoided)
        {
            return;
        }

        Navigation.NavigateTo($"/TableMap?moveTicket={_ticket.Value.TicketId}", forceLoad: false);
    }

    /// <summary>Legacy orRunTipReceipt: saves the tip slip to the customer-print file, prints it, and
    /// leaves a .done marker when it printed; on failure the file stays for the startup retry.
    /// Once the ticket has paid and the store shows receipts, the slip rides the browser's one job.</summary>
    private async Task PrintTipSlipAsync(int ticketId, int paymentId)
    {
        var (error, lines, printerError) = Engine.PrintTipSlip(ticketId, paymentId);
        // With no lines or an error, nothing prints and no status is shown.
        if (lines.Count == 0 || error != null)
        {
            return;
        }

        // Legacy _orTipReceipt_PRINTERR_LIST: a broken tip printer is logged and starts the system
        // monitor, the figure is NOT re-keyed, and the slip is still saved to the pickup file.
        if (!string.IsNullOrEmpty(printerError))
        {
            SetStatus(printerError + " — the tip slip goes to browser print.", "alert-warning");
        }

        // A tip is taken before the cash, so the ticket is still open; paying it flips IsPaid, and the
        // same file then rides the browser's one print job (the file keeps its marker, like the printer's).
        if (Engine.GetTicket(ticketId) is { IsPaid: true } && _printReceiptOnEndTable)
        {
            _slipForBrowser = lines;
            return;
        }

        // Printer control codes are stripped to plain text before the browser prints them.
        await JSRuntime.InvokeVoidAsync("printReceiptText", string.Join('\n', Services.EscPos.PlainLines(lines)));
    }
}
