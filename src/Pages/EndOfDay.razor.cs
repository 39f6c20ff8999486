/*
 * Runs the end-of-day screen for one business date at a time, held as a yyyymmdd-style integer. On
 * load and on every date change, LoadData pulls the validation, summary, payment, tip, drawer and
 * closed-day figures from the engine, and the Render methods draw each into its own section. The
 * live date always comes from the engine; any earlier date picked is treated as a re-run, which
 * skips the clock-in and future-order gates and never settles the card batch or moves the date
 * when closed. Closing goes through a confirm step. On the live day it may first settle the card
 * batch and stops if that fails, offering a close without settling. After a successful live close,
 * the page re-reads the live date and reloads everything for the new day.
 */
using System.Globalization;
using GarmeTo.POS.Pages.Components;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

/// <summary>
/// End of Day page: validates, summarises and closes the live business day, or re-runs a past one.
/// </summary>
[Route("/EndOfDay")]
public class EndOfDay : ComponentBase
{
    /// <summary>
    /// Engine serves all day data and performs every close. FutureOrders lists the orders still
    /// waiting up to a date. CardTerminal runs the batch settlement, while Valor only supplies the
    /// last settlement shown in the card-batch section.
    /// </summary>
    [Inject] private FutureOrderService FutureOrders { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private Services.Payments.ValorConnectClient Valor { get; set; } = null!;
    [Inject] private Services.Payments.ICardTerminal CardTerminal { get; set; } = null!;
    [Inject] private PageHeaderService PageHeaderService { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    /// <summary>
    /// The date being shown, as year*10000 + month*100 + day. It starts at 0, which LoadData
    /// replaces with the live date.
    /// </summary>
    private int businessDate;
    /// <summary>
    /// Set from the engine on each load; when true, the actions section renders nothing, so a
    /// closed day cannot be closed again from here.
    /// </summary>
    private bool dayClosed;
    /// <summary>
    /// Switches the actions section from the single Close/Re-run button to the confirm box; every
    /// LoadData clears it.
    /// </summary>
    private bool showConfirm;
    /// <summary>
    /// Drawn under the actions section when non-empty; closeSuccess picks the green or red alert
    /// style for it.
    /// </summary>
    private string statusMessage = "";
    private bool closeSuccess;
    /// <summary>
    /// Null is treated by CloseBlocked the same as CanClose not being 1, so a missing validation
    /// keeps the close button disabled.
    /// </summary>
    private InteropEodValidation? validation;
    private InteropDrawerExpected? drawer;
    private InteropDailySummary? summary;
    private List<InteropPaymentBreakdownInfo> paymentBreakdown = [];
    private List<InteropClosedDayInfo> closedDays = [];
    private int clockedIn;
    private List<InteropTipsByEmployee> tipsByEmployee = [];
    private List<InteropTipsByTender> tipsByTender = [];
    /// <summary>
    /// Read from the engine; the value "receipt" makes the tip-slip check show even when no slips
    /// are pending.
    /// </summary>
    private string tipMode = "terminal";
    /// <summary>
    /// Card slips for the shown date still waiting for a tip. Drives the warnings, the confirm-box
    /// text and the two-press gate in SettleNow.
    /// </summary>
    private int pendingTips;
    /// <summary>
    /// Settled tabs that still carry a card hold. Counted only on the live day; past days always
    /// hold 0.
    /// </summary>
    private int strandedHolds;
    /// <summary>
    /// The engine's trading date. Comparing businessDate with it is what IsLiveDay means.
    /// </summary>
    private int liveBusinessDate;
    private DateTime selectedDate = DateTime.Today;
    private DateTime liveDate = DateTime.Today;
    /// <summary>
    /// Lower bound offered by the date picker; set once in OnInitialized and not moved by a live
    /// close.
    /// </summary>
    private DateTime earliestRerun = DateTime.Today;
    private List<FutureOrderService.View> futureWaiting = [];
    /// <summary>
    /// Set by manager approval and lifts the future-order gate. Every LoadData resets it, so an
    /// override lasts only until the next reload, including a date switch.
    /// </summary>
    private bool futureOverride;
    /// <summary>
    /// Drives the Show parameter of the ManagerApproval dialog rendered at the end of the tree.
    /// </summary>
    private bool askFutureOverride;
    /// <summary>
    /// True while a settlement call is out; every button that could start another settlement or
    /// close is disabled meanwhile.
    /// </summary>
    private bool settling;
    private string settleMessage = "";
    private bool settleOk;
    /// <summary>
    /// Set when the settlement run by ConfirmClose fails; it keeps the failure text and the "Close
    /// without settling" button in the confirm box until Cancel or another confirm.
    /// </summary>
    private bool settleFailed;
    /// <summary>
    /// Set after any successful settlement from this page, so a later live close does not settle a
    /// second time. Cleared only when a live close moves the date; LoadData leaves it alone.
    /// </summary>
    private bool settledToday;
    /// <summary>
    /// Set by the first SettleNow press that only warned; the next press settles and clears it.
    /// </summary>
    private bool settleDespiteTips;

    /// <summary>
    /// Clock out everyone still on the clock; the live day cannot close while anyone is clocked in.
    /// </summary>
    private void ClockEveryoneOut()
    {
        // ClockOutAll returns a count, and a negative value means failure, in which case the
        // engine's last error is shown. A result of 0 is a success with nobody to clock out.
        var n = Engine.ClockOutAll();
        statusMessage = n >= 0
            ? $"Clocked {n} employee(s) out. Each punch is recorded as a manager change."
            : "Could not clock everyone out: " + Engine.GetLastError();
        // Re-read rather than assumed to be 0, so that after a partial clock-out the hard check
        // and CloseBlocked still reflect who remains.
        clockedIn = Engine.GetClockedInCount();
    }

    /// <summary>
    /// Any date other than the engine's live date counts as a re-run. This switches the gates, the
    /// confirm wording, and whether a close settles cards or moves the date.
    /// </summary>
    private bool IsLiveDay => businessDate == liveBusinessDate;

    /// <summary>
    /// Manager override of the future-order gate: the live day may close with future orders
    /// still not sent to the kitchen. The override and the waiting tickets go to the till log.
    /// </summary>
    private void FutureOverrideApproved(int approverId)
    {
        // The dialog is hidden and the gate lifted before logging; the log line lists the ticket
        // numbers waiting at approval time, joined with commas.
        askFutureOverride = false;
        futureOverride = true;
        Engine.ClearApproval();
        TillLog.Write("eod", $"business date {businessDate}: closing with " +
            $"{futureWaiting.Count} future order(s) not sent, approved by manager {approverId}: " +
            string.Join(", ", futureWaiting.Select(f => f.Order.TicketNumber)));
    }

    protected override void OnInitialized()
    {
        // Clears the shared page header so no title or buttons from the previous page remain.
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();
        // The live date comes from the engine, never from the clock.
        liveBusinessDate = Engine.GetBusinessDate();
        liveDate = ToDate(liveBusinessDate);
        selectedDate = liveDate;
        // How far back a past day may be re-run is a setting.
        var cap = Engine.GetConfigInt("max_days_to_rerun", 30);
        // Goes cap+1 days back: with the default of 30, the earliest date offered is 31 days
        // before the live date. The bound only sets the picker's min attribute.
        earliestRerun = liveDate.AddDays(-(cap + 1));
        // businessDate is still 0 at this point, so LoadData falls back to the live date.
        LoadData();
    }

    /// <summary>
    /// View a day other than the live one. Reloads the day's validation, summary, breakdown,
    /// tips and cash-drawer settlement for that date.
    /// </summary>
    private void GoDate()
    {
        // Encodes the picked date in the engine's integer form: month 3, day 7 of year Y becomes
        // Y*10000 + 307. Picking in the input only updates selectedDate; nothing reloads until Go
        // calls this.
        businessDate = selectedDate.Year * 10000 + selectedDate.Month * 100 + selectedDate.Day;
        LoadData();
    }

    private void GoLive()
    {
        // Resets the picker to the live date and then takes the same path as Go, so the live day
        // reloads like any other.
        selectedDate = liveDate;
        GoDate();
    }

    private void LoadData()
    {
        // Covers the initial 0 value, and any non-positive value, by falling back to the live
        // date.
        if (businessDate <= 0) businessDate = liveBusinessDate;
        // Keeps the picker in step with the date actually loaded, including after a live close has
        // moved it.
        selectedDate = ToDate(businessDate);
        dayClosed = Engine.EodIsDayClosed(businessDate);
        validation = Engine.EodValidate(businessDate);
        futureWaiting = FutureOrders.WaitingThrough(businessDate);
        // A fresh load drops any earlier future-order override, so a manager must approve again
        // after every reload.
        futureOverride = false;
        summary = Engine.EodGetDailySummary(businessDate);
        paymentBreakdown = Engine.GetPaymentBreakdown(businessDate);
        // Not tied to the shown date; 10 is passed to the engine for the recent-closed-days table.
        closedDays = Engine.EodGetClosedDays(10);
        clockedIn = Engine.GetClockedInCount();
        drawer = Engine.GetDrawerExpected(businessDate);
        tipMode = Engine.TipMode;
        tipsByEmployee = Engine.GetTipsByEmployee(businessDate);
        tipsByTender = Engine.GetTipsByTender(businessDate);
        pendingTips = Engine.CountPendingTipSlips(businessDate);
        // GetTabs takes no date, so stranded holds are only counted when the live day is shown.
        strandedHolds = IsLiveDay
            ? Engine.GetTabs().Count(t => t.TicketSettled && t.HasHold)
            : 0;
        // LoadData clears the confirm box and the status line. This is why CloseDay sets its
        // message only after calling LoadData.
        showConfirm = false;
        statusMessage = "";
    }

    /// <summary>
    /// Settle the card batch and wait for the answer, showing the terminal's progress meanwhile.
    /// The buttons stay disabled while it runs.
    /// </summary>
    private async Task<bool> SettleBatchAsync()
    {
        // Resetting settleOk stops a previous success from colouring the new progress text green.
        settling = true;
        settleMessage = "";
        settleOk = false;
        try
        {
            // The progress callback may run off the renderer's context, so each message is stored
            // and a re-render is queued through InvokeAsync. The task is discarded so the terminal
            // call never waits on rendering.
            var r = await CardTerminal.SettleAsync(m =>
            {
                settleMessage = m;
                _ = InvokeAsync(StateHasChanged);   // progress reaches the screen while the call is still out
            });
            // The final result's message replaces the last progress text shown.
            settleOk = r.Ok;
            settleMessage = r.Message;
            // Only success marks the day as settled; a failure leaves settledToday as it was.
            if (r.Ok) settledToday = true;
            return r.Ok;
        }
        catch (Exception ex)
        {
            // An exception is turned into a false result with its message, so callers handle it
            // exactly like a refused settlement.
            settleOk = false;
            settleMessage = "Settlement failed: " + ex.Message;
            return false;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the buttons always re-enable.
            settling = false;
        }
    }

    /// <summary>
    /// The same settlement the Close Day path runs, without closing the day. With card slips
    /// still waiting for a tip on the live day, the first press only warns; pressing again settles.
    /// </summary>
    private async Task SettleNow()
    {
        // Two-press gate. With slips pending on the live day, the first press only sets the flag
        // and shows a warning, and the second press skips this block. On a past day there is no
        // warning, but pending slips are still logged.
        if (IsLiveDay && pendingTips > 0 && !settleDespiteTips)
        {
            settleDespiteTips = true;
            settleOk = false;
            settleMessage = $"{pendingTips} card slip(s) have no tip keyed, and a settled batch takes no more tips. Press again to settle anyway.";
            return;
        }
        // Logged for any date whenever slips are pending at the moment of settling.
        if (pendingTips > 0) TillLog.Write("eod", $"day {businessDate}: card batch settled with {pendingTips} tip slip(s) unkeyed");
        settleDespiteTips = false;
        await SettleBatchAsync();
    }

    private async Task ConfirmClose()
    {
        // Cleared first so that a retry starts without the previous failure showing.
        settleFailed = false;
        // A settled batch takes no more tips, so closing with unkeyed slips is logged.
        if (IsLiveDay && pendingTips > 0)
            TillLog.Write("eod", $"day {businessDate}: closing with {pendingTips} tip slip(s) unkeyed");
        // A day carries one batch. Once today's has been settled from here, closing does not
        // settle it a second time. Only the live day settles.
        if (IsLiveDay && !settledToday && CardTerminal.SupportsSettlement && CardTerminal.IsConfigured)
        {
            // A failed settlement stops the close; the manager may then close without settling.
            if (!await SettleBatchAsync())
            {
                // Keeps the confirm box open with the failure text and the "Close without
                // settling" option; the day stays open.
                settleFailed = true;
                return;
            }
        }
        // Reached on a past day, when the batch was already settled here, when the terminal cannot
        // settle or is not configured, or after a successful settlement.
        CloseDay();
    }

    /// <summary>Close the day without settling the card batch; the reason is logged.</summary>
    private void CloseWithoutSettling()
    {
        // settleMessage still holds the failure text from SettleBatchAsync, so the log records why
        // the batch was skipped.
        TillLog.Write("eod", $"day {businessDate} closed without settling the card batch: {settleMessage}");
        settleFailed = false;
        CloseDay();
    }

    private void CloseDay()
    {
        var emp = Engine.GetCurrentEmployee();
        // Uses the current employee as the closer, or id 1 when none is set.
        var empId = emp?.Id ?? 1;
        // Captured before the close: a live close re-reads liveBusinessDate, after which IsLiveDay
        // would compare against the new date. A true value means the live day is being closed.
        var rerun = IsLiveDay;
        // A false result leaves everything loaded as it was and shows the engine's last error.
        if (Engine.EodCloseDay(businessDate, empId))
        {
            closeSuccess = true;
            var message = rerun
                ? $"Day {FormatDate(businessDate)} closed successfully."
                : $"Day {FormatDate(businessDate)} re-run successfully. Its garmeto and summary were rebuilt; nothing else was touched.";
            // Only the live day moves the business date forward. Re-running history must not.
            if (rerun)
            {
                // The engine has moved the business date. The page re-reads it and points itself
                // at the new live day, and clears settledToday so that day's close settles its own
                // batch.
                liveBusinessDate = Engine.GetBusinessDate();
                liveDate = ToDate(liveBusinessDate);
                businessDate = liveBusinessDate;
                settledToday = false;
            }
            // LoadData empties statusMessage, so the success text must be set after it.
            LoadData();
            statusMessage = message;
        }
        else
        {
            closeSuccess = false;
            statusMessage = "Failed to close day: " + Engine.GetLastError();
            // Hides the confirm box so the user is back at the Close button; the data is not
            // reloaded.
            showConfirm = false;
        }
    }

    /// <summary>
    /// Turns the integer form back into a DateTime. Zero or negative values, or an impossible date
    /// such as month 13 that makes the constructor throw, fall back to today.
    /// </summary>
    private static DateTime ToDate(int d)
    {
        if (d <= 0) return DateTime.Today;
        try { return new DateTime(d / 10000, (d / 100) % 100, d % 100); }
        catch { return DateTime.Today; }
    }

    /// <summary>
    /// Renders the integer form as MM/DD/YYYY, or a dash for zero or negative values; month and day
    /// are not checked.
    /// </summary>
    private static string FormatDate(int d)
    {
        if (d <= 0) return "—";
        var y = d / 10000;
        var m = (d / 100) % 100;
        var day = d % 100;
        return $"{m:D2}/{day:D2}/{y}";
    }

    /// <summary>
    /// Reads an HHMMSS integer and drops the seconds: 134500 gives h=13, m=45, shown as "1:45 PM",
    /// and 3000 gives h=0, shown as "12:30 AM". Exactly 0, midnight, shows a dash.
    /// </summary>
    private static string FormatTime(int t)
    {
        if (t <= 0) return "—";
        var h = t / 10000;
        var m = (t / 100) % 100;
        var ampm = h >= 12 ? "PM" : "AM";
        if (h > 12) h -= 12;
        if (h == 0) h = 12;
        return $"{h}:{m:D2} {ampm}";
    }

    /// <summary>
    /// The validation must exist and report CanClose 1 on any date. The clock-in gate and the
    /// future-order gate apply only to the live day, and the override lifts the future-order gate.
    /// Deposits, tips and holds only warn and never block here.
    /// </summary>
    private bool CloseBlocked =>
        validation is not { CanClose: 1 }
        || (IsLiveDay && clockedIn > 0)
        || (IsLiveDay && futureWaiting.Count > 0 && !futureOverride);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants per call site, as render-tree diffing requires.
        // Each section helper runs inside its own region, so it can number from 0 without clashing
        // with this method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eod-page");

        builder.OpenRegion(2);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(3);
        RenderDayPicker(builder);
        builder.CloseRegion();

        // The closed banner sits above the sections, which are all still drawn for a closed day.
        if (dayClosed)
            builder.AddMarkupContent(4, "<div class=\"alert alert-success\"><i class=\"fa-solid fa-check-circle\"></i> This day has been closed.</div>");

        builder.OpenRegion(5);
        RenderValidation(builder);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderSummary(builder);
        builder.CloseRegion();

        builder.OpenRegion(7);
        RenderPaymentBreakdown(builder);
        builder.CloseRegion();

        builder.OpenRegion(8);
        RenderTipsByServer(builder);
        builder.CloseRegion();

        builder.OpenRegion(9);
        RenderTipsByTender(builder);
        builder.CloseRegion();

        builder.OpenRegion(10);
        RenderDrawers(builder);
        builder.CloseRegion();

        builder.OpenRegion(11);
        RenderCardBatch(builder);
        builder.CloseRegion();

        builder.OpenRegion(12);
        RenderActions(builder);
        builder.CloseRegion();

        // The status line sits between the actions and the closed-days table; closeSuccess chooses
        // its colour.
        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert " + (closeSuccess ? "alert-success" : "alert-danger"));
            builder.AddContent(15, statusMessage);
            builder.CloseElement();
        }

        builder.OpenRegion(16);
        RenderClosedDays(builder);
        builder.CloseRegion();

        builder.CloseElement();

        // The page's styles are emitted on every render, after the page div.
        builder.AddMarkupContent(17, PageStyle);

        // The dialog is always part of the tree and Show decides whether it appears. OnApproved
        // receives the approver's id; Cancel only hides it and leaves the gate in place.
        builder.OpenComponent<ManagerApproval>(18);
        builder.AddAttribute(19, "Show", askFutureOverride);
        builder.AddAttribute(20, "Permission", "is_manager");
        builder.AddAttribute(21, "Action", $"Close the day with {futureWaiting.Count} future order(s) not sent to the kitchen");
        builder.AddAttribute(22, "OnApproved", EventCallback.Factory.Create<int>(this, FutureOverrideApproved));
        builder.AddAttribute(23, "OnCancel", EventCallback.Factory.Create(this, () => askFutureOverride = false));
        builder.CloseComponent();
    }

