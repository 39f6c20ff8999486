using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Pages;

public partial class PosMenu
{
    private void AssignPayer(InteropItemInfo item, ChangeEventArgs e)
    {
        // Payers are numbered from 1. A blank, non-numeric, zero or negative choice is ignored.
        if (_ticket is null || !int.TryParse(e.Value?.ToString(), out var payer) || payer < 1) return;
        Engine.SplitItemToPayer(_ticket.Value.TicketId, item.Sequence, payer);
        _splitItems = Engine.GetTicketItems(_ticket!.Value.TicketId);
        RefreshPayerTotals();
    }

    private void SplitBySeat()
    {
        if (_ticket is null) return;
        Engine.SplitBySeat(_ticket!.Value.TicketId);
        _splitItems = Engine.GetTicketItems(_ticket!.Value.TicketId);
        RefreshPayerTotals();
    }

    private void RefreshPayerTotals()
    {
        _splitPayerTotals.Clear();
        if (_ticket is null) return;
        // Voided lines are left out, so a payer whose lines are all voided gets no total. Payers
        // are listed in ascending order.
        foreach (var payer in _splitItems.Where(i => i.Voided == 0).Select(i => i.Payer).Distinct().OrderBy(p => p))
        {
            var totals = Engine.GetPayerTotal(_ticket!.Value.TicketId, payer);
            // Item3 of the engine's tuple is the figure kept for each payer. A payer the engine
            // returns no total for is left out.
            if (totals is not null) _splitPayerTotals[payer] = totals.Value.Item3;
        }
    }

    private void CloseSplit() { _showSplit = false; RefreshTicketState(); }

    // ----------------------------------------------------------------
    //  Combine Tickets (Ticket.Combine)
    // ----------------------------------------------------------------

    private void OpenCombine()
    {
        if (_ticket is null) return;
        // At most 200 open tickets are listed.
        var buf = new InteropTicketInfo[200];
        PosInteropNative.pos_get_open_tickets(buf, buf.Length, out var n);
        // The current ticket is excluded so it cannot be merged into itself.
        _openTickets = buf.Take(n).Where(t => t.TicketId != _ticket!.Value.TicketId).ToList();
        _combineMessage = null;
        _showCombine = true;
    }

    private void CombineWith(InteropTicketInfo source)
    {
        if (_ticket is null) return;
        // The selected ticket is the source and the current ticket is the target, so the merge
        // lands on the ticket being worked.
        if (Engine.CombineTickets(source.TicketId, _ticket!.Value.TicketId))
        {
            _combineMessage = $"Ticket #{source.TicketNumber} merged.";
            _openTickets.RemoveAll(t => t.TicketId == source.TicketId);
            RefreshTicketState();
        }
    }

    // ----------------------------------------------------------------
    //  Cook/Delivery quote times
    // ----------------------------------------------------------------

    private void OpenDiscountsFromTender()
    {
        // The flag makes CloseDiscounts reopen the tender, so the cashier returns to payment after
        // a discount.
        _reopenTenderAfterDiscounts = true;
        _showTender = false;
        OpenDiscounts();
    }

    private void LoadQuoteTimes()
    {
        if (!_engineAvailable) return;
        _cookTime = Engine.GetCookTime();
        _deliveryTime = Engine.GetDeliveryTime();
    }

    /// <summary>
    /// Any kind other than 2 is treated as cook time.
    /// </summary>
    private string QuoteDesc() => _quoteKind == 2 ? "Delivery Time" : "Cook Time";

    private int QuoteCurrent() => _quoteKind == 2 ? _deliveryTime : _cookTime;

    private void OpenQuoteTimes(int kind)
    {
        // Loading comes first so QuoteCurrent shows stored values for whichever kind is opened.
        LoadQuoteTimes();
        _quoteKind = kind;
        _quoteEntry = "";
        _quoteConfirm = null;
        _quoteMessage = null;
        _showQuoteTimes = true;
    }

    private void CloseQuoteTimes() => _showQuoteTimes = false;

    private void QuoteDigit(int d)
    {
        // A quote time is whole minutes and never negative: no sign key, and a
        // leading zero means nothing.
        if (_quoteEntry.Length >= 4) return;
        if (_quoteEntry.Length == 0 && d == 0) return;
        _quoteEntry += d.ToString();
        _quoteConfirm = null;
        _quoteMessage = null;
    }

