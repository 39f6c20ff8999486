/*
 * Lists the card payment slips for the till's business date and lets staff record a tip on each
 * one, first adjusting the sale on the card terminal and then writing the figure to the till
 * through the engine. Load fetches the slips and the per-server and per-tender totals, narrowed by
 * the user's security level, the "My slips" toggle, the waiting-only switch and an optional ticket
 * id from the query string. Text typed in a row is held in _inputs. Save or Enter parses it, asks
 * for confirmation when the tip looks large, and sends another server's slip through the
 * ManagerApproval dialog before ApplyAsync runs. ApplyAsync checks the reader and the batch, makes
 * the adjustment, checks that the terminal changed the same sale, then records the figure and logs
 * each outcome with TillLog. Only one payment can be in progress at a time, and each step is
 * reported in a message under its row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarmeTo.POS.Pages.Components;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

/// <summary>
/// Page component whose markup is built by hand in BuildRenderTree. Its state lives in the fields
/// below, and every change that affects which slips are listed goes through Load.
/// </summary>
[Route("/Tips")]
public class Tips : CosmicMainLayoutPageComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }
    /// <summary>
    /// The card terminal is asked three things here: whether it can adjust a tip after the sale,
    /// whether a batch is settled, and to perform the adjustment itself.
    /// </summary>
    [Inject] private GarmeTo.POS.Services.Payments.ICardTerminal CardTerminal { get; set; }
    /// <summary>
    /// The engine is the till's record: business date, current employee, security level, slips,
    /// totals, saving tips and printing.
    /// </summary>
    [Inject] private PosEngine Engine { get; set; }

    // The business date the till is working in, not the calendar date.
    private int _date;
    /// <summary>
    /// Only chooses which notice the body shows. Whether a row can be edited comes from each slip's
    /// own Adjustable flag.
    /// </summary>
    private bool _dayClosed;
    /// <summary>
    /// Set once at start-up from security level 6 and never changed afterwards. It decides who gets
    /// the My/Everyone toggle, the other servers' slips and the by-tender totals.
    /// </summary>
    private bool _canSeeAll;
    /// <summary>
    /// Overwritten in OnInitializedAsync. A level-6 user starts on everyone's slips and anyone else
    /// starts on their own.
    /// </summary>
    private bool _mineOnly = true;
    /// <summary>
    /// Passed straight to GetTipSlips, so the engine decides what counts as waiting.
    /// </summary>
    private bool _pendingOnly;
    /// <summary>
    /// Stays 0 when the engine reports no current employee.
    /// </summary>
    private int _myId;

    /// <summary>
    /// Replaced as a whole on every Load, so a render never mixes old and new rows.
    /// </summary>
    private List<InteropTipSlip> _slips = new();
    private List<InteropTipsByEmployee> _byEmployee = new();
    private List<InteropTipsByTender> _byTender = new();

    // What is on screen, not what is stored: the number being typed for each slip and any message the row
    // is showing. A message is about one row: typing in the row clears it, so an old message never sits
    // next to the wrong figure.
    private readonly Dictionary<int, string> _inputs = new();
    /// <summary>
    /// Keyed by PaymentId, like _inputs. Each payment holds at most one message, and a later Say
    /// replaces it.
    /// </summary>
    private readonly Dictionary<int, (string Text, string Class)> _rowMessages = new();
    private string _pageMessage = "";
    private string _pageMessageClass = "alert-info";

    /// <summary>
    /// PaymentId of the slip whose save is in progress, or 0 when idle. While it is non-zero, every
    /// row's input, Save, No tip and reprint buttons are disabled, not just the busy row.
    /// </summary>
    private int _busyPayment;
    /// <summary>
    /// PaymentId of the row showing the "Yes / No" large-tip confirmation, or 0 when none. Typing
    /// in that row or pressing No resets it.
    /// </summary>
    private int _confirmLarge;
    /// <summary>
    /// Created fresh for each ApplyAsync, cancelled by the busy row's Cancel button and disposed in
    /// that method's finally block.
    /// </summary>
    private System.Threading.CancellationTokenSource _cts;

    // A proposed change on ANOTHER server's slip, held while a manager PIN is sought. The approval dialog
    // shows this tip, and it is this tip that is applied once approved.
    private sealed record Pending(InteropTipSlip Slip, double Tip, bool NoTip);
    /// <summary>
    /// While this is non-null, the ManagerApproval dialog is shown.
    /// </summary>
    private Pending _approvalFor;

    /// <summary>
    /// Filled from ?ticketId= in the address.
    /// </summary>
    [SupplyParameterFromQuery(Name = "ticketId")]
    public int? TicketIdParam { get; set; }
    /// <summary>
    /// 0 means no ticket filter. A positive value keeps only that ticket's slips.
    /// </summary>
    private int _ticketFilter;

    /// <summary>
    /// Counts only the slips currently listed, so the badge follows the mine/everyone, waiting and
    /// ticket filters.
    /// </summary>
    private int WaitingCount => _slips.Count(s => !s.IsEntered);

    /// <summary>
    /// Text for the approval dialog. A proposed tip of 12.5 on ticket 104 reads "Tip $12.50 on
    /// ticket #104" under a US culture, and a no-tip proposal reads "No tip on ticket #104".
    /// </summary>
    private string ApprovalAction
    {
        get
        {
            var p = _approvalFor;
            if (p == null) return "";
            return p.NoTip
                ? $"No tip on ticket #{p.Slip.TicketNumber}"
                : $"Tip {p.Tip:C} on ticket #{p.Slip.TicketNumber}";
        }
    }

    /// <summary>
    /// Order matters here. The engine is initialised before the date, employee and level are read,
    /// and the filters are settled before the first Load. Any exception from InitializeAsync is
    /// swallowed, so the page still goes on to read from the engine.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("Tips");
        try { await Engine.InitializeAsync(); } catch { }
        _date = Engine.GetBusinessDate();
        _myId = Engine.GetCurrentEmployee()?.Id ?? 0;
        // Security level 6 sees every server's slips; anyone else sees only their own.
        _canSeeAll = Engine.HasSecurityLevel(6);
        _mineOnly = !_canSeeAll;

        // Opened from the order screen's "Show tip", which already knows which slip it means: show that ticket.
        _ticketFilter = TicketIdParam > 0 ? TicketIdParam.Value : 0;
        if (_ticketFilter > 0) _mineOnly = false;   // a manager asking after someone else's slip should be able to find it

        Load();
    }

    /// <summary>
    /// Rebuilds everything the page shows from the engine. It is called on start-up, on each filter
    /// change and after each successful save.
    /// </summary>
    private void Load()
    {
        _dayClosed = Engine.EodIsDayClosed(_date);
        // Owner 0 asks the engine for every server's slips. A level-6 user on "Everyone's" gets 0
        // and a server gets their own id. Any ticket filter also gets 0, so the ticket can be
        // found whoever served it; the next two steps then narrow the result again.
        var owner = (_mineOnly || !_canSeeAll) && _ticketFilter == 0 ? _myId : 0;
        var rows = Engine.GetTipSlips(_date, owner, _pendingOnly);
        // The ticket filter is applied here on the page, after the engine has returned the day's
        // slips.
        if (_ticketFilter > 0) rows = rows.Where(s => s.TicketId == _ticketFilter).ToList();

        // A server who cannot see other servers' slips must not get them by editing the query string.
        if (!_canSeeAll && _ticketFilter > 0)
            rows = rows.Where(s => s.ServerEmployee == _myId || s.TenderEmployee == _myId).ToList();

        _slips = rows;
        // The totals are always for the whole business date and ignore the slip filters. A
        // non-manager gets only the line whose EmployeeId is their own.
        var tipsByEmployee = Engine.GetTipsByEmployee(_date);
        _byEmployee = _canSeeAll ? tipsByEmployee : tipsByEmployee.Where(e => e.EmployeeId == _myId).ToList();
        // An empty list for non-managers also hides the by-tender table, which is drawn only when
        // the list has entries.
        _byTender = _canSeeAll ? Engine.GetTipsByTender(_date) : new List<InteropTipsByTender>();
    }

    /// <summary>
    /// Both toggles reload at once, so the list and the waiting count match the new filter
    /// immediately.
    /// </summary>
    private void SetMine(bool mine) { _mineOnly = mine; Load(); }
    private void SetPending(bool pending) { _pendingOnly = pending; Load(); }

    /// <summary>
    /// Drops the ticket filter and returns the mine/everyone choice to the default for the user's
    /// level.
    /// </summary>
    private void ClearTicketFilter()
    {
        _ticketFilter = 0;
        _mineOnly = !_canSeeAll;
        Load();
    }

    /// <summary>
    /// Goes to the Tickets page with this slip's ticket selected.
    /// </summary>
    private void OpenTicket(InteropTipSlip s) =>
        Navigation.NavigateTo($"/Tickets?ticketId={s.TicketId}");

    // The Tip box is kept as the text the manager typed, not worked out from the stored amount each time the
    // row is drawn: a partial value such as "1." must stay exactly as typed until it is committed, and a
    // committed "0.00" on a new slip must stay visibly "0.00" rather than look untouched.
    private static string Clean(string s) => (s ?? "").TrimEnd('\0').Trim();

    /// <summary>
    /// Typed text wins whenever the row has an entry, even an empty one. Otherwise an entered slip
    /// shows its stored tip with two decimals and the invariant culture (3.5 shows as "3.50"), and
    /// a slip not yet entered shows an empty box.
    /// </summary>
    private string InputText(InteropTipSlip s) =>
        _inputs.TryGetValue(s.PaymentId, out var text) ? text
        : s.IsEntered ? s.Tips.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
        : "";

    /// <summary>
    /// Keeps the raw text and clears the row's message. It also withdraws a pending large-tip
    /// confirmation for this row, so a changed figure has to pass the large-tip check again.
    /// </summary>
    private void SetInput(int paymentId, string text)
    {
        _inputs[paymentId] = text ?? "";
        _rowMessages.Remove(paymentId);
        if (_confirmLarge == paymentId) _confirmLarge = 0;
    }

    /// <summary>
    /// Returns null when nothing usable is typed, which disables Save and stops Enter. The text is
    /// parsed with the invariant culture first and the current culture second. Negative, NaN and
    /// infinite values are refused, and the rest is rounded to cents away from zero: "4.125" gives
    /// 4.13, and "1." gives 1.
    /// </summary>
    private double? TypedTip(InteropTipSlip s)
    {
        if (!_inputs.TryGetValue(s.PaymentId, out var text) || string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
            && !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out d)) return null;
        return d < 0 || double.IsNaN(d) || double.IsInfinity(d) ? null : System.Math.Round(d, 2, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Enter saves only when no save is running, the slip is adjustable and the text parses. When
    /// this row is already asking for large-tip confirmation, Enter counts as that confirmation.
    /// </summary>
    private async Task OnTipKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e, InteropTipSlip s)
    {
        if (e.Key == "Enter" && _busyPayment == 0 && s.Adjustable != 0 && TypedTip(s) != null)
            await SaveAsync(s, confirmed: _confirmLarge == s.PaymentId);
    }

    /// <summary>
    /// Sets the row's message, replacing any earlier one. The message appears on the next render.
    /// </summary>
    private void Say(int paymentId, string text, string cls) => _rowMessages[paymentId] = (text, cls);

    /// <summary>
    /// Both conditions must hold. A 25.00 tip on a 40.00 bill warns (25 &gt; 20 and 25 &gt; 20).
    /// The same tip on a 60.00 bill does not (25 is not over 30), and 15.00 on a 20.00 bill does
    /// not (15 is not over 20).
    /// </summary>
    private static bool LooksTooLarge(double tip, double amount) => tip > 20 && tip > amount * 0.5;

    /// <summary>
    /// Quietly does nothing while another save is running or when the text does not parse. The
    /// large-tip check comes before the ownership check, so a large tip on someone else's slip is
    /// confirmed first and then sent for approval.
    /// </summary>
    private async Task SaveAsync(InteropTipSlip s, bool confirmed)
    {
        if (_busyPayment != 0 || TypedTip(s) is not double tip) return;

        if (!confirmed && LooksTooLarge(tip, s.Amount))
        {
            _confirmLarge = s.PaymentId;
            Say(s.PaymentId, $"{tip:C} is more than half of the {s.Amount:C} bill. Check the slip, then confirm.", "alert-warning");
            return;
        }
        _confirmLarge = 0;

        // Someone else's slip is only changed once a manager has approved it.
        if (s.Owned == 0) { _approvalFor = new Pending(s, tip, NoTip: false); return; }

        await ApplyAsync(s, tip, noTip: false);
    }

    /// <summary>
    /// Records zero, with no large-tip check. It leaves the row's typed text alone until the save
    /// succeeds and clears it.
    /// </summary>
    private async Task NoTipAsync(InteropTipSlip s)
    {
        if (_busyPayment != 0) return;
        if (s.Owned == 0) { _approvalFor = new Pending(s, 0, NoTip: true); return; }
        await ApplyAsync(s, 0, noTip: true);
    }

    private void CancelApproval() => _approvalFor = null;

    // The tip applied is the one the manager was shown and approved.
    private async Task ManagerApprovedAsync(int approverId)
    {
        var p = _approvalFor;
        if (p == null) return;
        // Cleared before applying, which closes the dialog on the next render. A second OnApproved
        // then finds null and does nothing.
        _approvalFor = null;
        await ApplyAsync(p.Slip, p.Tip, p.NoTip);
    }

    // A number the screen holds as text ("004") must not be rejected for being a different string from the
    // same number the terminal returned in full.
    private static bool SameNumber(string a, string b)
    {
        a = Clean(a); b = Clean(b);
        // When both sides parse as integers they are compared as numbers, so "004" matches "4".
        // Otherwise they are compared as text, ignoring case, so "A12" matches "a12" but "004"
        // does not match "4x".
        return int.TryParse(a, out var ai) && int.TryParse(b, out var bi) ? ai == bi
             : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does the work for Save, No tip and approved changes. It marks the row busy, adjusts the
    /// terminal only when the figure changes, records the tip in the till, then reloads. The done
    /// flag is set only after the till has recorded the tip, and any earlier return or exception
    /// leaves it false for the finally block.
    /// </summary>
    private async Task ApplyAsync(InteropTipSlip slip, double tip, bool noTip)
    {
        // The payment id keys the busy flag, the row message and the typed text throughout.
        int id = slip.PaymentId;
        _busyPayment = id;
        _rowMessages.Remove(id);
        _cts = new System.Threading.CancellationTokenSource();
        bool done = false;

        try
        {
            // Both figures are in whole cents, so this means the same cents. An unchanged figure
            // never reaches the terminal and is only confirmed in the till. No tip on a slip whose
            // stored tip is already 0, or saving the stored figure again, takes this route.
            bool unchanged = System.Math.Abs(slip.Tips - tip) < 0.005;
            double toRecord = tip;          // may be corrected to what the terminal holds
            string note = "";               // said to the person at this register when the recorded figure differs

            if (!unchanged)
            {
                // The reader's capability is checked only when money would move. Confirming an
                // unchanged figure still works on a reader that cannot adjust tips.
                if (!CardTerminal.SupportsTipAdjust)
                {
                    Say(id, "This card reader cannot add a tip after the sale.", "alert-danger");
                    return;
                }

                // Cleaned once and reused: sent to the terminal, then compared with what the
                // terminal reports back.
                var transNo = Clean(slip.TransNo);
                var lastFour = Clean(slip.LastFour);

                // May a tip be added to this sale at all?
                if (CardTerminal.BatchClosed(Clean(slip.TerminalId), Clean(slip.BatchNo)))
                {
                    // This refusal comes before any call that adjusts the card, so nothing has
                    // been charged.
                    TillLog.Write("tip", $"ticket {slip.TicketId} payment {id}: batch {Clean(slip.BatchNo)} is settled, tip {tip:F2} refused");
                    Say(id, "This sale was in batch " + Clean(slip.BatchNo) + ", which the terminal has settled. "
                            + "A tip can no longer be added to it.", "alert-danger");
                    return;
                }

                // Each progress message from the terminal replaces the row message. InvokeAsync
                // queues a re-render on the component's dispatcher, so the progress shows while
                // the adjustment is still being awaited.
                Say(id, "Contacting the card terminal…", "alert-info");
                var a = await CardTerminal.TipAdjustAsync(transNo, lastFour, tip,
                    m => { Say(id, m, "alert-info"); InvokeAsync(StateHasChanged); }, _cts.Token);

                // A refused adjustment returns before the till is touched, so the stored tip keeps
                // its old value.
                if (!a.Approved)
                {
                    // "No Transaction Found": the batch was settled or the sale was voided on the terminal.
                    // Either way, nothing was taken off this card and nothing should be written on the till.
                    Say(id, a.Message.Contains("No Transaction", StringComparison.OrdinalIgnoreCase)
                            ? "The terminal has no such sale in its open batch: the batch was settled, or the sale was voided on the terminal. The tip was not added."
                            : "The tip was not added: " + a.Message, "alert-danger");
                    return;
                }

                // The terminal must have adjusted the sale this row belongs to. A different trans number or
                // card means the tip landed on another sale, so nothing is recorded on this ticket.
                if (transNo.Length > 0 && Clean(a.TransNo).Length > 0 && !SameNumber(transNo, a.TransNo)
                    || lastFour.Length == 4 && Clean(a.LastFour).Length == 4 && lastFour != Clean(a.LastFour))
                {
                    // Each half of the check applies only when both sides have a value. Trans
                    // numbers are compared with SameNumber, so row "004" and terminal "4" agree.
                    // Card digits are compared exactly, and only when both sides are four
                    // characters long, so an empty card number from the terminal skips that half.
                    TillLog.Write("tip", $"MISMATCH ticket {slip.TicketId} payment {id} is batch {Clean(slip.BatchNo)} trans {transNo} card {lastFour}; "
                        + $"terminal adjusted batch {a.BatchNo} trans {a.TransNo} card {a.LastFour} tip {a.Tips:F2}");
                    Say(id, $"The terminal added the tip to a different sale (trans {Clean(a.TransNo)}, card ending {Clean(a.LastFour)}). "
                            + $"Nothing was recorded on ticket #{slip.TicketNumber}. Tell a manager: that sale's tip has to be put right on the terminal.",
                        "alert-danger");
                    return;
                }

                // When the terminal echoes the tip, its figure is what gets recorded, so the till matches what
                // is open in the batch. When it does not, the figure that was keyed stands.
                bool stated = a.Tips > 0.004 || tip < 0.005;   // a zero tip has nothing to echo
                // Keyed 10.00 with the terminal echoing 12.00 records 12.00 and adds the note.
                // Keyed 10.00 with the terminal echoing 0 counts as not stated, so 10.00 is
                // recorded and logged. Keyed 0 with an echo of 0 is stated and equal, so 0 is
                // recorded with no note.
                if (stated && System.Math.Abs(a.Tips - tip) > 0.005)
                {
                    // The echoed figure is rounded to cents before it is stored and shown.
                    toRecord = System.Math.Round(a.Tips, 2);
                    note = $" The terminal holds {toRecord:C}, not the {tip:C} keyed, so {toRecord:C} was recorded.";
                }
                else if (!stated)
                {
                    TillLog.Write("tip", $"ticket {slip.TicketId} payment {id}: terminal approved the tip adjust without echoing the tip; recorded {tip:F2} as keyed");
                }
            }

            // The unchanged case only confirms the existing figure. Otherwise the possibly
            // corrected figure is written.
            bool saved = unchanged ? Engine.ConfirmTip(id) : Engine.AdjustTip(id, toRecord);
            if (!saved)
            {
                // Read right after the failed call, so it describes that failure.
                string why = Engine.GetLastError();
                if (unchanged)
                {
                    Say(id, "Not saved: " + why, "alert-danger");
                    return;
                }
                // The card has been adjusted but the till has no record of it: say both halves so it can be put right.
                TillLog.Write("tip", $"ticket {slip.TicketId} payment {id}: terminal took tip {toRecord:F2} but the till refused to record it: {why}");
                Say(id, $"The terminal took the {toRecord:C} tip, but the till did not record it: {why} "
                        + "Ask a manager to save the same figure again on this row.", "alert-danger");
                return;
            }
            // The log keeps the old and new figures, and marks a No tip action.
            TillLog.Write("tip", $"ticket {slip.TicketId} payment {id}: tip {slip.Tips:F2} -> {toRecord:F2}"
                + (noTip ? " (no tip)" : ""));

            // Order matters here. The typed text is dropped so the box falls back to the stored
            // figure, Load brings in the saved slip, and only then is the success message set,
            // because Load does not touch row messages. The card total uses the amount from the
            // slip as it was before the reload.
            done = true;
            _inputs.Remove(id);
            Load();
            // "Saved: no tip." is shown for a No tip action and for any recorded figure under half
            // a cent. The message turns amber whenever the terminal's figure replaced the keyed
            // one.
            Say(id, (noTip || toRecord < 0.005 ? "Saved: no tip."
                : $"Saved: tip {toRecord:C}, card total {slip.Amount + toRecord:C}.") + note,
                note.Length > 0 ? "alert-warning" : "alert-success");
        }
        catch (System.Exception ex)
        {
            // Any exception from the terminal or the engine ends here. The message warns that the
            // terminal may already have taken the tip.
            TillLog.Write("tip", $"ticket {slip.TicketId} payment {id}: tip entry failed: {ex.GetType().Name} {ex.Message}");
            Say(id, "Something went wrong and the tip may not have been added. Look at the terminal before trying again: " + ex.Message,
                "alert-danger");
        }
        finally
        {
            // No approval may outlive the save it was gathered for.
            if (!done) Engine.ClearApproval();
            // Resetting the busy id unlocks every row. Nulling the token source makes a late
            // Cancel click do nothing.
            _busyPayment = 0; _cts?.Dispose(); _cts = null;
        }
    }

    // The slip goes to the receipt printer; the browser's own printing is a fallback for a machine that
    // has no printer defined.
    private async Task ReprintAsync(InteropTipSlip s)
    {
        // The engine returns the printer it used, the slip's lines, and a reason when it printed
        // nothing or had no printer.
        var (target, lines, reason) = Engine.PrintTipSlip(s.TicketId, s.PaymentId);
        if (lines.Count == 0) { Say(s.PaymentId, "Nothing to print: " + reason, "alert-warning"); return; }

        if (target != null) Say(s.PaymentId, "Slip printed to " + target + ".", "alert-success");
        else
        {
            // The reason is shown only when the engine gave one. The browser print runs either
            // way, using the lines reduced to plain text.
            if (!string.IsNullOrEmpty(reason)) Say(s.PaymentId, reason + " — used browser print.", "alert-warning");
            await JSRuntime.InvokeVoidAsync("printReceiptText", string.Join("\n", EscPos.PlainLines(lines)));
        }
    }

    /// <summary>
    /// The business date is stored as YYYYMMDD digits, split into year (d / 10000), month (d / 100
    /// % 100) and day (d % 100). A value of 0 or below shows nothing.
    /// </summary>
    private static string FormatDate(int d)
    {
        if (d <= 0) return "";
        return new DateTime(d / 10000, d / 100 % 100, d % 100).ToString("dddd, d MMMM yyyy");
    }

    /// <summary>
    /// The sequence numbers are fixed literals for each call site, and the loops reuse them for
    /// every row, which lets the diff line elements up between renders. The layout is a header with
    /// filters and totals, a body with notices and one row per slip, a totals card, and then the
    /// approval dialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");

        // Header: date, whose slips, waiting filter, ticket filter, totals.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header border-0 pt-6");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-title d-flex align-items-center gap-3 flex-wrap");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "fw-bold");
        builder.AddContent(8, FormatDate(_date));
        builder.CloseElement();
        // Only a user who may see everyone's slips gets the mine/everyone toggle.
        if (_canSeeAll)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "btn-group");
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-sm " + (_mineOnly ? "btn-primary" : "btn-light"));
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMine(true)));
            builder.AddContent(14, "My slips");
            builder.CloseElement();
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn btn-sm " + (_mineOnly ? "btn-light" : "btn-primary"));
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMine(false)));
            builder.AddContent(19, "Everyone's");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form-check form-switch mb-0");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "form-check-input");
        builder.AddAttribute(24, "type", "checkbox");
        builder.AddAttribute(25, "id", "tipsWaiting");
        builder.AddAttribute(26, "checked", _pendingOnly);
        // The switch's new state reloads the list through SetPending.
        builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPending((bool)(e.Value ?? false))));
        builder.CloseElement();
        builder.AddMarkupContent(29, "<label class=\"form-check-label\" for=\"tipsWaiting\">Waiting only</label>");
        builder.CloseElement();
        // The badge and its "show all" link appear only while a ticket filter is set. Preventing
        // the default stops the empty href from navigating away.
        if (_ticketFilter > 0)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "badge badge-light-primary");
            builder.AddContent(32, "Ticket filter on ");
            builder.OpenElement(33, "a");
            builder.AddAttribute(34, "href", "");
            builder.AddAttribute(35, "class", "ms-1");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearTicketFilter));
            builder.AddEventPreventDefaultAttribute(37, "onclick", true);
            builder.AddContent(38, "show all");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "card-toolbar");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "badge " + (WaitingCount > 0 ? "badge-light-warning" : "badge-light-success") + " fs-7 me-3");
        builder.AddContent(44, WaitingCount > 0 ? $"{WaitingCount} waiting" : "Nothing waiting");
        builder.CloseElement();
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "fw-bold fs-6");
        builder.AddContent(48, "Tips on screen: ");
        // Adds the stored tips of the listed slips only. Figures typed but not yet saved are not
        // included.
        builder.AddContent(49, _slips.Sum(s => s.Tips).ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Body: notices, then one row per card slip.
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "card-body pt-0");
        // A closed day takes precedence, so the reader notice is not shown on a closed day.
        if (_dayClosed)
        {
            builder.AddMarkupContent(53, "<div class=\"alert alert-secondary py-2\">This day is closed, so its tips can no longer change.</div>");
        }
        else if (!CardTerminal.SupportsTipAdjust)
        {
            builder.AddMarkupContent(54, "<div class=\"alert alert-warning py-2\">\r\n                This register's card reader takes the tip at the sale and cannot add one afterwards.\r\n                Slips can be marked \"no tip\" here; a tip itself has to be taken on the reader.\r\n            </div>");
        }
        if (!string.IsNullOrEmpty(_pageMessage))
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "alert " + _pageMessageClass + " py-2");
            builder.AddContent(57, _pageMessage);
            builder.CloseElement();
        }
        // The empty-list text depends on whether the waiting-only switch is on.
        if (_slips.Count == 0)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "text-center text-muted py-10");
            builder.AddMarkupContent(60, "<i class=\"fa-solid fa-receipt fa-2x mb-3 d-block\"></i>\r\n                ");
            builder.AddContent(61, _pendingOnly ? "No card slips are waiting for a tip." : "No card payments yet today.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(62, "table");
            builder.AddAttribute(63, "class", "table align-middle table-row-dashed fs-6 gy-3");
            builder.AddMarkupContent(64, "<thead><tr class=\"text-start text-muted fw-bold fs-7 text-uppercase gs-0\"><th>Ticket</th>\r\n                        <th>Table</th>\r\n                        <th>Server</th>\r\n                        <th>Card</th>\r\n                        <th class=\"text-end\">Charged</th>\r\n                        <th style=\"width: 11rem\">Tip</th>\r\n                        <th class=\"text-end\">Total</th>\r\n                        <th></th></tr></thead>\r\n                ");
            builder.OpenElement(65, "tbody");
            builder.AddAttribute(66, "class", "text-gray-700 fw-semibold");
            foreach (var s in _slips)
            {
                // Busy marks the one row being saved. Locked also covers every other row while a
                // save runs, as well as slips the engine reports as not adjustable.
                bool busy = _busyPayment == s.PaymentId;
                bool locked = s.Adjustable == 0 || _busyPayment != 0;
                double? typed = TypedTip(s);

                builder.OpenElement(67, "tr");

                builder.OpenElement(68, "td");
                builder.OpenElement(69, "a");
                builder.AddAttribute(70, "href", "");
                // The ticket number links to the ticket. Preventing the default keeps the empty
                // href from reloading the page.
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTicket(s)));
                builder.AddEventPreventDefaultAttribute(72, "onclick", true);
                builder.AddAttribute(73, "class", "fw-bold");
                builder.AddContent(74, "#");
                builder.AddContent(75, s.TicketNumber);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(77, "td");
                builder.AddContent(78, string.IsNullOrWhiteSpace(s.TableNumber) ? "-" : s.TableNumber);
                builder.CloseElement();

                builder.OpenElement(80, "td");
                builder.AddContent(81, s.ServerName);
                builder.CloseElement();

                builder.OpenElement(83, "td");
                builder.AddContent(84, s.CardBrand);
                builder.AddContent(85, " ");
                // Only the card's last digits are shown, behind a mask. The trans and batch line
                // appears only when a trans number is present.
                builder.AddContent(86, Clean(s.LastFour).Length > 0 ? "••••" + Clean(s.LastFour) : "");
                if (Clean(s.TransNo).Length > 0)
                {
                    builder.OpenElement(87, "span");
                    builder.AddAttribute(88, "class", "text-muted fs-8 d-block");
                    builder.AddContent(89, "Trans ");
                    builder.AddContent(90, Clean(s.TransNo));
                    builder.AddContent(91, Clean(s.BatchNo).Length > 0 ? ", batch " + Clean(s.BatchNo) : "");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(93, "td");
                builder.AddAttribute(94, "class", "text-end");
                builder.AddContent(95, s.Amount.ToString("C"));
                builder.CloseElement();

                builder.OpenElement(97, "td");
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "input-group input-group-sm");
                builder.AddMarkupContent(100, "<span class=\"input-group-text\">$</span>\r\n                                    ");
                builder.OpenElement(101, "input");
                builder.AddAttribute(102, "type", "number");
                builder.AddAttribute(103, "class", "form-control");
                builder.AddAttribute(104, "step", "0.01");
                builder.AddAttribute(105, "min", "0");
                builder.AddAttribute(106, "inputmode", "decimal");
                // Shows the typed text or the stored figure (see InputText). The box cannot be
                // edited while the row is locked.
                builder.AddAttribute(107, "value", InputText(s));
                builder.AddAttribute(108, "disabled", locked);
                // Every keystroke is stored, which also clears the row message and any pending
                // large-tip confirmation.
                builder.AddAttribute(109, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetInput(s.PaymentId, e.Value?.ToString())));
                builder.AddAttribute(110, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnTipKey(e, s)));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(112, "td");
                builder.AddAttribute(113, "class", "text-end");
                // Uses the typed figure when it parses and the stored tip otherwise, so the total
                // previews the change before it is saved.
                builder.AddContent(114, (s.Amount + (typed ?? s.Tips)).ToString("C"));
                builder.CloseElement();

                builder.OpenElement(116, "td");
                builder.AddAttribute(117, "class", "text-end text-nowrap");
                // The action cell has three states: Cancel while this row saves, Yes/No while a
                // large tip awaits confirmation, and the normal buttons otherwise.
                if (busy)
                {
                    builder.OpenElement(118, "button");
                    builder.AddAttribute(119, "class", "btn btn-sm btn-light-danger");
                    // Signals the token passed to the terminal call. What happens next depends on
                    // how the terminal call responds to it.
                    builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cts?.Cancel()));
                    builder.AddContent(121, "Cancel");
                    builder.CloseElement();
                }
                else if (_confirmLarge == s.PaymentId)
                {
                    builder.OpenElement(122, "button");
                    builder.AddAttribute(123, "class", "btn btn-sm btn-warning");
                    // Confirming repeats the save with the large-tip check skipped. The button
                    // shows the figure that will be used.
                    builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(s, true)));
                    builder.AddContent(125, "Yes, ");
                    builder.AddContent(126, typed.GetValueOrDefault().ToString("C"));
                    builder.CloseElement();
                    builder.OpenElement(128, "button");
                    builder.AddAttribute(129, "class", "btn btn-sm btn-light");
                    // No only withdraws the confirmation. The warning stays until the row is typed
                    // in again.
                    builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _confirmLarge = 0; }));
                    builder.AddContent(131, "No");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(132, "button");
                    builder.AddAttribute(133, "class", "btn btn-sm btn-primary");
                    // Save needs an unlocked row and a figure that parses.
                    builder.AddAttribute(134, "disabled", locked || !typed.HasValue);
                    builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveAsync(s, false)));
                    builder.AddContent(136, "Save");
                    builder.CloseElement();
                    // No tip is offered only for slips not yet entered.
                    if (!s.IsEntered)
                    {
                        builder.OpenElement(137, "button");
                        builder.AddAttribute(138, "class", "btn btn-sm btn-light ms-1");
                        builder.AddAttribute(139, "disabled", locked);
                        builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NoTipAsync(s)));
                        builder.AddContent(141, "No tip");
                        builder.CloseElement();
                    }
                    builder.OpenElement(142, "button");
                    builder.AddAttribute(143, "class", "btn btn-sm btn-light ms-1");
                    builder.AddAttribute(144, "title", "Print the slip again");
                    // Reprinting is blocked only while a save runs, not by the slip's Adjustable
                    // flag.
                    builder.AddAttribute(145, "disabled", _busyPayment != 0);
                    builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReprintAsync(s)));
                    builder.AddMarkupContent(147, "<i class=\"fa-solid fa-print\"></i>");
                    builder.CloseElement();
                }
                builder.OpenElement(148, "div");
                if (s.IsEntered)
                    builder.AddMarkupContent(149, "<span class=\"badge badge-light-success\">Entered</span>");
                else
                    builder.AddMarkupContent(150, "<span class=\"badge badge-light-warning\">Waiting</span>");
                // The Manager badge marks a slip that is someone else's but still adjustable, so
                // saving it will ask for a manager's PIN.
                if (s.Owned == 0 && s.Adjustable != 0)
                    builder.AddMarkupContent(151, "<span class=\"badge badge-light ms-1\" title=\"Not your slip: a manager's PIN is asked for\">Manager</span>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // The message, if any, gets its own row under the slip, spanning all eight
                // columns.
                if (_rowMessages.TryGetValue(s.PaymentId, out var message))
                {
                    builder.OpenElement(152, "tr");
                    builder.OpenElement(153, "td");
                    builder.AddAttribute(154, "colspan", "8");
                    builder.AddAttribute(155, "class", "pt-0 border-0");
                    builder.OpenElement(156, "div");
                    builder.AddAttribute(157, "class", "alert " + message.Class + " py-2 mb-0 fs-7");
                    builder.AddContent(158, message.Text);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Totals by server, and by tender for those who may see everyone's.
        if (_byEmployee.Count > 0)
        {
            // The totals card is drawn only when there is at least one server line. The by-tender
            // table sits inside it, so it appears only alongside that table.
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "card mt-5");
            builder.AddMarkupContent(161, "<div class=\"card-header border-0 pt-5\"><h3 class=\"card-title fw-bold fs-5\">Tips by server</h3></div>\r\n        ");
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "card-body pt-0");
            builder.OpenElement(164, "table");
            builder.AddAttribute(165, "class", "table align-middle table-row-dashed fs-6 gy-2");
            builder.AddMarkupContent(166, "<thead><tr class=\"text-muted fw-bold fs-7 text-uppercase\"><th>Server</th><th class=\"text-end\">Payments</th><th class=\"text-end\">Card tips</th>\r\n                        <th class=\"text-end\">Other tips</th><th class=\"text-end\">Total tips</th><th class=\"text-end\">Slips waiting</th></tr></thead>\r\n                ");
            builder.OpenElement(167, "tbody");
            foreach (var e in _byEmployee)
            {
                builder.OpenElement(168, "tr");
                builder.OpenElement(169, "td");
                builder.AddContent(170, e.EmployeeName);
                builder.CloseElement();
                builder.OpenElement(172, "td");
                builder.AddAttribute(173, "class", "text-end");
                builder.AddContent(174, e.PaymentCount);
                builder.CloseElement();
                builder.OpenElement(176, "td");
                builder.AddAttribute(177, "class", "text-end");
                builder.AddContent(178, e.CardTips.ToString("C"));
                builder.CloseElement();
                builder.OpenElement(180, "td");
                builder.AddAttribute(181, "class", "text-end");
                builder.AddContent(182, e.OtherTips.ToString("C"));
                builder.CloseElement();
                builder.OpenElement(184, "td");
                builder.AddAttribute(185, "class", "text-end fw-bold");
                builder.AddContent(186, e.TotalTips.ToString("C"));
                builder.CloseElement();
                builder.OpenElement(188, "td");
                builder.AddAttribute(189, "class", "text-end");
                // A dash stands in for zero slips waiting.
                builder.AddContent(190, e.PendingSlips > 0 ? e.PendingSlips.ToString() : "-");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            if (_byTender.Count > 0)
            {
                builder.AddMarkupContent(191, "<h3 class=\"fw-bold fs-5 mt-5 mb-3\">Tips by tender</h3>\r\n                ");
                builder.OpenElement(192, "table");
                builder.AddAttribute(193, "class", "table align-middle table-row-dashed fs-6 gy-2");
                builder.AddMarkupContent(194, "<thead><tr class=\"text-muted fw-bold fs-7 text-uppercase\"><th>Tender</th><th class=\"text-end\">Payments with a tip</th><th class=\"text-end\">Tips</th></tr></thead>\r\n                    ");
                builder.OpenElement(195, "tbody");
                foreach (var t in _byTender)
                {
                    builder.OpenElement(196, "tr");
                    builder.OpenElement(197, "td");
                    builder.AddContent(198, t.Description);
                    builder.CloseElement();
                    builder.OpenElement(199, "td");
                    builder.AddAttribute(200, "class", "text-end");
                    builder.AddContent(201, t.PaymentCount);
                    builder.CloseElement();
                    builder.OpenElement(202, "td");
                    builder.AddAttribute(203, "class", "text-end fw-bold");
                    builder.AddContent(204, t.Tips.ToString("C"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog is always in the tree, and Show opens it whenever an approval is pending. It
        // asks for level 6 and is given the proposed tip, which is 0 for a No tip request.
        // Approval runs ManagerApprovedAsync and cancelling clears the pending change.
        builder.OpenComponent<ManagerApproval>(205);
        builder.AddComponentParameter(206, "Show", _approvalFor != null);
        builder.AddComponentParameter(207, "Permission", "level:6");
        builder.AddComponentParameter(208, "Action", ApprovalAction);
        builder.AddComponentParameter(209, "TicketId", _approvalFor?.Slip.TicketId ?? 0);
        builder.AddComponentParameter(210, "Amount", _approvalFor?.Tip ?? 0d);
        builder.AddComponentParameter(211, "OnApproved", EventCallback.Factory.Create<int>(this, ManagerApprovedAsync));
        builder.AddComponentParameter(212, "OnCancel", EventCallback.Factory.Create(this, CancelApproval));
        builder.CloseComponent();
    }
}