    private void RenderHeader(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-header");
        b.AddMarkupContent(2, "<h2>End of Day</h2>");
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "business-date");
        b.AddContent(5, "Business Date: " + FormatDate(businessDate));
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderDayPicker(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section day-picker");
        b.AddMarkupContent(2, "<h4>Day to close</h4>");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "picker-row");
        b.OpenElement(5, "input");
        b.AddAttribute(6, "type", "date");
        b.AddAttribute(7, "class", "form-control");
        // min and max keep the picker between earliestRerun and the live date. The value uses the
        // invariant yyyy-MM-dd form that an HTML date input expects.
        b.AddAttribute(8, "min", earliestRerun.ToString("yyyy-MM-dd"));
        b.AddAttribute(9, "max", liveDate.ToString("yyyy-MM-dd"));
        b.AddAttribute(10, "value", BindConverter.FormatValue(selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder writes the picked value into selectedDate using the same format and culture
        // as the value attribute, so the two stay consistent.
        b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime value) => selectedDate = value, selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that onchange updates the value attribute, so the DOM's value is kept
        // in step with selectedDate.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        // Go loads whatever date sits in the picker, the live date included.
        LinkButton(b, 12, "btn btn-primary", "Go", GoDate);
        if (!IsLiveDay)
            LinkButton(b, 13, "btn btn-secondary", "Back to today", GoLive);
        b.CloseElement();

        // Shown only off the live day, explaining that a re-run leaves the business date and
        // purging to the live day.
        if (!IsLiveDay)
        {
            b.OpenElement(14, "p");
            b.AddAttribute(15, "class", "rerun-note");
            b.AddMarkupContent(16, "<i class=\"fa-solid fa-clock-rotate-left\"></i> Rerun of a past day. This rebuilds that day's garmeto and summary. " +
                "It does not move the business date, and it does not purge old data — both belong to the day actually trading (");
            b.AddContent(17, FormatDate(liveBusinessDate));
            b.AddContent(18, ").");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderValidation(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Validation</h4>");
        // Without a validation result, only the heading is drawn.
        if (validation is { } v)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "validation-list");

            // Open tickets are a hard check and show as a red fail. Whether the day can close
            // still comes from the engine's CanClose.
            OpenCheck(b, 5, v.HasOpenTickets == 0, true,
                v.HasOpenTickets == 0 ? "No open tickets" : $"{v.HasOpenTickets} open ticket(s)");
            CloseCheck(b);

            // On the live day with orders waiting, the interactive gate replaces the plain check.
            // Otherwise the engine's own count is shown as a soft warning.
            if (IsLiveDay && futureWaiting.Count > 0)
            {
                b.OpenRegion(6);
                RenderFutureGate(b);
                b.CloseRegion();
            }
            else
            {
                OpenCheck(b, 7, v.HasUnprocessedFuture == 0, false,
                    v.HasUnprocessedFuture == 0 ? "No future orders waiting" : $"{v.HasUnprocessedFuture} future order(s) not sent to the kitchen");
                CloseCheck(b);
            }

            // The link button is added inside the check's open element. Reusing sequence 10 across
            // checks is fine because each check is its own region.
            OpenCheck(b, 8, v.MissingDeposit == 0, false, v.MissingDeposit == 0 ? "Deposits entered" : "Missing deposit");
            if (v.MissingDeposit != 0 && IsLiveDay)
                LinkButton(b, 10, "btn btn-sm btn-light-primary ms-3", "Open Cash Drawer", () => Navigation.NavigateTo("CashDrawer"));
            CloseCheck(b);

            OpenCheck(b, 9, v.MissingChangeFund == 0, false, v.MissingChangeFund == 0 ? "Change fund entered" : "Missing change fund");
            if (v.MissingChangeFund != 0 && IsLiveDay)
                LinkButton(b, 10, "btn btn-sm btn-light-primary ms-3", "Count the drawer", () => Navigation.NavigateTo("CashDrawer"));
            CloseCheck(b);

            // Drawn only when holds exist, always as a warning, with a link to Tabs while the day
            // is open.
            if (strandedHolds > 0)
            {
                OpenCheck(b, 10, false, false, $"{strandedHolds} card hold(s) from bar tabs not released");
                if (!dayClosed)
                    LinkButton(b, 10, "btn btn-sm btn-light-primary ms-3", "Release on Tabs", () => Navigation.NavigateTo("Tabs"));
                CloseCheck(b);
            }

            // Appears when slips are pending, or in receipt mode even with none pending, so the
            // pass line shows there.
            if (pendingTips > 0 || tipMode == "receipt")
            {
                OpenCheck(b, 11, pendingTips == 0, false,
                    pendingTips == 0 ? "Every card slip has its tip keyed" : $"{pendingTips} card slip(s) waiting for a tip");
                if (pendingTips > 0 && !dayClosed)
                    LinkButton(b, 10, "btn btn-sm btn-light-primary ms-3", "Key the tips", () => Navigation.NavigateTo("Tips"));
                CloseCheck(b);
            }

            // A hard check. The clock-out button is offered only on the live day, because only the
            // live day's gate depends on it.
            OpenCheck(b, 12, clockedIn == 0, true,
                clockedIn == 0 ? "Nobody on the clock" : $"{clockedIn} employee(s) still clocked in");
            if (clockedIn > 0 && IsLiveDay)
            {
                b.OpenElement(10, "button");
                b.AddAttribute(11, "class", "btn btn-sm btn-light-danger ms-3");
                b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClockEveryoneOut));
                b.AddMarkupContent(13, "<i class=\"fa-solid fa-clock me-1\"></i> Clock everyone out");
                b.CloseElement();
            }
            CloseCheck(b);

            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderFutureGate(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        // A red fail until a manager overrides, then a warning carrying the override note. The
        // column layout stacks the heading, the order list and the buttons.
        b.AddAttribute(1, "class", "validation-item " + (futureOverride ? "warn" : "fail"));
        b.AddAttribute(2, "style", "flex-direction: column; align-items: stretch;");

        b.OpenElement(3, "div");
        b.OpenElement(4, "i");
        b.AddAttribute(5, "class", "fa-solid " + (futureOverride ? "fa-triangle-exclamation" : "fa-xmark"));
        b.CloseElement();
        b.AddContent(6, $" {futureWaiting.Count} future order{(futureWaiting.Count == 1 ? "" : "s")} not sent to the kitchen"
            + (futureOverride ? " (manager override: the day closes with them waiting)" : ""));
        b.CloseElement();

        b.OpenElement(7, "ul");
        b.AddAttribute(8, "class", "mb-1 mt-1 fs-7");
        // One line per waiting order: ticket number, scheduled time, lower-cased status, and the
        // paid total when the order is paid.
        foreach (var f in futureWaiting)
        {
            b.OpenElement(9, "li");
            b.AddContent(10, $"#{f.Order.TicketNumber}, {f.Scheduled.ToString("ddd d MMM h:mm tt")}, {f.Status.ToString().ToLowerInvariant()}"
                + (f.Order.IsPaid ? $", paid {f.Order.Total:C}" : ""));
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "d-flex gap-2");
        LinkButton(b, 13, "btn btn-sm btn-primary", "Handle on Future Orders", () => Navigation.NavigateTo("/FutureOrders"));
        // The override button disappears once approved; any reload brings it back, because
        // LoadData clears the override.
        if (!futureOverride)
            LinkButton(b, 14, "btn btn-sm btn-light-danger", "Close anyway (manager)", () => askFutureOverride = true);
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderSummary(RenderTreeBuilder b)
    {
        // With no summary from the engine, the whole section is omitted.
        if (summary is not { } s) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Daily Summary</h4>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "summary-grid");
        Row(b, 5, "summary-row", "Total Tickets:", s.TotalTickets.ToString());
        Row(b, 6, "summary-row", "Paid:", s.TotalPaid.ToString());
        Row(b, 7, "summary-row", "Voided:", s.TotalVoided.ToString());
        Row(b, 8, "summary-row", "Gross Sales:", s.GrossSales.ToString("C"));
        Row(b, 9, "summary-row", "Tax:", s.TotalTax.ToString("C"));
        Row(b, 10, "summary-row", "Discounts:", "-" + s.TotalDiscounts.ToString("C"));
        // Deductions appear only when non-zero.
        if (s.TotalDeductions != 0)
            Row(b, 11, "summary-row", "Deductions:", "-" + s.TotalDeductions.ToString("C"));
        // The sign picks the label: positive amounts show as "Non-Cash Adj", negative ones as
        // "Cash Discount". The value keeps its sign.
        if (s.TotalAdjustments != 0)
            Row(b, 12, "summary-row", s.TotalAdjustments > 0 ? "Non-Cash Adj:" : "Cash Discount:", s.TotalAdjustments.ToString("C"));
        Row(b, 13, "summary-row total", "Net Sales:", s.NetSales.ToString("C"));
        Row(b, 14, "summary-row", "Total Payments:", s.TotalPayments.ToString("C"));
        Row(b, 15, "summary-row", "Tips:", s.TotalTips.ToString("C"));
        // A non-zero over/short adds the warn class, which the page style turns red.
        Row(b, 16, "summary-row " + (s.CashOverShort == 0 ? "" : "warn"), "Over/Short:", s.CashOverShort.ToString("C"));
        // The 0.005 threshold hides amounts under half a cent, so floating-point residue never
        // shows a deposit row.
        if (Math.Abs(s.DepositsTaken) > 0.005)
            Row(b, 17, "summary-row", "Future-order deposits taken today (owed to customers):", s.DepositsTaken.ToString("C"));
        if (Math.Abs(s.DepositsApplied) > 0.005)
            Row(b, 18, "summary-row", "Today's future orders paid on another day:", s.DepositsApplied.ToString("C"));
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderPaymentBreakdown(RenderTreeBuilder b)
    {
        // With no payments, the section is omitted.
        if (paymentBreakdown.Count == 0) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Payment Breakdown</h4>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "breakdown-list");
        foreach (var p in paymentBreakdown)
            Row(b, 5, "breakdown-row", p.Description, $"{p.Total.ToString("C")} ({p.Count})");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderTipsByServer(RenderTreeBuilder b)
    {
        // Lists only servers with tips or pending slips. The totals row sums the full list, and
        // its slips count is the engine's pendingTips rather than a sum of rows.
        var servers = tipsByEmployee.Where(t => t.TotalTips != 0 || t.PendingSlips > 0).ToList();
        if (servers.Count == 0) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Tips by Server</h4>");
        b.OpenElement(3, "table");
        b.AddAttribute(4, "class", "closed-days-table");
        b.AddMarkupContent(5, "<thead><tr><th>Server</th><th>Card tips</th><th>Other tips</th><th>Total</th><th>Slips waiting</th></tr></thead>");
        b.OpenElement(6, "tbody");
        foreach (var t in servers)
        {
            b.OpenElement(7, "tr");
            Cell(b, 8, t.EmployeeName);
            Cell(b, 9, t.CardTips.ToString("C"));
            Cell(b, 10, t.OtherTips.ToString("C"));
            b.OpenElement(11, "td");
            b.OpenElement(12, "strong");
            b.AddContent(13, t.TotalTips.ToString("C"));
            b.CloseElement();
            b.CloseElement();
            // A dash stands for no pending slips.
            Cell(b, 14, t.PendingSlips > 0 ? t.PendingSlips.ToString() : "-");
            b.CloseElement();
        }
        b.OpenElement(15, "tr");
        b.AddMarkupContent(16, "<td><strong>All servers</strong></td>");
        Cell(b, 17, tipsByEmployee.Sum(t => t.CardTips).ToString("C"));
        Cell(b, 18, tipsByEmployee.Sum(t => t.OtherTips).ToString("C"));
        b.OpenElement(19, "td");
        b.OpenElement(20, "strong");
        b.AddContent(21, tipsByEmployee.Sum(t => t.TotalTips).ToString("C"));
        b.CloseElement();
        b.CloseElement();
        Cell(b, 22, pendingTips > 0 ? pendingTips.ToString() : "-");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderTipsByTender(RenderTreeBuilder b)
    {
        // With no tender rows, the section is omitted.
        if (tipsByTender.Count == 0) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Tips by Tender</h4>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "breakdown-list");
        foreach (var t in tipsByTender)
            Row(b, 5, "breakdown-row", t.Description, $"{t.Tips.ToString("C")} ({t.PaymentCount})");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderDrawers(RenderTreeBuilder b)
    {
        // With no drawer figures from the engine, the section is omitted.
        if (drawer is not { } d) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Cash Drawers</h4>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "breakdown-list");
        Row(b, 5, "breakdown-row", "Opening float", d.OpeningFloat.ToString("C"));
        // Cash sales are netted against refunds on one line, while paid in and paid out are shown
        // side by side and not netted.
        Row(b, 6, "breakdown-row", "Cash sales less refunds", (d.CashSales - d.CashRefunds).ToString("C"));
        Row(b, 7, "breakdown-row", "Paid in / paid out", d.PaidIn.ToString("C") + " / " + d.PaidOut.ToString("C"));
        Row(b, 8, "breakdown-row", $"Deposits ({d.DepositCount})", d.Deposits.ToString("C"));

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "breakdown-row");
        b.AddMarkupContent(11, "<span><strong>Expected in drawers</strong></span>");
        b.OpenElement(12, "span");
        b.OpenElement(13, "strong");
        b.AddContent(14, d.Expected.ToString("C"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // A non-zero CountedEntered means a count exists. The sign of OverShort picks the label,
        // and the value is shown unsigned: -12.50 is shown as "Short $12.50".
        if (d.CountedEntered != 0)
        {
            Row(b, 15, "breakdown-row", "Counted", d.Counted.ToString("C"));
            Row(b, 16, "breakdown-row", d.OverShort >= 0 ? "Over" : "Short", Math.Abs(d.OverShort).ToString("C"));
            Row(b, 17, "breakdown-row", "Change fund kept for tomorrow", d.ChangeFund.ToString("C"));
        }
        else
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "breakdown-row");
            b.AddMarkupContent(20, "<span class=\"text-danger\">Not counted yet</span>");
            b.OpenElement(21, "span");
            LinkButton(b, 22, "btn btn-sm btn-light-primary", "Count the drawer", () => Navigation.NavigateTo("CashDrawer"));
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderCardBatch(RenderTreeBuilder b)
    {
        // The same test ConfirmClose uses before settling, so the section shows only when a close
        // could settle.
        if (!(CardTerminal.SupportsSettlement && CardTerminal.IsConfigured)) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Card Batch</h4>");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "breakdown-list");
        // Item1 is the settlement time and Item2 the amount; Item3 is appended as a batch id when
        // non-empty. A null value shows "never".
        var last = Valor.LastSettlement;
        Row(b, 5, "breakdown-row", "Last settled from this till", last is { } x
            ? $"{x.Item1:ddd d MMM HH:mm} - {x.Item2:C}{(x.Item3.Length > 0 ? " (batch " + x.Item3 + ")" : "")}"
            : "never");
        // Reflects only settlements from this page since the last live close.
        if (settledToday)
            b.AddMarkupContent(6, "<div class=\"breakdown-row\"><span>Today</span><span>settled</span></div>");
        b.CloseElement();

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "d-flex align-items-center gap-3 mt-2");
        b.OpenElement(9, "button");
        b.AddAttribute(10, "class", "btn btn-light-primary");
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SettleNow));
        // Disabled while a settlement is out, so a second one cannot start.
        b.AddAttribute(12, "disabled", settling);
        b.AddContent(13, settling ? "Settling…" : "Settle card batch now");
        b.CloseElement();
        if (!string.IsNullOrEmpty(settleMessage))
        {
            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", settleOk ? "text-success" : "text-danger");
            b.AddContent(16, settleMessage);
            b.CloseElement();
        }
        b.CloseElement();

