/*
 * A PIN-pad login page that builds its markup by hand and sends the user to the time clock or the
 * POS menu. Digit buttons fill `_pin`. `Submit` parses the PIN, asks `Engine.EmployeeLogin` for an
 * employee, sets the session to employee mode and picks a route from the clock-out toggle, a
 * permission and the clock-in state. `EnterSelfCheckout` starts a self-checkout session instead.
 * The closed-day flag comes from the engine and disables self checkout. A manager PIN can reopen
 * the day through `UnlockDay`. `Engine.InitializeAsync` is awaited before engine use, and its
 * exceptions are swallowed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Pages;

[Route("/Login")]
public class Login : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private PosSessionService Session { get; set; } = default!;

    [Inject]
    private PosEngine Engine { get; set; } = default!;

    /// <summary>
    /// Digits entered so far. `AppendDigit` caps this at 8, and the page shows it only as masked
    /// dots.
    /// </summary>
    private string _pin = "";
    /// <summary>
    /// Null or empty hides the alert. Most user actions reset it to null.
    /// </summary>
    private string _errorMessage;
    /// <summary>
    /// When set, a successful login goes to the clock-out page instead of normal routing. `Submit`
    /// clears it after using it.
    /// </summary>
    private bool _clockOutOnly;

    // ── End-of-day state ──
    private string _unlockPin = "";
    /// <summary>
    /// Chooses between the "reopen this day" button and the manager PIN input with its Unlock and
    /// Cancel buttons.
    /// </summary>
    private bool _showUnlock;
    private bool _dayClosed;
    /// <summary>
    /// A date packed as an int and split by `FormatDate`. Zero or less renders as a dash.
    /// </summary>
    private int _businessDate;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-center align-items-center");
        builder.AddAttribute(2, "style", "min-height: calc(100vh - 120px);");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card shadow-sm");
        builder.AddAttribute(5, "style", "width: 360px; max-width: 100%;");
        builder.AddMarkupContent(6, "<div class=\"card-header text-center border-0 pt-5 pb-0\"><div class=\"w-100\"><h3 class=\"fw-bold mb-1\">Employee Login</h3>\r\n                <p class=\"text-muted fs-7 mb-0\">Enter your PIN to clock in</p></div></div>\r\n        ");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-body px-5 pb-5");

        // PIN display
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "form-control text-center fs-2 fw-bold mb-4");
        builder.AddAttribute(11, "style", "height: 56px; line-height: 40px; letter-spacing: 8px;");
        // One dot per digit, so a four-digit entry shows four dots and never the digits
        // themselves.
        builder.AddContent(12, new string('●', _pin.Length));
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_errorMessage))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger py-2 text-center fs-7 mb-3");
            builder.AddContent(15, _errorMessage);
            builder.CloseElement();
        }

        // Keypad
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "d-grid gap-2");
        builder.AddAttribute(18, "style", "grid-template-columns: repeat(3, 1fr); display: grid !important;");
        // Nine buttons fill three rows of the 3-column grid. Clear, 0 and submit then form the
        // last row.
        for (int i = 1; i <= 9; i++)
        {
            // The loop variable is shared across iterations. Without this copy, every lambda would
            // see its final value, 10.
            int digit = i;
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "btn btn-light-primary btn-lg fw-bold fs-2");
            builder.AddAttribute(21, "style", "height: 64px;");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendDigit(digit)));
            builder.AddContent(23, digit);
            builder.CloseElement();
        }

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-light-danger btn-lg fw-bold");
        builder.AddAttribute(26, "style", "height: 64px;");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddMarkupContent(28, "<i class=\"fa-solid fa-delete-left fs-3\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n                ");

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn-light-primary btn-lg fw-bold fs-2");
        builder.AddAttribute(32, "style", "height: 64px;");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendDigit(0)));
        builder.AddContent(34, "0");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n                ");

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-primary btn-lg fw-bold");
        builder.AddAttribute(38, "style", "height: 64px;");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddMarkupContent(40, "<i class=\"fa-solid fa-right-to-bracket fs-3\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(41, "\r\n\r\n            <div class=\"separator my-4\"></div>\r\n\r\n            ");

        // Clock-out toggle
        builder.OpenElement(42, "button");
        // The button style shows whether clock-out mode is on.
        builder.AddAttribute(43, "class", "btn w-100 py-2 mb-2 " + (_clockOutOnly ? "btn-warning" : "btn-light-warning"));
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _clockOutOnly = !_clockOutOnly;
            // Switching modes drops any error left over from the previous attempt.
            _errorMessage = null;
        }));
        builder.AddMarkupContent(45, "<i class=\"fa-solid fa-clock me-2\"></i>\r\n                ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "fw-bold fs-7");
        builder.AddContent(48, _clockOutOnly ? "Enter your PIN to clock out" : "Clock out");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n\r\n            ");

        // Self checkout
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "btn btn-light-success w-100 py-3");
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnterSelfCheckout));
        // Blazor leaves out the `disabled` attribute when the value is false, so the button is
        // clickable while the day is open.
        builder.AddAttribute(53, "disabled", _dayClosed);
        builder.AddMarkupContent(54, "<i class=\"fa-solid fa-basket-shopping me-2 fs-4\"></i>\r\n                ");
        builder.AddMarkupContent(55, "<span class=\"fw-bold fs-6\">Self Checkout</span>");
        builder.CloseElement();

        if (_dayClosed)
        {
            builder.AddMarkupContent(56, "<div class=\"separator my-4\"></div>\r\n                ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "alert alert-warning py-2 fs-8 mb-2");
            builder.AddMarkupContent(59, "<i class=\"fa-solid fa-lock me-1\"></i>\r\n                    End of day has been run for ");
            builder.AddContent(60, FormatDate(_businessDate));
            builder.AddMarkupContent(61, ".\r\n                    The register unlocks on its own at the next business day.\r\n                ");
            builder.CloseElement();

            if (!_showUnlock)
            {
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "class", "btn btn-light-warning w-100 py-2");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showUnlock = true; }));
                builder.AddMarkupContent(65, "<i class=\"fa-solid fa-unlock me-2\"></i>\r\n                        ");
                builder.AddMarkupContent(66, "<span class=\"fw-bold fs-8\">Manager: reopen this day</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "d-flex gap-2");
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "type", "password");
                builder.AddAttribute(71, "class", "form-control form-control-sm");
                builder.AddAttribute(72, "placeholder", "Manager PIN");
                builder.AddAttribute(73, "value", BindConverter.FormatValue(_unlockPin));
                // Updates `_unlockPin` on every keystroke. `SetUpdatesAttributeName` tells the
                // renderer that the DOM changes `value` itself, so re-renders do not overwrite
                // typed text.
                builder.AddAttribute(74, "oninput", EventCallback.Factory.CreateBinder(this, value => _unlockPin = value, _unlockPin));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\r\n                        ");

                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn btn-sm btn-warning");
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnlockDay));
                builder.AddContent(79, "Unlock");
                builder.CloseElement();
                builder.AddMarkupContent(80, "\r\n                        ");

                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "btn btn-sm btn-secondary");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelUnlock));
                builder.AddContent(84, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // A failure here is ignored so the page still renders. `RefreshLockState` then queries the
        // engine whatever the outcome.
        try { await Engine.InitializeAsync(); } catch { }
        RefreshLockState();
    }

    /// <summary>
    /// Reads the business date first, then asks whether that date is closed. It runs on init, after
    /// a successful unlock and after a failed login.
    /// </summary>
    private void RefreshLockState()
    {
        _businessDate = Engine.GetBusinessDate();
        _dayClosed    = Engine.EodIsDayClosed(_businessDate);
    }

    /// <summary>
    /// Also used after a successful unlock, to hide the input and wipe the entered manager PIN.
    /// </summary>
    private void CancelUnlock() { _showUnlock = false; _unlockPin = ""; _errorMessage = null; }

    private void UnlockDay()
    {
        // Empty input or any non-digit text, such as "12a", fails here before the engine is
        // called.
        if (!int.TryParse(_unlockPin, out var pin)) { _errorMessage = "Invalid PIN"; return; }
        // On success, refreshing the lock state lets `_dayClosed` turn false, which re-enables
        // self checkout and removes the banner.
        if (Engine.EodUnlockDay(_businessDate, pin))
        {
            _errorMessage = null;
            CancelUnlock();
            RefreshLockState();
        }
        else
        {
            var err = Engine.GetLastError();
            // The engine's own error text is preferred. The generic message appears only when the
            // engine reports nothing.
            _errorMessage = string.IsNullOrWhiteSpace(err) ? "Could not unlock the day." : err;
            // Clears the manager PIN after a failure so it must be typed again.
            _unlockPin = "";
        }
    }

    /// <summary>
    /// Splits the digits as year, month, day and prints month/day/year. For example, 12345678 gives
    /// month 123456 % 100 = 56, day 78 and year 1234, producing "56/78/1234".
    /// </summary>
    private static string FormatDate(int d) =>
        d <= 0 ? "—" : $"{(d / 100) % 100:D2}/{d % 100:D2}/{d / 10000}";

    private void AppendDigit(int digit)
    {
        // Eight digits at most means the value is no more than 99,999,999, so the later
        // `int.TryParse` cannot overflow.
        if (_pin.Length < 8)
        {
            _pin += digit.ToString();
            _errorMessage = null;
        }
    }

    private void Clear()
    {
        _pin = "";
        _errorMessage = null;
    }

    private async Task Submit()
    {
        // The empty case is checked first to give a prompt rather than an "Invalid PIN" error.
        if (string.IsNullOrEmpty(_pin))
        {
            _errorMessage = "Please enter your PIN";
            return;
        }

        // Initialization is repeated before login, since the attempt in `OnInitializedAsync` may
        // have failed silently.
        try { await Engine.InitializeAsync(); } catch { }

        // Leading zeros are dropped by parsing, so "0012" and "12" reach the engine as the same
        // number.
        if (!int.TryParse(_pin, out var pin))
        {
            _errorMessage = "Invalid PIN";
            _pin = "";
            return;
        }

        // A null result means the login failed. Otherwise `employee.Value.Id` is used below for
        // the clock-in check.
        var employee = Engine.EmployeeLogin(pin);
        if (employee is null)
        {
            var err = Engine.GetLastError();
            _errorMessage = string.IsNullOrWhiteSpace(err) ? "Invalid PIN. Try again." : err;
            _pin = "";
            // The lock state is reread after a failed login so the closed-day banner and the
            // self-checkout button match the engine's state.
            RefreshLockState();
            return;
        }

        // The session mode is set and listeners are notified before navigating, so the target page
        // sees employee mode.
        Session.SetMode(PosMode.Employee);
        Session.NotifyLoginChanged();

        // Clock-out mode takes priority over every other route and is reset so the next login
        // routes normally.
        if (_clockOutOnly)
        {
            _clockOutOnly = false;
            Navigation.NavigateTo("/TimeClock?mode=out", forceLoad: false);
            return;
        }

        // Users allowed to clock in who are not yet clocked in go to clock-in. Everyone else goes
        // straight to the menu.
        if (Engine.CheckPermission("can_clock_in_out") &&
            !Engine.IsClockedIn(employee.Value.Id))
        {
            Navigation.NavigateTo("/TimeClock?mode=in", forceLoad: false);
            return;
        }

        Navigation.NavigateTo("/PosMenu", forceLoad: false);
    }

    private async Task EnterSelfCheckout()
    {
        try { await Engine.InitializeAsync(); } catch { }
        // Null means the session did not start. The message appends the engine's last error text,
        // which may be empty.
        if (Engine.BeginSelfCheckout() is null)
        {
            _errorMessage = "Self-checkout unavailable: " + Engine.GetLastError();
            return;
        }
        // Uses the same session steps as an employee login, but with self-checkout mode, then
        // opens the menu.
        Session.SetMode(PosMode.SelfCheckout);
        Session.NotifyLoginChanged();
        Navigation.NavigateTo("/PosMenu", forceLoad: false);
    }
}
