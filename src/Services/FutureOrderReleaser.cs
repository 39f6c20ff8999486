using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services;

/// <summary>
/// The one thing that moves a future order from waiting to cooking, on a timer that belongs
/// to no page. Several terminals may run it; only the one whose release actually took the
/// order prints it and reports it.
///
/// Past the late limit an order is NOT released automatically. It stays waiting, so a
/// night of unattended tickets is not dragged onto the grill.
/// </summary>
public sealed class FutureOrderReleaser : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly PosEngine _engine;
    private readonly FutureOrderService _orders;
    private readonly PosSessionService _session;
    private PeriodicTimer? _timer;
    private int _ticking;

    public FutureOrderReleaser(PosEngine engine, FutureOrderService orders, PosSessionService session)
    {
        _engine = engine;
        _orders = orders;
        _session = session;
    }

    public void Start()
    {
        // Calling Start again is a no-op, so only one timer loop ever runs per instance.
        if (_timer is not null) return;
        _timer = new PeriodicTimer(Interval);
        _ = Task.Run(async () =>
        {
            // The first tick runs immediately rather than waiting a full interval after start-up.
            await TickAsync();
            try
            {
                // Disposing the timer ends the loop; WaitForNextTickAsync then returns false or
                // throws, and both just stop it.
                while (await _timer!.WaitForNextTickAsync())
                    await TickAsync();
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    /// <summary>Releases every order that is due and not past the late limit; returns how many were released.</summary>
    public async Task<int> TickAsync(DateTime? now = null)
    {
        // Overlapping ticks, from the timer and a manual call, are refused rather than queued; the
        // second returns 0.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return 0;
        try
        {
            if (!_engine.IsAvailable) return 0;
            if (_engine.GetConfig("feature_future_orders") == "0") return 0;
            if (_session.IsSelfCheckout) return 0;

            var at = now ?? DateTime.Now;
            // Clamped to 0..1440 minutes; a limit of 0 releases only orders not yet past their
            // scheduled time.
            var lateLimit = Math.Clamp(_engine.GetConfigInt("future_auto_release_late_minutes", 60), 0, 24 * 60);
            var released = 0;
            foreach (var v in _orders.GetAll(at).Where(
                v => v.Status is FutureOrderService.Status.Waiting or FutureOrderService.Status.Due &&
                     at <= v.Scheduled.AddMinutes(lateLimit)))
            {
                var order = v.Order;
                // The ticket as the kitchen prints it.
                var lines = _engine.FormatKitchenTicket(order.TicketId, true);
                if (!_engine.ReleaseFutureOrder(order.TicketId, out var didRelease))
                {
                    TillLog.Write("future", $"ticket {order.TicketId}: automatic release FAILED: {_engine.GetLastError()}");
                    continue;
                }
                // ReleaseFutureOrder succeeding with didRelease false means another terminal took
                // it, so this one neither prints nor reports.
                if (!didRelease) continue; // another terminal released it first: one print
                released++;

                var late = at > v.Scheduled;
                var message = late
                    ? $"Future order #{order.TicketNumber} sent to the kitchen LATE: it was for {v.Scheduled:h:mm tt}."
                    : $"Future order #{order.TicketNumber} sent to the kitchen, for {v.Scheduled:h:mm tt}.";

                var printer = _engine.GetPrinterForPurpose("kitchen");
                // With no kitchen printer configured the release still counts and the notice goes
                // out without a print warning.
                if (printer is not null && lines.Count > 0 &&
                    !await Task.Run(() => _engine.PrintLines("kitchen", lines)))
                    message += $" {printer.Value.Name} did not print: reprint from Tickets.";

                TillLog.Write("future", $"ticket {order.TicketId}: released automatically{(late ? " LATE" : "")} " +
                    $"(kitchen start {v.Release:yyyy-MM-dd HH:mm}, for {v.Scheduled:yyyy-MM-dd HH:mm})");

                // A failing subscriber must not stop the remaining due orders from being released.
                try { Released?.Invoke(new Notice(order.TicketId, order.TicketNumber, v.Scheduled, late, message, at)); }
                catch (Exception) { }
            }
            return released;
        }
        catch (Exception)
        {
            // Any failure mid-loop abandons the rest of this tick and reports 0, even if some
            // orders were already released.
            return 0;
        }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>One order has just gone to the kitchen on its own. May arrive off the UI thread.</summary>
    public event Action<Notice>? Released;

    public void Dispose() => _timer?.Dispose();

    public sealed record Notice(int TicketId, int TicketNumber, DateTime Scheduled, bool Late,
                                string Message, DateTime At);
}
