/*
 * Renders the store's tabs by hand with a RenderTreeBuilder, as two tables. A warning table lists
 * settled tickets that still hold a card, and it appears only when there is at least one. A second
 * table lists the tabs whose ticket is still open, with the total they owe. Both tables read from
 * the single list _tabs, which is filled from PosEngine.GetTabs at first load, on Refresh and
 * after each release attempt. A release goes through TabService.ReleaseAsync and feeds progress
 * text into _message; while it runs, _busyTab holds back every other release and _cts lets the
 * busy row cancel.
 */
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The tabs a store is running, and tabs whose guest was left on a card hold.
///
/// The second list is the one that matters. A tab whose ticket has been paid or
/// voided but whose hold was neither collected nor released is money sitting on
/// a guest's card and not on the books. It has to be visible so it can be released.
/// </summary>
[Route("/Tabs")]
public class Tabs : CosmicMainLayoutPageComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private TabService TabSvc { get; set; } = default!;
    [Inject] private PosEngine Engine { get; set; } = default!;

    /// <summary>
    /// Only Load assigns this list, replacing it whole; Running and Stranded filter it again on
    /// every read.
    /// </summary>
    private List<InteropTabInfo> _tabs = new();

    /// <summary>Tabs whose ticket is still open.</summary>
    private List<InteropTabInfo> Running     { get { return _tabs.Where(t => !t.TicketSettled).ToList(); } }
    /// <summary>Tabs whose ticket is settled but still holding a card.</summary>
    private List<InteropTabInfo> Stranded
    {
        // A settled tab with no hold falls out of both lists, so once its hold is released it
        // disappears at the next Load.
        get { return _tabs.Where(t => t.TicketSettled && t.HasHold).ToList(); }
    }

    /// <summary>
    /// An empty message means no alert is drawn at the top of the page.
    /// </summary>
    private string _message      = "";
    /// <summary>
    /// Set by ReleaseAsync to info, danger, warning or success.
    /// </summary>
    private string _messageClass = "alert-info";

    /// <summary>Which tab has a release in flight; the hold calls block.</summary>
    private int _busyTab;
    /// <summary>
    /// The tab whose failure has left the decision to you:
    /// the charge could not be made, so "leave it to expire" is offered
    /// beside trying again.
    /// </summary>
    private int _canLeave;
    /// <summary>
    /// Exists only while a release runs: the busy row's Cancel button signals it, and
    /// ReleaseAsync's finally disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Sequence numbers are literal constants per call site, as Blazor's diffing expects; the
    /// blocks 0-2, 10-49 and 60-118 keep the alert and the two helpers apart, and the same numbers
    /// repeat inside the loops because each row is the same code location.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The status alert sits above both tables so release progress and results stay visible.
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert " + _messageClass + " py-2");
            builder.AddContent(2, _message);
            builder.CloseElement();
        }

        if (Stranded.Count > 0)
            BuildStranded(builder);

        BuildRunning(builder);
    }

    private void BuildStranded(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card mb-5 border border-warning");
        builder.AddMarkupContent(12, "<div class=\"card-header border-0 pt-5\"><h3 class=\"card-title fw-bold fs-5\"><i class=\"fa-solid fa-triangle-exclamation text-warning me-2\"></i>Card holds to release</h3></div>");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body pt-0");
        builder.AddMarkupContent(15, "<p class=\"text-muted fs-7\">These tickets were paid or voided without charging the card that was on hold. The hold is still on the guest's card.</p>");
        builder.OpenElement(16, "table");
        builder.AddAttribute(17, "class", "table align-middle table-row-dashed fs-6 gy-3");
        builder.AddMarkupContent(18, "<thead><tr class=\"text-muted fw-bold fs-7 text-uppercase\"><th>Tab</th><th>Ticket</th><th>Card</th><th class=\"text-end\">Held</th><th>Ticket is</th><th></th></tr></thead>");
        builder.OpenElement(19, "tbody");

        // Each row's lambdas capture that row's own t, so a button always acts on the tab it is
        // drawn beside.
        foreach (var t in Stranded)
        {
            builder.OpenElement(20, "tr");

            builder.OpenElement(21, "td");
            builder.AddAttribute(22, "class", "fw-bold");
            builder.AddContent(23, Name(t));
            builder.CloseElement();

            builder.OpenElement(24, "td");
            builder.AddContent(25, "#");
            builder.AddContent(26, t.TicketNumber);
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddContent(28, t.Card);
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "class", "text-end");
            builder.AddContent(31, t.HoldAmount.ToString("C"));
            builder.CloseElement();

            builder.OpenElement(32, "td");
            builder.AddContent(33, t.TicketVoidedFlag != 0 ? "voided" : "paid");
            builder.CloseElement();

            builder.OpenElement(34, "td");
            builder.AddAttribute(35, "class", "text-end text-nowrap");
            // During a release only the busy row turns into Cancel; the other rows keep their
            // buttons but show them disabled because _busyTab is non-zero.
            if (_busyTab == t.TabId)
            {
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "class", "btn btn-sm btn-light-danger");
                // Cancel only signals the token; the busy state ends when the service call returns
                // or throws and ReleaseAsync's finally runs.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cts?.Cancel(); }));
                builder.AddContent(39, "Cancel");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "btn btn-sm btn-warning");
                builder.AddAttribute(42, "disabled", _busyTab != 0);
                // The callback awaits the Task from ReleaseAsync, so the component renders again
                // once the release has finished.
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReleaseAsync(t, false)));
                builder.AddContent(44, "Release the hold");
                builder.CloseElement();

                // _canLeave is set only by a failed release that allows leaving to expire, so this
                // button shows on at most one row.
                if (_canLeave == t.TabId)
                {
                    builder.OpenElement(45, "button");
                    builder.AddAttribute(46, "class", "btn btn-sm btn-light-warning ms-1");
                    builder.AddAttribute(47, "disabled", _busyTab != 0);
                    builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReleaseAsync(t, true)));
                    builder.AddContent(49, "Leave it to expire");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildRunning(RenderTreeBuilder builder)
    {
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "card");

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "card-header border-0 pt-6");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "card-title");
        builder.OpenElement(66, "span");
        builder.AddAttribute(67, "class", "fw-bold");
        // The count drives both the number and the plural: 1 gives "1 open tab", while 0 or 3 give
        // "open tabs".
        builder.AddContent(68, Running.Count);
        builder.AddContent(69, " open tab");
        builder.AddContent(70, Running.Count == 1 ? "" : "s");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "card-toolbar");
        builder.OpenElement(73, "span");
        builder.AddAttribute(74, "class", "fs-6 me-4");
        builder.AddContent(75, "On tabs: ");
        builder.OpenElement(76, "b");
        // This total covers running tabs only; settled tabs that still hold a card are not added
        // in.
        builder.AddContent(77, Running.Sum(t => t.BalanceDue).ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "class", "btn btn-sm btn-light");
        // Load runs synchronously, and the event callback then re-renders with the new list.
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Load()));
        builder.AddMarkupContent(81, "<i class=\"fa-solid fa-rotate me-1\"></i> Refresh");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "card-body pt-0");
        if (Running.Count == 0)
        {
            builder.AddMarkupContent(84, "<div class=\"text-center text-muted py-10\"><i class=\"fa-solid fa-martini-glass fa-2x mb-3 d-block\"></i>No open tabs. Open one from the order screen with the Tab button.</div>");
        }
        else
        {
            builder.OpenElement(85, "table");
            builder.AddAttribute(86, "class", "table align-middle table-row-dashed fs-6 gy-3");
            builder.AddMarkupContent(87, "<thead><tr class=\"text-muted fw-bold fs-7 text-uppercase\"><th>Tab</th><th>Ticket</th><th>Table</th><th>Card on hold</th><th class=\"text-end\">Held</th><th class=\"text-end\">Bill so far</th><th>Opened</th><th></th></tr></thead>");
            builder.OpenElement(88, "tbody");

            foreach (var t in Running)
            {
                // The half-cent margin stops floating-point noise from flagging a bill equal to
                // the hold: a balance of 50.00 against a hold of 50.00 is not over, but 50.01 is.
                var overHold = t.HasHold && t.BalanceDue > t.HoldAmount + 0.005;

                builder.OpenElement(89, "tr");

                builder.OpenElement(90, "td");
                builder.AddAttribute(91, "class", "fw-bold");
                builder.AddContent(92, Name(t));
                builder.CloseElement();

                builder.OpenElement(93, "td");
                builder.AddContent(94, "#");
                builder.AddContent(95, t.TicketNumber);
                builder.CloseElement();

                builder.OpenElement(96, "td");
                builder.AddContent(97, string.IsNullOrWhiteSpace(t.TableNumber) ? "-" : t.TableNumber);
                builder.CloseElement();

                builder.OpenElement(98, "td");
                builder.AddContent(99, t.HasHold ? t.Card : "no card");
                builder.CloseElement();

                builder.OpenElement(100, "td");
                builder.AddAttribute(101, "class", "text-end");
                builder.AddContent(102, t.HasHold ? t.HoldAmount.ToString("C") : "-");
                builder.CloseElement();

                builder.OpenElement(103, "td");
                // A tab without a hold is never marked, whatever its balance.
                builder.AddAttribute(104, "class", "text-end fw-bold " + (overHold ? "text-danger" : ""));
                builder.AddAttribute(105, "title", overHold ? "Over what was held on the card" : "");
                builder.AddContent(106, t.BalanceDue.ToString("C"));
                builder.CloseElement();

                builder.OpenElement(107, "td");
                builder.AddContent(108, Opened(t));
                builder.OpenElement(109, "span");
                builder.AddAttribute(110, "class", "text-muted fs-8 d-block");
                builder.AddContent(111, (t.OpenedByName ?? "").Trim());
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "class", "text-end");
                builder.OpenElement(114, "button");
                builder.AddAttribute(115, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(t)));
                builder.AddContent(117, "Open");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            // The note is drawn inside the card body, below the table, only when there are running
            // tabs.
            builder.AddMarkupContent(118, "<p class=\"text-muted fs-8 mb-0\">Open a tab to add to it, or to close it by charging the card on file. A tab left open stops End of Day, like any open ticket.</p>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The engine start may throw; the exception is swallowed so the page still renders, and
        // Load runs regardless.
        await SetPageHeader("Tabs");
        try { await Engine.InitializeAsync(); } catch { }
        Load();
    }

    private void Load()
    {
        // Load does not render by itself; it relies on initialization or the calling event
        // callback to trigger the render.
        _tabs = Engine.GetTabs();
    }

    private static string Name(InteropTabInfo t)
    {
        // A null or blank name falls back to the ticket number, for example "Tab on #42".
        var n = (t.TabName ?? "").Trim();
        return n.Length > 0 ? n : $"Tab on #{t.TicketNumber}";
    }

    private static string Opened(InteropTabInfo t)
    {
        // Zero or a negative value means no time was recorded and shows blank; otherwise the Unix
        // seconds become a local time such as "9:05 PM".
        if (t.OpenedAt <= 0) return "";
        return DateTimeOffset.FromUnixTimeSeconds(t.OpenedAt).ToLocalTime().ToString("h:mm tt");
    }

    /// <summary>
    /// Back into the order screen on this ticket.
    /// </summary>
    private void Open(InteropTabInfo t)
    {
        // The path is built from the PosMenu type name, with the ticket id passed as a query
        // string.
        Navigation.NavigateTo($"/{nameof(PosMenu)}?ticketId={t.TicketId}");
    }

    /// <summary>
    /// One button, one meaning: the card goes back to what the guest paid with.
    /// "Leave it to expire" exists only beside a failed charge, because
    /// then the decision really is yours.
    /// </summary>
    private async Task ReleaseAsync(InteropTabInfo tab, bool leaveToExpire)
    {
        // The check and the assignment below both run before the first await, so a second click
        // during a release returns here without doing anything.
        if (_busyTab != 0) return;
        _busyTab = tab.TabId;
        _cts = new CancellationTokenSource();
        // Progress text is shown only when a hold will be sent to the terminal; leaving a hold to
        // expire starts with an empty message.
        _message = tab.HasHold && !leaveToExpire ? "Contacting the card terminal…" : "";
        _messageClass = "alert-info";
        try
        {
            // The reason passed along follows the ticket's voided flag. The progress callback goes
            // through InvokeAsync because it may run outside the component's render context.
            var result = await TabSvc.ReleaseAsync(
                tab,
                tab.TicketVoidedFlag != 0 ? "ticket voided" : "ticket paid another way",
                leaveToExpire,
                s => { _message = s; _messageClass = "alert-info"; InvokeAsync(StateHasChanged); },
                _cts.Token);

            // Any outcome other than a failure that allows expiry clears _canLeave, which also
            // removes the button from a tab that failed earlier.
            _canLeave = !result.Ok && result.CanLeaveToExpire ? tab.TabId : 0;
            _message = Name(tab) + ": " + result.Message;
            // A failure shows as danger, a success with a warning as warning, and any other
            // success as success.
            _messageClass = !result.Ok ? "alert-danger" : result.Warn ? "alert-warning" : "alert-success";
            // Reloading drops a tab whose hold is now gone from the stranded table.
            Load();
        }
        finally { _busyTab = 0; _cts?.Dispose(); _cts = null; }
    }

}
