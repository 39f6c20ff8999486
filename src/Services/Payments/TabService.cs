using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// Tabs: a bar ticket the customer keeps open on a card. The card terminal
/// approves a hold and returns the card data; the till keeps the terminal's
/// transaction number, card last four and batch, so the bar can finish the tab
/// by completing that same authorization in the terminal's open batch, or
/// release the hold with a void.
/// </summary>
public sealed class TabService
{
   private readonly PosEngine _engine;
   private readonly ICardTerminal _terminal;

   public TabService(PosEngine engine, ICardTerminal terminal)
   {
      _engine = engine;
      _terminal = terminal;
   }

   /// <summary>A card can be held only by a configured terminal that supports PreAuth.</summary>
   public bool CanHoldCards => _terminal.IsConfigured && _terminal.SupportsPreAuth;

   private static TabStepResult Fail(string message) => new(false, message);

   /// <summary>
   /// Null becomes empty, then trailing NUL characters and surrounding whitespace are removed.
   /// </summary>
   private static string Clean(string? s) => (s ?? "").TrimEnd('\0').Trim();

   /// <summary>
   /// With no last four only the brand is shown, so no bare "••••" appears.
   /// </summary>
   private static string CardOf(CardChargeResult r) =>
      string.IsNullOrWhiteSpace(r.LastFour)
         ? Clean(r.CardBrand)
         : $"{Clean(r.CardBrand)} ••••{Clean(r.LastFour)}";

