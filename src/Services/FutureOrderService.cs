using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services;

/// <summary>
/// Orders taken now for a later time: when each is due in the kitchen, and the acts on them.
/// The kitchen starts an order its quoted cook time and its extra minutes before its time.
/// It is Upcoming until then, Due from then until the late limit past its time
/// (future_auto_release_late_minutes, which the releaser honours too), Overdue after that,
/// and Sent once the kitchen has it.
/// </summary>
public class FutureOrderService
{
	private readonly PosEngine _engine;

	public FutureOrderService(PosEngine engine) => _engine = engine;

	public enum Status { Waiting, Due, Overdue, Upcoming, Sent }

	public sealed record View(InteropFutureOrderInfo Order, DateTime Scheduled, DateTime Release, Status Status)
	{
		public bool Waiting => Status is not Status.Sent;
	}

	/// <summary>Every order on the book, soonest first, as it stands at <paramref name="now"/>.</summary>
	public List<View> GetAll(DateTime? now = null)
	{
		var at = now ?? DateTime.Now;
		var lateLimit = Math.Clamp(_engine.GetConfigInt("future_auto_release_late_minutes", 60), 0, 24 * 60);
		return _engine.GetFutureOrders().Select(o =>
		{
			var scheduled = new DateTime(o.FutureDate / 10000, o.FutureDate / 100 % 100, o.FutureDate % 100,
				o.FutureTime / 10000, o.FutureTime / 100 % 100, 0);
			var release = scheduled.AddMinutes(-(_engine.GetQuoteTime(o.Occasion) + o.ExtraTime));
			var status = o.Processed != 0 ? Status.Sent
				: at < release ? Status.Upcoming
				: at <= scheduled.AddMinutes(lateLimit) ? Status.Due
				: Status.Overdue;
			return new View(o, scheduled, release, status);
		}).OrderBy(v => v.Scheduled).ToList();
	}

	/// <summary>The orders not yet sent whose date is <paramref name="businessDate"/> or earlier.</summary>
	public List<View> WaitingThrough(int businessDate) =>
		GetAll().Where(v => v.Waiting && v.Order.FutureDate <= businessDate).ToList();

	/// <summary>How many are due now, and how many are overdue.</summary>
	public (int, int) Attention()
	{
		var all = GetAll();
		return (all.Count(v => v.Status == Status.Due), all.Count(v => v.Status == Status.Overdue));
	}

	public int FiledDate(DateTime when) => int.Parse(when.ToString("yyyyMMdd"));

	public static string Note(DateTime when) => $"For {when:ddd M/d h:mm tt}.";

	/// <summary>
	/// Sends a ticket's lines to the kitchen (every unsent one, those due, or one course) and
	/// prints them on the kitchen printer when there is one. A waiting future order goes now.
	/// </summary>
	public async Task<(bool Ok, string Message)> SendToKitchenAsync(int ticketId, int course = PosEngine.CourseAll)
	{
		// The slip is made before the send: afterwards nothing is unsent.
		var lines = _engine.FormatKitchenTicketCourse(ticketId, course);
		if (lines.Count == 0) return (false, _engine.GetLastError());
		var sent = _engine.FireCourse(ticketId, course);
		if (sent < 0) return (false, "Not sent: " + _engine.GetLastError());
		if (sent == 0) return (false, "Nothing to send to the kitchen.");

		var message = (course > 0 ? $"Course {course}: " : "") + $"{sent} item{(sent == 1 ? "" : "s")} sent to the kitchen.";
		var printer = _engine.GetPrinterForPurpose("kitchen");
		if (printer is not null && !await Task.Run(() => _engine.PrintLines("kitchen", lines)))
			message += $" {printer.Value.Name} did not print: reprint from Tickets.";
		return (true, message);
	}

	public (bool Ok, string Message) Reschedule(int ticketId, DateTime when, int extra)
	{
		if (when <= DateTime.Now) return (false, "Date and time must be later than now.");
		if (!_engine.RescheduleFutureOrder(ticketId, FiledDate(when), when.Hour * 10000 + when.Minute * 100,
				Math.Clamp(extra, 0, 120), Note(when)))
			return (false, "Not moved: " + _engine.GetLastError());
		return (true, $"moved to {when:ddd M/d h:mm tt}.");
	}

	/// <summary>
	/// Voids a waiting order with the reason, refunding what was paid in cash from the drawer;
	/// one paid by card is refused until the card is refunded on the terminal.
	/// </summary>
	public (bool Ok, string Message) Cancel(int ticketId, int reasonCode, string reason, int employeeId)
	{
		if (_engine.GetTicket(ticketId) is not { } ticket) return (false, "Not cancelled: " + _engine.GetLastError());
		var number = ticket.TicketNumber;
		if (!_engine.IsFutureOrder(ticketId)) return (false, $"Ticket #{number} is no longer waiting: it has gone to the kitchen.");

		var payments = _engine.GetTicketPayments(ticketId);
		var cards = _engine.GetPayTypes().Where(t => t.IsCreditCard).Select(t => t.PayType).ToHashSet();
		var owed = payments.Where(p => !p.IsRefundLine)
			.Select(p => (p.PaymentId, Card: cards.Contains(p.PayType),
				Amount: p.Amount - p.ChangeGiven - payments.Where(r => r.IsRefundLine && r.RefundOf == p.PaymentId).Sum(r => Math.Abs(r.Amount))))
			.Where(p => p.Amount > 0.005).ToList();
		if (owed.Any(p => p.Card))
			return (false, $"Ticket #{number} was paid by card: refund it on the terminal from Tickets first.");

		var refunded = 0d;
		foreach (var p in owed)
		{
			if (_engine.RefundPayment(ticketId, p.PaymentId, p.Amount, reason, employeeId) is null)
				return (false, $"Ticket #{number} not cancelled: the refund failed: {_engine.GetLastError()}");
			refunded += p.Amount;
		}
		if (!_engine.VoidTicketWithReason(ticketId, reasonCode, employeeId, reason))
			return (false, $"Ticket #{number} not cancelled: {_engine.GetLastError()}");
		_engine.CancelFutureOrder(ticketId);
		return (true, $"Ticket #{number} cancelled." + (refunded > 0 ? $" Give back {refunded:C} from the drawer." : ""));
	}
}