        b.AddMarkupContent(17, "<p class=\"rerun-note\" style=\"background:#e7f1ff;color:#084298\">" +
            "Closing the live day settles the batch first. The terminal also settles itself at the time set in the Valor portal.</p>");

        // The tip warning is shown for the live day only, matching the two-press gate in
        // SettleNow.
        if (pendingTips > 0 && IsLiveDay)
        {
            b.OpenElement(18, "p");
            b.AddAttribute(19, "class", "rerun-note");
            b.AddMarkupContent(20, "<i class=\"fa-solid fa-triangle-exclamation\"></i> ");
            b.AddContent(21, $"{pendingTips} card slip(s) still have no tip keyed. A settled batch takes no more tips, so key them first.");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        // A closed day has no actions at all.
        if (dayClosed) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-actions");
        // showConfirm switches between the confirm box and the single Close/Re-run button.
        if (showConfirm)
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "confirm-box");

            b.OpenElement(4, "p");
            b.AddContent(5, IsLiveDay ? "Close business day for " : "Re-run end of day for ");
            b.OpenElement(6, "strong");
            b.AddContent(7, FormatDate(businessDate));
            b.CloseElement();
            b.AddContent(8, "?");
            // Shown after ConfirmClose's settlement fails, with the terminal's or the exception's
            // message.
            if (settleFailed)
            {
                b.AddMarkupContent(9, "<br>");
                b.OpenElement(10, "span");
                b.AddAttribute(11, "class", "text-danger");
                b.AddContent(12, "The card batch did not settle: " + settleMessage);
                b.CloseElement();
            }
            if (IsLiveDay && pendingTips > 0)
            {
                b.AddMarkupContent(13, "<br>");
                b.OpenElement(14, "span");
                b.AddAttribute(15, "class", "text-danger");
                b.AddContent(16, $"{pendingTips} card slip(s) have no tip keyed. Closing settles the card batch, and after that those tips can no longer be added.");
                b.CloseElement();
            }
            b.CloseElement();