   /// <summary>Transaction numbers that both parse as integers are compared as integers.</summary>
   private static bool SameNumber(string a, string b)
   {
      // Terminal fields can be padded with NULs or spaces, so both sides are cleaned before
      // comparing.
      a = Clean(a);
      b = Clean(b);
      // Integer comparison makes "0042" equal "42"; if either side is not an integer, text is
      // compared ignoring case.
      return int.TryParse(a, out var ai) && int.TryParse(b, out var bi)
         ? ai == bi
         : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>Open a tab with nothing held on a card. Nothing is asked of the terminal.</summary>
   public TabStepResult OpenWithoutCard(int ticketId, string name)
   {
      var tabId = _engine.OpenTab(ticketId, (name ?? "").Trim());
      // OpenTab returns 0 on failure, and the reason is read from the engine's last error.
      if (tabId == 0) return Fail("The tab was not opened: " + _engine.GetLastError());
      TillLog.Write("tab", $"ticket {ticketId}: tab {tabId} opened without a card");
      return new TabStepResult(true, "Tab opened. No card is on hold.") { TabId = tabId };
   }

   /// <summary>
   /// Ask the merchant's terminal to hold <paramref name="amount"/> on the
   /// card. <paramref name="tabId"/> is the ticket's open tab, or 0 to open one
   /// with <paramref name="name"/>.
   /// </summary>
   public async Task<TabStepResult> HoldCardAsync(int ticketId, int tabId, string name,
      double amount, Action<string> onStatus, CancellationToken ct)
   {
      // Rounding comes before the zero check, so an amount such as 0.004 becomes 0 and is refused
      // instead of being sent to the terminal.
      amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
      if (amount <= 0) return Fail("Enter the amount to hold on the card.");
      if (!CanHoldCards)
         return Fail("This register's card terminal cannot hold a card. Open the tab without a card instead.");
      if (!_engine.TabCanHold(ticketId, tabId))
         return Fail(_engine.GetLastError());

      // The merchant's terminal decides; nothing is written to the till until
      // it reports the transaction number the hold needs later.
      var created = await _terminal.PreAuthAsync(amount, ticketId, onStatus, ct);
      if (!created.Approved)
         return Fail("No card is on hold: " + created.Message);

      // A reported amount under half a cent counts as no amount, and the requested amount is
      // assumed; otherwise the approved amount wins, so a partial approval records what the card
      // actually holds.
      var held = created.Amount > 0.004 ? Math.Round(created.Amount, 2) : amount;
      var card = CardOf(created);
      if (tabId == 0)
      {
         // Without a name the tab is labelled from the card, such as "Visa 1234"; Trim removes the
         // stray space when brand or last four is blank.
         var tabName = string.IsNullOrWhiteSpace(name)
            ? (Clean(created.CardBrand) + " " + Clean(created.LastFour)).Trim()
            : name.Trim();
         tabId = _engine.OpenTab(ticketId, tabName);
      }
      // A zero tab id here means opening the tab itself failed after the terminal approved, which
      // is the same unrecorded-hold case as a failed TabSetHold.
      if (tabId == 0 || !_engine.TabSetHold(tabId, held, created))
      {
         // The terminal now holds this amount and the till has no record of it.
         // Name the transaction so it can be voided on the terminal before batch close.
         var failure = _engine.GetLastError();
         // This line is the only record the till keeps of a hold it could not store, so it carries
         // everything needed to find and void it on the terminal.
         TillLog.Write("tab", $"ticket {ticketId}: HOLD TAKEN BUT NOT RECORDED: {held:F2} on {Clean(created.CardBrand)} {Clean(created.LastFour)} " +
            $"batch {created.BatchNo} trans {created.TransNo}: {failure}");
         return new TabStepResult(false,
            $"The terminal is holding {held:C} on {card} (transaction {Clean(created.TransNo)}), " +
            $"but the till could not record it: {failure} " +
            $"Void that transaction on the terminal, or tell a manager now.")
         { Card = created, TabId = tabId };
      }

      TillLog.Write("tab", $"ticket {ticketId}: tab {tabId} holds {held:F2} on {Clean(created.CardBrand)} {Clean(created.LastFour)} " +
         $"batch {created.BatchNo} trans {created.TransNo}");
      // Half a cent of slack keeps rounding noise from flagging a full approval as partial; asking
      // 50.00 and holding 30.00 warns, holding 49.999 does not.
      var partial = held < amount - 0.005;
      return new TabStepResult(true,
         partial ? $"Card on hold: {card}. The card approved only {held:C} of the {amount:C} asked for." : $"Card on hold: {card}, {held:C}.")
      { Card = created, TabId = tabId, Warn = partial };
   }

   /// <summary>
   /// Charge the tab by completing its hold on the terminal for the amount and tip.
   /// </summary>
   public async Task<TabStepResult> ChargeOnTerminalAsync(InteropTabInfo tab, double amount,
      double tip, Action<string> onStatus, CancellationToken ct)
   {
      amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
      // A negative tip is clamped to zero before rounding, so it can never reduce the charge.
      tip = Math.Round(Math.Max(0, tip), 2, MidpointRounding.AwayFromZero);
      if (!tab.HasHold) return Fail("This tab has no card on hold. Take payment with Pay.");
      if (tab.TicketSettled)
         return Fail("This ticket is already settled. Release the card hold instead of charging it.");
      if (amount <= 0) return Fail("There is nothing on this tab to charge yet.");
      if (!_engine.CheckPermission("can_tender"))
         return Fail("Charging a tab needs an employee who can take payments.");

      var transNo = Clean(tab.TransNo);
      var lastFour = Clean(tab.LastFour);
      var batch = Clean(tab.BatchNo);
      // A hold that lived through a settlement cannot be completed: the
      // terminal no longer holds it. Say so before trying, so the barkeeper
      // does not read an off-putting terminal error and search for the cause.
      if (_terminal.BatchClosed(Clean(tab.TerminalId), batch))
      {
         TillLog.Write("tab", $"ticket {tab.TicketId} tab {tab.TabId}: batch {batch} is settled, completion refused");
         return new TabStepResult(false,
            $"This card was put on hold in batch {batch}, which the terminal has since settled, " +
            "so the hold can no longer be charged. Take payment another way, then release the hold.")
         { CanLeaveToExpire = true };
      }
      // Completion is by transaction number and card last four, the values the hold recorded; the
      // terminal answers with the card it actually charged.
      var result = await _terminal.CompleteAsync(transNo, lastFour, amount, tip, tab.TicketId, onStatus, ct);
      if (!result.Approved)
      {
         // What tells cleanup apart from a genuine decline is that the
         // terminal names the transaction it could not find.
         if (result.Message.Contains("No Transaction", StringComparison.OrdinalIgnoreCase))
            return new TabStepResult(false,
               "The terminal no longer has this hold in its open batch: the batch was settled, " +
               "or the hold was voided on the terminal. Nothing was charged. Take payment another " +
               "way, then release the hold.")
            { CanLeaveToExpire = true };
         // Any other refusal leaves the hold as it was, so CanLeaveToExpire stays unset and the
         // barkeeper may try again.
         return Fail("The card on file was not charged: " + result.Message);
      }

      // A terminal that reports no card last four cannot prove which card its
      // answer names, so no comparison is made against one it did not report.
      if (lastFour.Length == 4 && Clean(result.LastFour).Length == 4 &&
          lastFour != Clean(result.LastFour))
      {
         TillLog.Write("tab", $"MISMATCH ticket {tab.TicketId} tab {tab.TabId} holds card {lastFour} (batch {batch} trans {transNo}); " +
            $"terminal charged {result.Amount:F2} to card {result.LastFour} batch {result.BatchNo} trans {result.TransNo}");
         return new TabStepResult(false,
            $"The terminal charged {result.Amount:C} to a different card (ending {Clean(result.LastFour)}, " +
            $"transaction {Clean(result.TransNo)}). Nothing was recorded on this tab. " +
            $"Void that charge on the terminal and tell a manager now.")
         { Card = result };
      }

      // A terminal that sent no tip says nothing about whether it was charged,
      // so the charge stands but is flagged; the barkeeper still has to look at
      // the terminal to learn which is true.
      var tipUnconfirmed = tip > 0.004 && result.Tips < 0.005;
      if (tipUnconfirmed)
         TillLog.Write("tab", $"ticket {tab.TicketId} tab {tab.TabId}: completion approved for {result.Amount:F2} but the answer carries no tip (asked {tip:F2})");
      return new TabStepResult(true,
         tipUnconfirmed
            ? $"Charged {result.Amount:C}, but the terminal's answer shows no tip. Check the terminal: " +
              $"if the {tip:C} tip was not charged, add it on the Tips page."
            : $"Charged {result.Amount:C} to {CardOf(result)}.")
      { Card = result, TabId = tab.TabId, Warn = tipUnconfirmed };
   }

   /// <summary>
   /// Close a tab. When a hold is on it is either voided on the terminal
   /// (<paramref name="leaveToExpire"/> false) or left to fall off the card on
   /// its own (true), and only the till closes then. Closing never charges.
   /// </summary>
   public async Task<TabStepResult> ReleaseAsync(InteropTabInfo tab, string reason,
      bool leaveToExpire, Action<string> onStatus, CancellationToken ct)
   {
      reason = (reason ?? "").Trim();
      if (!_engine.CheckPermission("can_tender"))
         return Fail("Releasing a tab needs an employee who can take payments.");

      if (!tab.HasHold)
         return _engine.TabRelease(tab.TabId, false, reason)
            ? new TabStepResult(true, "Tab closed.") { TabId = tab.TabId }
            : Fail("The tab was not closed: " + _engine.GetLastError());

      var card = tab.Card;
      var transNo = Clean(tab.TransNo);
      var lastFour = Clean(tab.LastFour);
      if (leaveToExpire)
      {
         // The till requires a reason, so an empty one is replaced when the hold is left to
         // expire; the false flag records that nothing was voided.
         if (!_engine.TabRelease(tab.TabId, false, reason.Length > 0 ? reason : "hold left to expire"))
            return Fail("The tab was not closed: " + _engine.GetLastError());
         TillLog.Write("tab", $"ticket {tab.TicketId} tab {tab.TabId}: closed with the {tab.HoldAmount:F2} hold on {card} left to expire " +
            $"(batch {tab.BatchNo} trans {transNo}): {reason}");
         return new TabStepResult(true,
            $"Tab closed. The {tab.HoldAmount:C} hold on {card} was not voided; it falls off the card by itself, usually within a few days.")
         { TabId = tab.TabId, Warn = true };
      }

      // Every refusal from here on sets CanLeaveToExpire, offering to close the tab and let the
      // hold lapse instead.
      if (!_terminal.SupportsVoidRefund)
         return new TabStepResult(false, "This card terminal cannot void a hold from the till.")
         { CanLeaveToExpire = true };
      if (_terminal.BatchClosed(Clean(tab.TerminalId), Clean(tab.BatchNo)))
         return new TabStepResult(false,
            $"This card was put on hold in batch {Clean(tab.BatchNo)}, which the terminal has " +
            "since settled, so the hold cannot be voided from here.")
         { CanLeaveToExpire = true };

      var result = await _terminal.VoidAsync(transNo, lastFour, onStatus, ct);
      if (!result.Approved)
      {
         // The same cleanup case as completing a hold: the terminal names the
         // transaction it could not find, so that is what separates it from a
         // refusal the barkeeper can act on.
         return new TabStepResult(false,
            result.Message.Contains("No Transaction", StringComparison.OrdinalIgnoreCase)
               ? "The terminal has no such hold in its open batch: the batch was settled, or the hold is already voided."
               : "The hold was not voided: " + result.Message)
         { CanLeaveToExpire = true };
      }

      // Void-by-number may not be enough on its own: a void that names a
      // transaction the till recorded but voids a different one, or one
      // carrying another card, must not close the tab.
      if ((transNo.Length > 0 && Clean(result.TransNo).Length > 0 && !SameNumber(transNo, result.TransNo)) ||
          (lastFour.Length == 4 && Clean(result.LastFour).Length == 4 && lastFour != Clean(result.LastFour)))
      {
         TillLog.Write("tab", $"MISMATCH ticket {tab.TicketId} tab {tab.TabId} hold is batch {tab.BatchNo} trans {transNo} card {lastFour}; " +
            $"terminal voided batch {result.BatchNo} trans {result.TransNo} card {result.LastFour} {result.Amount:F2}");
         return new TabStepResult(false,
            $"The terminal voided a different transaction (number {Clean(result.TransNo)}, " +
            $"card ending {Clean(result.LastFour)}, {result.Amount:C}). " +
            $"The hold on this tab is still there and the tab is still open. Tell a manager now.")
         { Card = result };
      }

      // The terminal has let go of the money; the till still holds the tab, so
      // say that instead of reporting the whole thing as a failure.
      if (!_engine.TabRelease(tab.TabId, true, reason.Length > 0 ? reason : "hold voided"))
      {
         var failure = _engine.GetLastError();
         TillLog.Write("tab", $"ticket {tab.TicketId} tab {tab.TabId}: hold voided on the terminal but the tab was not closed: {failure}");
         return new TabStepResult(false,
            $"The hold on {card} was voided on the terminal, but the till could not close the tab: {failure}")
         { Card = result };
      }
      TillLog.Write("tab", $"ticket {tab.TicketId} tab {tab.TabId}: {tab.HoldAmount:F2} hold on {card} voided (batch {result.BatchNo} trans {result.TransNo}): {reason}");
      return new TabStepResult(true, $"The {tab.HoldAmount:C} hold on {card} was voided. The tab is closed.")
      { Card = result, TabId = tab.TabId };
   }
}

/// <summary>
/// Tip suggestion percentages: integers 1-100, written as one comma-separated
/// text ("15, 18, 20"). The suggestions are exact percentages of the amount.
/// </summary>
public static class TipPresets
{
   /// <summary>Parse a list, dropping junk, out-of-range values and duplicates.</summary>
   public static IReadOnlyList<int> Parse(string? csv)
   {
      var presets = new List<int>();
      // Empty entries and surrounding spaces are dropped, so "15, ,18," yields 15 and 18.
      foreach (var part in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
         if (int.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pct)
             && pct is >= 1 and <= 100 && !presets.Contains(pct))
            presets.Add(pct);
      return presets;
   }

   /// <summary>A percentage of the amount, rounded to cents; 0 when there is no amount yet.</summary>
   public static double Suggest(double baseAmount, int pct)
      => baseAmount > 0 ? Math.Round(baseAmount * pct / 100.0, 2, MidpointRounding.AwayFromZero) : 0;

   /// <summary>
   /// What a tip percentage is taken of: the remaining subtotal when it is all
   /// being tendered, and only the tendered share of it when the payment is partial.
   /// </summary>
   public static double Base(double subTotal, double discounts, double tendering, double due)
   {
      // Discounts come off first; zero or negative remaining, or nothing tendered, gives a base of
      // 0.
      var remaining = subTotal - discounts;
      if (remaining <= 0 || tendering <= 0)
         return 0;
      // A partial payment takes its share of the remaining amount: remaining 80.00, tendering
      // 30.00 of 60.00 due gives 40.00. No amount due, or tendering it all, uses the whole
      // remaining amount.
      return due <= 0 || tendering >= due
         ? remaining
         : Math.Round(remaining * tendering / due, 2, MidpointRounding.AwayFromZero);
   }
}