    private void QuoteClear()
    {
        _quoteEntry = "";
        _quoteConfirm = null;
        _quoteMessage = null;
    }

    private void CancelQuoteConfirm() => _quoteConfirm = null;

    private void SubmitQuoteTime()
    {
        _quoteConfirm = null;
        // An empty entry fails the parse and gets the same message as zero.
        if (!int.TryParse(_quoteEntry, out var minutes) || minutes == 0)
        {
            _quoteMessage = "You must enter a quote time.";
            return;
        }
        if (minutes > QuoteMaxMinutes)
        {
            _quoteMessage = $"A {QuoteDesc()} of {minutes} is too high. Please re-enter.";
            return;
        }
        _quoteMessage = null;
        // A valid entry is not saved yet. It waits in _quoteConfirm for ConfirmQuoteTime.
        _quoteConfirm = minutes;
    }

    private void ConfirmQuoteTime()
    {
        // Nothing is saved unless SubmitQuoteTime has accepted an entry since the last edit. Every
        // digit or clear resets the confirmation.
        if (_quoteConfirm is not { } minutes) return;
        var saved = _quoteKind == 2 ? Engine.SetDeliveryTime(minutes) : Engine.SetCookTime(minutes);
        _quoteConfirm = null;
        if (!saved) { _quoteMessage = "Could not save the quote time."; return; }
        // The times are reloaded from the engine so the dialog shows the stored values.
        LoadQuoteTimes();
        _quoteEntry = "";
        _showQuoteTimes = false;
        SetStatus($"{QuoteDesc()} set to {minutes} minutes.", "alert-success");
    }

    // ---- Scheduled delivery -------------------------------------------

    /// <summary>The attention line for future orders that are due now or overdue.</summary>
    private static string FutureAttentionText((int due, int overdue) a)
    {
        string Orders(int n) => n == 1 ? "1 future order" : $"{n} future orders";
        if (a.overdue > 0 && a.due > 0)
            return $"{Orders(a.overdue)} overdue and {a.due} more due now: send to the kitchen, move or cancel.";
        if (a.overdue > 0)
            return Orders(a.overdue) + " " + (a.overdue == 1 ? "is" : "are")
                 + " overdue: send to the kitchen, move or cancel.";
        return Orders(a.due) + " " + (a.due == 1 ? "is" : "are") + " due now: send to the kitchen.";
    }

    private DateTime FutureWhen() => _futureDate.Date + _futureTime.ToTimeSpan();

    /// <summary>
    /// An order must be scheduled strictly after the current local time. SetAsFuture does nothing
    /// otherwise.
    /// </summary>
    private bool _futureIsValid => FutureWhen() > DateTime.Now;

    /// <summary>
    /// Packs the picked date as yyyymmdd, taken from the date alone and independent of the time.
    /// </summary>
    private int FuturePickedDate() => _futureDate.Year * 10000 + _futureDate.Month * 100 + _futureDate.Day;

    private int FutureBusinessDate() => FutureOrders.FiledDate(FutureWhen());

    private string FutureOrderMessage() => Services.FutureOrderService.Note(FutureWhen());

    private void OpenFutureOrder()
    {
        if (_ticket is null) return;
        // By default the order is scheduled for tomorrow at 18:00.
        _futureDate = DateTime.Today.AddDays(1);
        _futureTime = new TimeOnly(18, 0);
        _futureExtraTime = 0;
        _futureMessage = null;
        _showFutureOrder = true;
    }

    private void CloseFutureOrder() => _showFutureOrder = false;

    private void SetAsFuture()
    {
        if (_ticket is null || !_futureIsValid) return;
        var ticketId = _ticket.Value.TicketId;

        // The note carries the order's time.
        var note = FutureOrderMessage();
        if (!Engine.AddComment(ticketId, 0, note))
        {
            _futureMessage = "Could not note the order: " + Engine.GetLastError();
            return;
        }

        // Worked example: 18:30 becomes 183000. The seconds are always 00.
        var hhmmss = _futureTime.Hour * 10000 + _futureTime.Minute * 100;
        // The steps run in order: note, then future flag, then save. A failure at a later step
        // returns with the earlier steps already sent to the engine.
        if (!Engine.MakeFutureOrder(ticketId, FutureOrders.FiledDate(FutureWhen()), hhmmss,
                Math.Clamp(_futureExtraTime, 0, 120)))
        {
            _futureMessage = "Not saved: " + Engine.GetLastError();
            return;
        }

        if (!Engine.SaveTicket(ticketId))
        {
            _futureMessage = "Not saved: " + Engine.GetLastError();
            return;
        }

        _showFutureOrder = false;
        RefreshTicketState();
        SetStatus(note, "alert-success");
    }