            // Only navigates to the tips page; nothing is closed.
            if (IsLiveDay && pendingTips > 0)
            {
                b.OpenElement(17, "button");
                b.AddAttribute(18, "class", "btn btn-primary");
                b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("Tips")));
                b.AddAttribute(20, "disabled", settling);
                b.AddContent(21, "Key the tips first");
                b.CloseElement();
            }

            b.OpenElement(22, "button");
            b.AddAttribute(23, "class", "btn btn-danger");
            b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmClose));
            b.AddAttribute(25, "disabled", settling);
            // Order of labels: settling first, then re-run for past days, then the pending-tips
            // wording, and otherwise the plain close.
            b.AddContent(26, settling ? "Settling card batch…"
                : !IsLiveDay ? "Yes, Re-run"
                : pendingTips > 0 ? "Close Day without those tips"
                : "Yes, Close Day");
            b.CloseElement();

            // Offered only after a settlement failure, as the way past it.
            if (settleFailed)
            {
                b.OpenElement(27, "button");
                b.AddAttribute(28, "class", "btn btn-warning");
                b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWithoutSettling));
                b.AddAttribute(30, "disabled", settling);
                b.AddContent(31, "Close without settling");
                b.CloseElement();
            }

            b.OpenElement(32, "button");
            b.AddAttribute(33, "class", "btn btn-secondary");
            // Cancel hides the box and clears the failure; settledToday and the override are kept.
            b.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                showConfirm = false;
                settleFailed = false;
            }));
            b.AddAttribute(35, "disabled", settling);
            b.AddContent(36, "Cancel");
            b.CloseElement();

            b.CloseElement();
        }
        else
        {
            b.OpenElement(37, "button");
            b.AddAttribute(38, "class", "btn btn-primary");
            b.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showConfirm = true));
            // Disabled whenever CloseBlocked holds, so the confirm box cannot open past a gate.
            b.AddAttribute(40, "disabled", CloseBlocked);
            b.OpenElement(41, "i");
            b.AddAttribute(42, "class", "fa-solid " + (IsLiveDay ? "fa-moon" : "fa-clock-rotate-left"));
            b.CloseElement();
            b.AddContent(43, IsLiveDay ? " Close Day" : " Re-run End of Day");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderClosedDays(RenderTreeBuilder b)
    {
        // With no closed days returned, the table is omitted.
        if (closedDays.Count == 0) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "eod-section");
        b.AddMarkupContent(2, "<h4>Recent Closed Days</h4>");
        b.OpenElement(3, "table");
        b.AddAttribute(4, "class", "closed-days-table");
        b.AddMarkupContent(5, "<thead><tr><th>Date</th><th>Sales</th><th>Payments</th><th>Tickets</th><th>Closed</th></tr></thead>");
        b.OpenElement(6, "tbody");
        foreach (var day in closedDays)
        {
            b.OpenElement(7, "tr");
            Cell(b, 8, FormatDate(day.BusinessDate));
            Cell(b, 9, day.TotalSales.ToString("C"));
            Cell(b, 10, day.TotalPayments.ToString("C"));
            Cell(b, 11, day.TotalTickets.ToString());
            // Closed times go through FormatTime as HHMMSS values.
            Cell(b, 12, FormatTime(day.ClosedTime));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>Opens one validation line: pass, or fail/warn when not ok. Close with <see cref="CloseCheck"/>.</summary>
    private static void OpenCheck(RenderTreeBuilder b, int sequence, bool ok, bool hard, string text)
    {
        // Leaves its region and div open so the caller can add buttons inside. Every call needs a
        // matching CloseCheck, which closes the div and then the region in reverse order.
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        // ok gives "pass"; otherwise hard gives "fail" and soft gives "warn". The icon follows the
        // same choice.
        b.AddAttribute(1, "class", "validation-item " + (ok ? "pass" : hard ? "fail" : "warn"));
        b.OpenElement(2, "i");
        b.AddAttribute(3, "class", "fa-solid " + (ok ? "fa-check" : hard ? "fa-xmark" : "fa-triangle-exclamation"));
        b.CloseElement();
        b.AddContent(4, " " + text);
    }

    private static void CloseCheck(RenderTreeBuilder b)
    {
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// An instance method because EventCallback needs this component as its receiver, so the page
    /// re-renders after the click handler runs.
    /// </summary>
    private void LinkButton(RenderTreeBuilder b, int sequence, string css, string text, Action onClick)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", css);
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Draws a label span and a value span in one div, inside its own region so callers pass a
    /// single sequence number.
    /// </summary>
    private static void Row(RenderTreeBuilder b, int sequence, string css, string label, string value)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", css);
        b.OpenElement(2, "span");
        b.AddContent(3, label);
        b.CloseElement();
        b.OpenElement(4, "span");
        b.AddContent(5, value);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps one table cell in its own region, for the same sequence reason as Row.
    /// </summary>
    private static void Cell(RenderTreeBuilder b, int sequence, string text)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "td");
        b.AddContent(1, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Page-scoped styles emitted inline; the class names here are the ones the render methods
    /// assign.
    /// </summary>
    private const string PageStyle = @"<style>
    .eod-page { padding: 1rem; max-width: 700px; }
    .eod-header { display: flex; justify-content: space-between; align-items: center; margin-bottom: 1rem; }
    .eod-header h2 { margin: 0; }
    .business-date { font-size: 1.1rem; font-weight: 600; color: #0078d4; }
    .eod-section { background: #f8f9fa; border-radius: 8px; padding: 1rem; margin-bottom: 1rem; }
    .eod-section h4 { margin: 0 0 0.75rem 0; font-size: 1rem; }
    .validation-list { display: flex; flex-direction: column; gap: 0.4rem; }
    .validation-item { display: flex; align-items: center; gap: 0.5rem; padding: 0.3rem 0; }
    .validation-item.pass { color: #28a745; }
    .validation-item.fail { color: #dc3545; font-weight: 600; }
    .validation-item.warn { color: #ffc107; }
    .summary-grid { display: flex; flex-direction: column; gap: 0.3rem; }
    .summary-row { display: flex; justify-content: space-between; padding: 0.2rem 0; }
    .summary-row.total { font-weight: 700; border-top: 1px solid #dee2e6; padding-top: 0.5rem; margin-top: 0.3rem; }
    .summary-row.warn span:last-child { color: #dc3545; font-weight: 600; }
    .breakdown-list { display: flex; flex-direction: column; gap: 0.3rem; }
    .breakdown-row { display: flex; justify-content: space-between; padding: 0.2rem 0; }
    .day-picker .picker-row { display: flex; align-items: center; gap: 0.5rem; }
    .day-picker input[type=date] { max-width: 200px; }
    .rerun-note { margin: 0.6rem 0 0 0; font-size: 0.85rem; color: #856404;
                  background: #fff3cd; border-radius: 6px; padding: 0.5rem 0.75rem; }
    .eod-actions { margin: 1rem 0; }
    .confirm-box { background: #fff3cd; border-radius: 8px; padding: 1rem; display: flex; align-items: center; gap: 1rem; }
    .confirm-box p { margin: 0; }
    .closed-days-table { width: 100%; border-collapse: collapse; }
    .closed-days-table th, .closed-days-table td { padding: 0.4rem 0.6rem; text-align: left; border-bottom: 1px solid #dee2e6; }
    .closed-days-table th { font-weight: 600; font-size: 0.85rem; }
    .alert { padding: 0.75rem 1rem; border-radius: 6px; margin: 0.75rem 0; }
    .alert-success { background: #d4edda; color: #155724; }
    .alert-danger { background: #f8d7da; color: #721c24; }
</style>";
}
