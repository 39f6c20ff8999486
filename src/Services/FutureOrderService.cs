using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services;

/// <summary>
/// Orders taken now for a later time: when each is due in the kitchen, and the acts on them.
/// Declaration only for now: the members the build needs; the Future orders work fills them.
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

	public List<View> GetAll(DateTime? now = null) => new();

	public List<View> WaitingThrough(int businessDate) => new();

	public (int, int) Attention() => (0, 0);

	public int FiledDate(DateTime when) => int.Parse(when.ToString("yyyyMMdd"));

	public static string Note(DateTime when) => $"For {when:ddd M/d h:mm tt}.";

	public Task<(bool Ok, string Message)> SendToKitchenAsync(int ticketId, int course = PosEngine.CourseAll) =>
		Task.FromResult((false, "Not available yet."));

	public (bool Ok, string Message) Reschedule(int ticketId, DateTime when, int extra) => (false, "Not available yet.");

	public (bool Ok, string Message) Cancel(int ticketId, int reasonCode, string reason, int employeeId) => (false, "Not available yet.");
}