    private void OpenDiscounts()
    {
        if (!_canDiscount && _approverId == 0 && _ticket is not null)
        {
            AskApproval("can_discount", $"Discount ticket #{_ticket.Value.TicketNumber} ({_ticket.Value.Total:C})",
                _ticket.Value.TicketId, _ticket.Value.Total, OpenDiscounts);
            return;
        }
        // The approval is used up here, so the next opening asks again unless the employee has
        // _canDiscount.
        _approverId = 0;
        if (_ticket is null) return;
        _availableDiscounts = Engine.GetDeductions().Where(d => d.IsUserSelectable).ToList();
        _appliedDiscounts = Engine.GetAppliedDiscounts(_ticket.Value.TicketId);
        _couponCode = 0;
        _discountMessage = null;
        _showDiscounts = true;
    }

    private double ResolveDiscountAmount()
    {
        if (_ticket is null) return 0;
        // Worked example: a 45.50 subtotal at 10% is 4.55. A percentage is taken from the
        // subtotal, and both forms round half away from zero to the cent.
        return _discountIsPercent
            ? Math.Round(_ticket.Value.SubTotal * (_discountAmount / 100.0), 2, MidpointRounding.AwayFromZero)
            : Math.Round(_discountAmount, 2, MidpointRounding.AwayFromZero);
    }

    private void ApplyDiscount(InteropDeductionInfo d)
    {
        if (_ticket is null) return;
        var amount = ResolveDiscountAmount();
        // Zero or negative amounts are refused before reaching the engine.
        if (amount <= 0) { _discountMessage = "Enter a discount amount first."; return; }
        var result = Engine.AddDiscount(_ticket.Value.TicketId, d.Id, amount);
        if (result is null) { _discountMessage = Engine.GetLastError(); return; }
        _discountMessage = null;
        _discountAmount = 0;
        _appliedDiscounts = Engine.GetAppliedDiscounts(_ticket.Value.TicketId);
        _ticket = Engine.GetTicket(_ticket.Value.TicketId);
    }

    private void RemoveAppliedDiscount(InteropAppliedDiscountInfo ad)
    {
        if (_ticket is null) return;
        Engine.RemoveDiscount(_ticket.Value.TicketId, ad.Sequence);
        _appliedDiscounts = Engine.GetAppliedDiscounts(_ticket.Value.TicketId);
        _ticket = Engine.GetTicket(_ticket.Value.TicketId);
    }
    private void ApplyCoupon()
    {
        if (_ticket is null || _couponCode <= 0) return;

        var ids = Engine.GetCouponDiscounts(_couponCode);
        if (ids.Count == 0) { _discountMessage = $"Coupon {_couponCode} not found."; return; }

        var amount = ResolveDiscountAmount();
        if (amount <= 0)
        {
            _discountMessage = $"Coupon {_couponCode} matches {ids.Count} discount(s). Enter the coupon's value to apply it.";
            return;
        }

        // A coupon that names several discounts splits its value among them. Shares are
        // in whole cents and the first absorbs what division left over, so the sum is the
        // coupon's value to the cent.
        var totalCents = (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);
        var shares = ids.Count;
        var baseCents = totalCents / shares;
        var remainder = totalCents - baseCents * shares;

        var created = 0;
        for (int i = 0; i < ids.Count; i++)
        {
            var share = (baseCents + (i == 0 ? remainder : 0)) / 100.0;
            // A zero share happens when the coupon has fewer cents than it names discounts, such
            // as 0.02 over three. Those discounts are skipped, so created stays below ids.Count
            // and the coupon is not reported as applied.
            if (share <= 0) continue;
            if (Engine.AddDiscount(_ticket.Value.TicketId, ids[i], share) is null)
            {
                _discountMessage = Engine.GetLastError();
                // Stopping at the first refusal keeps the shares already added on the ticket. The
                // lists are still reloaded below so the screen shows them.
                break;
            }
            created++;
        }
        _appliedDiscounts = Engine.GetAppliedDiscounts(_ticket.Value.TicketId);
        _ticket = Engine.GetTicket(_ticket.Value.TicketId);
        // The code and amount are cleared only when every share went in. After a partial apply
        // they stay on screen beside the error.
        if (created == ids.Count)
        {
            _discountMessage = $"Coupon {_couponCode} applied ({created} discount(s), {amount:C}).";
            _discountAmount = 0;
            _couponCode = 0;
        }
    }

