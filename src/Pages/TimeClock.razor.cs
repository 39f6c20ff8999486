using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Pages;

/// <summary>
/// TimeClock.razor.cs — the clock screen. Clocking in is a single button. The only question asked is
/// "how much did you declare" in tips when clocking out.
///
/// When the employee is not on the clock, the screen runs a countdown that clocks them in automatically.
/// Pressing either button stops the countdown, so an employee who is looking at the screen is never
/// surprised by it.
/// </summary>
public partial class TimeClock
{
    private const int AutoClockInSeconds = 15;

    [SupplyParameterFromQuery] public string Mode { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private PosSessionService Session { get; set; } = default!;
    [Inject] private PosEngine Engine { get; set; } = default!;

    private string _name = "";
    private bool _out;
    private int _employeeId;
    private List<InteropTimePunchInfo> _today = new();
    private InteropTimePunchInfo? _punch;
    private string _tips = "";
    private string? _error;
    private string? _done;
    private bool _busy;

    private int _countdown;
    private CancellationTokenSource? _cts;

    protected override async Task OnInitializedAsync()
    {
        // Initialization failure is ignored here. A missing employee below still sends the user to
        // Login.
        try { await Engine.InitializeAsync(); } catch { }

        // The employee logged in before arriving here, so this should always be set. If something
        // slipped, go back to PIN — better that than a clock screen with nobody on it.
        var emp = Engine.GetCurrentEmployee();
        if (emp == null)
        {
            Navigation.NavigateTo("/Login");
            return;
        }
        _employeeId = emp.Value.Id;
        _name = ($"{emp.Value.FirstName} {emp.Value.LastName}").Trim();

        // Any Mode other than "out", including a missing one, means clock in.
        _out = string.Equals(Mode, "out", StringComparison.OrdinalIgnoreCase);
        _punch = Engine.GetOpenPunch(_employeeId);

        if (_out)
        {
            // Nothing to clock out of. Don't keep them on the screen.
            if (_punch == null)
            {
                _done = "You were not clocked in.";
                // Signs out as well as leaving, because this path only runs for a clock-out
                // request.
                await LeaveAfterAsync(1_500, signOut: true);
                return;
            }
        }
        else
        {
            // Already on the clock — coming back in on their own. Go straight to the register.
            if (_punch != null) { Navigation.NavigateTo("/PosMenu"); return; }
        }

        // Today's punches for this employee only, oldest first. They are listed under the clock-in
        // view.
        _today = Engine.GetTimePunches(0)
            .Where(p => p.EmployeeId == _employeeId)
            .OrderBy(p => p.TimeIn)
            .ToList();

        if (!_out)
            _ = RunCountdownAsync();   // deliberately not awaited — OnInitializedAsync must return
    }

    // ---------------------------------------------------------------------------------------
    // countdown
    // ---------------------------------------------------------------------------------------

    private async Task RunCountdownAsync()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            _countdown = AutoClockInSeconds;
            while (_countdown > 0)
            {
                // Cancellation surfaces here as OperationCanceledException, so after StopCountdown
                // no render and no ClockIn follow. The tick renders before decrementing, so the
                // screen shows the value from the previous second.
                await Task.Delay(1000, ct);
                StateHasChanged();
                _countdown--;
            }
            // Reached only after a full uncancelled run. ClockIn calls StopCountdown itself, which
            // cancels this same source harmlessly.
            await ClockIn();
        }
        catch (OperationCanceledException) { }
    }

    private void StopCountdown()
    {
        _countdown = 0;
        _cts?.Cancel();
    }

    // ---------------------------------------------------------------------------------------
    // actions
    // ---------------------------------------------------------------------------------------

    private async Task ClockIn()
    {
        // Guards against a button press and the countdown finishing at the same moment, which
        // would punch twice.
        if (_busy) return;
        StopCountdown();
        _busy = true;

        try
        {
            if (!Engine.ClockIn(_employeeId, 0))
            {
                _error = Engine.GetLastError();
                StateHasChanged();
                return;
            }

            PrintSlip("CLOCK IN", null, null);
            _done = $"Clocked in at {DateTime.Now:h:mm tt}";
            // After clocking in the employee stays signed in and goes to the register.
            await LeaveAfterAsync(1_200, signOut: false);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ClockOut()
    {
        if (_busy) return;

        double tips = 0;
        // An empty or blank box counts as zero tips. Anything else must parse under the current
        // culture, or the punch is not attempted.
        if (!string.IsNullOrWhiteSpace(_tips) &&
            !double.TryParse(_tips, out tips))
        {
            _error = "Enter the tips as a number, like 12.50.";
            return;
        }

        _busy = true;
        try
        {
            // Captured before ClockOut because the open punch read at load is the only shift
            // figure this screen has. It falls back to 0 if no punch was found.
            var shift = _punch?.HoursWorked ?? 0;

            if (!Engine.ClockOut(_employeeId, tips))
            {
                _error = Engine.GetLastError();
                return;
            }

            PrintSlip("CLOCK OUT", shift, tips);
            _done = $"Clocked out at {DateTime.Now:h:mm tt}. {shift:0.00} hours.";
            await LeaveAfterAsync(1_800, signOut: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SignOutOnly()
    {
        // Stops the countdown first, so leaving never clocks anyone in on the way out.
        StopCountdown();
        await LeaveAfterAsync(0, signOut: true);
    }

    /// <summary>Let the message show, then move on.</summary>
    private async Task LeaveAfterAsync(int ms, bool signOut)
    {
        // A render before the delay so the message is on screen.
        StateHasChanged();
        // A zero delay leaves at once after the render.
        if (ms > 0) await Task.Delay(ms);

        if (signOut)
        {
            // Logout before NotifyLoginChanged, so listeners see the signed-out state.
            Engine.EmployeeLogout();
            Session.NotifyLoginChanged();
            Navigation.NavigateTo("/Login");
        }
        else
        {
            Navigation.NavigateTo("/PosMenu");
        }
    }

    // ---------------------------------------------------------------------------------------
    // receipt
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// A time receipt — only when “Print time receipts” is on and a receipt printer exists. A time clock
    /// with no printer should not make a sound or throw; it should just punch in or out and get out of
    /// the way. Never lets a print failure get in the way of the punch itself, which has already happened.
    /// </summary>
    private void PrintSlip(string what, double? hours, double? tips)
    {
        try
        {
            // A missing setting defaults to 1, so slips print unless the setting is explicitly 0.
            if (Engine.GetConfigInt("print_time_receipts", 1) == 0) return;
            if (Engine.GetPrinterForPurpose("receipt") == null) return;

            var ident = Engine.GetIdentity();
            var head  = ident is { IsEnrolled: true } && !string.IsNullOrWhiteSpace(ident.Value.TenantName)
                ? ident.Value.TenantName.Trim()
                : "GarmeTo POS";

            var lines = new List<string>
            {
                "TIME CLOCK",
                _name,
                $"{what}  {DateTime.Now:MM/dd/yyyy h:mm tt}",
            };
            if (hours.HasValue) lines.Add($"Hours this shift   {hours.Value:0.00}");
            if (tips.HasValue && tips.Value > 0) lines.Add($"Tips declared      {tips.Value:C}");
            lines.Add($"Register {Engine.RegisterNumber}");

            Engine.PrintLines("receipt", lines, head);
        }
        catch { /* a slip that fails to print does not unpunch anyone */ }
    }

    /// <summary>HHMMSS integer to a readable time.</summary>
    private static string FormatTime(int t)
    {
        // Zero or negative means no time recorded. The view uses this for a punch with no TimeIn.
        if (t <= 0) return "--:--";
        // HHMMSS: 143005 gives h = 14, m = 30, shown as "2:30 PM". Seconds are dropped.
        int h = (t / 10_000) % 100;
        int m = (t / 100) % 100;
        // Clamping keeps a malformed value such as 256100 from throwing. It shows 23:59 instead.
        var dt = new DateTime(2000, 1, 1, Math.Min(h, 23), Math.Min(m, 59), 0);
        return dt.ToString("h:mm tt");
    }

    /// <summary>
    /// Cancels a running countdown so it cannot clock in or render after the page is gone.
    /// </summary>
    public void Dispose() => _cts?.Cancel();
}