    private void CloseDiscounts()
    {
        _showDiscounts = false;
        RefreshTicketState();

        if (_reopenTenderAfterDiscounts)
        {
            _reopenTenderAfterDiscounts = false;
            OpenTender();
        }
    }

// ----------------------------------------------------------------
    //  Tender (Ticket.Tender)
    // ----------------------------------------------------------------

    private void OpenTender()
    {
        // A paid or voided ticket cannot be tendered.
        if (_ticket is null || _ticket.Value.IsPaid || _ticket.Value.IsVoided) return;
        _payTypes = Engine.GetPayTypes();
        if (Session.IsSelfCheckout && Engine.GetConfig("selfcheckout_allow_cash") != "1") _payTypes.RemoveAll(IsCash);
        // With no pay types this yields the default pay type value.
        _selectedPayType = _payTypes.FirstOrDefault().PayType;
        _tenderPayments = Engine.GetTicketPayments(_ticket.Value.TicketId);
        _tenderAmount = 0;
        _tipAmount = 0;

        LoadTipSettings();
        _changeDue = 0;
        _tenderMessage = null;
        _tenderComplete = false;
        RecalcAmountDue();

        // A dish on a held course has not gone to the kitchen — surface it here so
        // the cashier does not total the check while food is still unmade.
        var heldCourseDishes = _ticketItems.Count(i => i.ItemParent <= 0 && IsHeld(i));
        if (heldCourseDishes > 0)
        {
            _tenderMessage = $"{heldCourseDishes} dish{(heldCourseDishes == 1 ? " is" : "es are")} still held and "
                           + $"{(heldCourseDishes == 1 ? "has" : "have")} not gone to the kitchen. "
                           + $"Fire the course first if the table still wants {(heldCourseDishes == 1 ? "it" : "them")}.";
            _tenderMessageClass = "alert-warning";
        }

        _showTender = true;
    }

private void RecalcAmountDue()
    {
        // A payment counts at its amount less its tip and adjustment, so neither a tip nor a card
        // surcharge recorded as an adjustment reduces what is still owed.
        var paid = _tenderPayments.Sum(p => p.Amount - p.Tips - p.Adjustment);
        _amountDue = _ticket!.Value.Total - paid;
        // Overpaying, for example with cash that gives change, leaves nothing due rather than a
        // negative figure.
        if (_amountDue < 0) _amountDue = 0;

        // A card tender posts at its own price: show THAT as the due amount, so the
        // button, the pad and the "applied" row all agree, and a cash tender is not
        // short by the card surcharge.
        _tenderQuote = Engine.PriceForTender(_ticket.Value.TicketId, _selectedPayType);
        if (_tenderQuote is { } q)
            _amountDue = q.Base;
    }
    private void SelectPayType(int payType)
    {
        _selectedPayType = payType;
        _tipAmount = 0;
        // The tender counts as untouched when it still equals the full amount within half a cent.
        // Such a tender follows the new pay type's amount instead of keeping a stale figure.
        var wasUntouched = Math.Abs(_tenderAmount - _amountToTender) < 0.005 && _tenderAmount > 0;
        RecalcAmountDue();
        var pt = _payTypes.FirstOrDefault(p => p.PayType == payType);

        // Whatever you are not paying with cash is exactly the amount: the card
        // terminal should not be asked to "Enter amount" when the bill is known.
        if (wasUntouched || (pt.PayType == payType && !IsCash(pt)))
            _tenderAmount = _amountToTender;
    }

    private void SetTenderAmount(double amount) => _tenderAmount = amount;

    private bool SelectedPayTypeUsesReader =>
        _payTypes.Any(p => p.PayType == _selectedPayType && p.IsCreditCard)
            && CardTerminal.IsConfigured;

    /// <summary>Sends the tender to the card reader when the pay type uses one,
    /// otherwise records it at the till.</summary>
    private async Task ApplyPaymentAsync()
    {
        // _cardInFlight blocks a second tap from starting another charge while the reader is busy.
        if (_ticket is null || _tenderAmount <= 0 || _cardInFlight) return;
        if (SelectedPayTypeUsesReader)
        {
            await ChargeCardAsync();
            return;
        }
        await ApplyPayment();
    }

    private async Task ChargeCardAsync()
    {
        var payType = _payTypes.FirstOrDefault(p => p.PayType == _selectedPayType);
        _cardInFlight = true;
        _cardCts = new CancellationTokenSource();
        _tenderMessage = "Contacting the card reader…";
        _tenderMessageClass = "alert-info";
        try
        {
            // A debit tender is flagged for the terminal.
            var isDebit = (payType.Description ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase)
                       || (payType.PayKey ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase);

            var toCharge = AmountForTerminal();
            var result = await CardTerminal.ChargeAsync(toCharge, _ticket!.Value.TicketId,
                AskTipOnTerminal,
                s => { _tenderMessage = s; InvokeAsync(StateHasChanged); },
                _cardCts.Token, isDebit, TipToRecord());
            if (!result.Approved)
            {
                _tenderMessage = "Card not approved: " + result.Message;
                _tenderMessageClass = "alert-danger";
                return;
            }
            await RecordPaymentAsync(result.Amount, result.Tips, false, result);
            if (_tenderMessageClass == "alert-success" || _tenderMessage == null)
            {
                var last = string.IsNullOrEmpty(result.LastFour) ? result.CardBrand : $"{result.CardBrand} ••••{result.LastFour}";
                // When there is no brand or last four, TrimEnd removes the dangling separator,
                // leaving just the message.
                _tenderMessage = (_tenderMessage ?? "Approved") + $" — {last}".TrimEnd(' ', '—');
                _tenderMessageClass = "alert-success";
            }
        }
        finally
        {
            // Cleared in finally so a declined, cancelled or failed charge never leaves the till
            // locked against another payment.
            _cardInFlight = false;
            _cardCts?.Dispose();
            _cardCts = null;
        }
    }

    private void CancelCardPayment() => _cardCts?.Cancel();

    private double AmountForTerminal()
    {
        // The price the till will record is the price the device must charge, so
        // the tendered amount is scaled across to the base.
        if (CardTerminal.PricesOnTerminal && _tenderQuote is { Applies: true, Total: > 0 } q)
            return Math.Abs(_tenderAmount - q.Total) < 0.005
                ? q.Base
                : Math.Round(_tenderAmount * q.Base / q.Total, 2, MidpointRounding.AwayFromZero);
        return _tenderAmount;
    }

    private Task ApplyPayment()
    {
        // The till adds up the bill and the agreed tip, and records it in one total.
        var tip = TipToRecord();
        // The tip is added to the tendered amount here. Card charges pass the tip separately
        // instead.
        return RecordPaymentAsync(_tenderAmount + tip, tip, allowDrawerKick: true);
    }

    /// <summary>Reads the tip mode, the tip basis and the tip presets from the engine.</summary>
    private void LoadTipSettings()
    {
        _tipMode = Engine.TipMode;
        // Tips are based on the subtotal unless tip_basis is exactly "total", ignoring surrounding
        // spaces.
        _tipOnTotal = (Engine.GetConfig("tip_basis") ?? "").Trim() == "total";
        _tipPresets = Services.Payments.TipPresets.Parse(Engine.GetConfig("receipt_tip_percents"));
    }

    private bool TipRowVisible =>
        _tipMode != "off" && SelectedPayTypeHasTips
        && (_tipMode == "till" || !SelectedPayTypeUsesReader);

    private bool SelectedPayTypeHasTips =>
        _payTypes.Any(p => p.PayType == _selectedPayType && p.HasTips);

    private static bool IsCash(InteropPayTypeInfo pt) =>
        string.Equals(pt.PayKey?.Trim(), "CASH", StringComparison.OrdinalIgnoreCase)
        || (pt.Description ?? "").Contains("cash", StringComparison.OrdinalIgnoreCase);

    /// <summary>The figure a percentage tip is taken from.</summary>
    private double TipBase() => Services.Payments.TipPresets.Base(
        _ticket!.Value.SubTotal + (_tipOnTotal ? _ticket!.Value.Tax : 0),
        _ticket!.Value.TotalDiscounts, _tenderAmount, _amountToTender);

    private bool IsTipSelected(double tip) => tip > 0 && Math.Abs(_tipAmount - tip) < 0.005;

    private void SetTip(double tip) => _tipAmount = tip;

    /// <summary>
    /// Nothing is recorded when the row is hidden, even if a tip was picked earlier.
    /// </summary>
    private double TipToRecord() => TipRowVisible && _tipAmount > 0 ? Math.Round(_tipAmount, 2) : 0;

    private bool AskTipOnTerminal => _tipMode == "terminal" && SelectedPayTypeHasTips;

    /// <summary>Records one settled tender — cash, card or tab.</summary>
    private async Task RecordPaymentAsync(double amount, double tips, bool allowDrawerKick,
        Services.Payments.CardChargeResult? terminal = null, int tabId = 0)
    {
        if (_ticket is null || amount <= 0) return;

        InteropPaymentInfo? result;
        // A tab charge needs both a tab and a terminal result. A tab id without a terminal result
        // is recorded as an ordinary payment below.
        if (tabId > 0 && terminal is not null)
        {
            result = Engine.TabCharge(tabId, _selectedPayType, amount, tips, terminal);
            if (result is null)
            {
                // The customer has been charged and the till did not record it. This is
                // the one silent failure the whole tab-on-file flow must not have.
                var error = Engine.GetLastError();
                Services.TillLog.Write("tab", $"ticket {_ticket!.Value.TicketId} tab {tabId}: "
                    + $"CHARGED BUT NOT RECORDED: {amount:F2} (tip {tips:F2}) "
                    + $"on {terminal.CardBrand} {terminal.LastFour} batch {terminal.BatchNo} "
                    + $"trans {terminal.TransNo}: {error}");
                TabSay($"The card was charged {amount:C}, but the till did not record it: "
                     + $"{error} Do not charge it again. "
                     + $"Tell a manager now (transaction {terminal.TransNo}).", "alert-danger");
                // Returning here leaves the tender message untouched so the red tab warning is
                // what the cashier sees.
                return;
            }
            _showTab = false;
            ReloadTab();
        }
        else result = terminal is not null && terminal.TerminalPriced
            ? Engine.AddTerminalPayment(_ticket.Value.TicketId, _selectedPayType, amount, tips,
                terminal.Adjustment, terminal.AdjustmentLabel)
            : Engine.AddPayment(_ticket.Value.TicketId, _selectedPayType, amount, tips);
        if (result is null)
        {
            _tenderMessage = "Payment failed: " + Engine.GetLastError();
            _tenderMessageClass = "alert-danger";
            return;
        }
        _tenderPayments.Add(result.Value);

        if (terminal is { Approved: true })
        {
            // Card details for a tab charge are not recorded here. Only ticket payments pass
            // through this call.
            if (tabId == 0)
                Engine.RecordCardDetails(_ticket!.Value.TicketId, result.Value.PaymentId, amount, terminal);

            if (_tipMode == "receipt")
            {
                // On a tab, the tip slip prints only when no tip came with the charge. Tips below
                // half a cent count as none.
                if (tabId <= 0 || tips <= 0.004)
                    await PrintTipSlipAsync(_ticket!.Value.TicketId, result.Value.PaymentId);
            }
        }

        // A card taken off a tab that is still holding a credit reserve leaves that
        // reserve on the customer's card. Tell the cashier, rather than leaving a
        // forgotten hold to show up later as an unexplained pending charge.
        if (tabId == 0 && CurrentTab is { HasHold: true } tab && Engine.GetTicket(_ticket!.Value.TicketId) is { IsPaid: true })
            _afterPaidNote = $"{tab.Card} is still on hold for {tab.HoldAmount:C}: release it on the Tabs page.";

        _changeDue = result.Value.ChangeGiven;
        if (_changeDue < 0) _changeDue = 0;

        var pt = _payTypes.FirstOrDefault(p => p.PayType == _selectedPayType);
        // Only a pay key of CASH opens the drawer. A type that IsCash matches by its description
        // alone does not.
        if (allowDrawerKick && string.Equals(pt.PayKey?.Trim(), "CASH", StringComparison.OrdinalIgnoreCase))
            Engine.OpenCashDrawer();

        RecalcAmountDue();
        _tenderAmount = 0;
        _tipAmount = 0;

        // The ticket is read again because IsPaid and the totals belong to the engine, not to this
        // snapshot.
        _ticket = Engine.GetTicket(_ticket!.Value.TicketId);
        if (_ticket!.Value.IsPaid)
        {
            _tenderComplete = true;
            _tenderMessage = _changeDue > 0
                ? $"Ticket PAID — Change Due: {_changeDue:C}"
                : "Ticket PAID";
            _tenderMessageClass = "alert-success";

            // Print after the ticket settles, not after every tap.
            if (_printReceiptOnEndTable) await PrintReceipt();

            // A finished sale hands the register on, so the cashier does nothing but
            // tell the guest the change. Held while change is still due.
            if (_changeDue <= 0) HandleNextTicket();
        }
        else
        {
            _tenderMessage = null;
        }
    }
    private void HandleNextTicket()
    {
        // The change is captured before the reset below zeroes _changeDue, so the status can still
        // show it.
        var changeForCustomer = _changeDue;

        _showTender = false;
        _tenderPayments.Clear();
        _tenderComplete = false;
        _tenderMessage = null;
        _changeDue = 0;
        _tenderAmount = 0;
        ClearPizza();
        ClearBuilderQuiet();
        _ticket = null;
        _ticketItems = new();
        _comments = new();
        _seatNo = 1;
        if (_occasions.Any()) _selectedOccasion = _occasions.First().OccasionId;
        // Back to the top: the next sale starts at the main menu.
        GoToRootMenu();
        // A waiter works several terms in a shift and settles one ticket
        // at a time: closing the ticket does not close their account.
        if (!_orderEntryMode) Engine.EmployeeLogout();
        var paidMsg = changeForCustomer > 0
            ? "Paid. Change due " + changeForCustomer.ToString("C") + ". Ready for the next order."
            : "Paid. Ready for the next order.";
        // A print warning and the after-paid note follow onto the next ticket's
        // status rather than being lost.
        var afterPaid = string.Join(" ", new[] { _lastPrintWarning, _afterPaidNote }.Where(n => !string.IsNullOrEmpty(n)));
        // Both notes are cleared so they appear on one status only.
        _lastPrintWarning = null;
        _afterPaidNote = null;
        if (afterPaid.Length > 0)
            SetStatus(paidMsg + " " + afterPaid, "alert-warning");
        else
            SetStatus(paidMsg, "alert-success");
    }

    private void ClearPayments()
    {
        if (_ticket is null) return;
        // A copy is iterated because the list is cleared after the removals.
        foreach (var p in _tenderPayments.ToList())
            Engine.RemovePayment(p.PaymentId);
        _tenderPayments.Clear();
        _changeDue = 0;
        _tenderAmount = 0;
        _tenderComplete = false;
        _tenderMessage = null;
        _ticket = Engine.GetTicket(_ticket!.Value.TicketId);
        RecalcAmountDue();
    }

    private void CloseTender()
    {
        // A completed tender is closed through HandleNextTicket, so the paid ticket is cleared and
        // the next sale starts.
        if (_tenderComplete) { HandleNextTicket(); return; }
        _showTender = false;
        RefreshTicketState();
    }

    private string GetPayTypeName(int payType)
    {
        var pt = _payTypes.FirstOrDefault(p => p.PayType == payType);
        return pt.Description ?? $"Type {payType}";
    }

    /// <summary>Reconciles the ticket snapshot with the engine after any mutation:
    /// lines, comments, and the live total.</summary>
    private void RefreshTicketState()
    {
        if (_ticket is null) return;
        _ticketItems = Engine.GetTicketItems(_ticket.Value.TicketId);
        _comments = Engine.GetTicketComments(_ticket.Value.TicketId);
        _ticket = Engine.GetTicket(_ticket.Value.TicketId);
        // Holds the ticket's id while the engine flags it as a future order, otherwise 0.
        _futureTicketId = Engine.IsFutureOrder(_ticket.Value.TicketId) ? _ticket.Value.TicketId : 0;
    }
}
