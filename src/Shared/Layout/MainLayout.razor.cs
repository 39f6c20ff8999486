/*
 * The root layout for the till. On initialization it subscribes to page-header, session,
 * exit-request and licence events, and each of these re-renders through
 * InvokeAsync(StateHasChanged). It also sets the body attributes through JS and starts the sync
 * service and the held-order releaser. After the first render it initializes the JS menu and arms
 * a JS idle countdown, which calls back into OnIdleWarning, OnIdleClear and OnIdleTimeout through
 * a DotNetObjectReference. The idle limit comes from engine config and is re-sent to JS whenever
 * the session changes. DisposeAsync removes the releaser, header and exit-request handlers and
 * stops the JS watch before releasing that reference.
 */
using GarmeTo.POS.Models.NavigationMenu;
using GarmeTo.POS.Pages;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Licensing;
using GarmeTo.POS.Services.Navigation;
using GarmeTo.POS.Services.Sync;
using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Maui.Devices;

namespace GarmeTo.POS.Shared.Layout
{

    public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
    {

        #region Injected services

        [Inject] protected NavigationManager NavigationManager { get; set; } = default!;

        [Inject] protected IJSRuntime JS { get; set; } = default!;

        [Inject] protected UserDialogsService UserDialogsService { get; set; } = default!;

        [Inject] protected INavigationService NavigationService { get; set; } = default!;

        [Inject] protected DomManipulatorService DomManipulatorService { get; set; } = default!;

        [Inject] protected PosEngine Engine { get; set; } = default!;

        [Inject] protected BackofficeSyncService SyncService { get; set; } = default!;

        [Inject] protected FutureOrderReleaser FutureReleaser { get; set; } = default!;

        [Inject] protected LicenceService Licence { get; set; } = default!;

        #endregion

        #region Page header metadata

        [Inject] protected PageHeaderService PageHeader { get; set; } = default!;

        /// <summary>
        /// The header service can raise this off the renderer's context, so the re-render goes
        /// through InvokeAsync rather than calling StateHasChanged directly.
        /// </summary>
        private void OnScreenNameChanged(object? sender, EventArgs e) =>
            InvokeAsync(StateHasChanged);

        #endregion

        #region Self-checkout / navigation services

        [Inject] protected PosSessionService Session { get; set; } = default!;
        [Inject] protected IMenuProvider MenuProvider { get; set; } = default!;

        #endregion

        #region Exit approval

        [Inject] protected TillWindowService TillWindow { get; set; } = default!;

        /// <summary>The operator asked to close the window; closing is a gated act
        /// (<c>level:8</c>).</summary>
        private void OnExitRequested()
        {
            // This flag drives the approval dialog. The request can arrive from the window service
            // outside a UI event, which is why it re-renders explicitly.
            _showExitApproval = true;
            InvokeAsync(StateHasChanged);
        }

        private bool _showExitApproval;

        private void ExitApproved(int managerId)
        {
            // The dialog flag is cleared before the window is told to exit.
            _showExitApproval = false;
            TillWindow.Exit();
        }

        private void ExitCancelled() => _showExitApproval = false;

        #endregion

        #region Component state

        private bool IsInitialized { get; set; }

        private List<NavigationMenuItem> NavItems { get; set; } = new();

        #endregion

        #region Navigation popup (replaces the menu rail)

        private bool NavOpen { get; set; }

        private void ToggleNav() => NavOpen = !NavOpen;

        private void CloseNav() => NavOpen = false;

        private void GoTo(string? url)
        {
            // The popup closes even for a blank url, so an entry without a target just dismisses
            // the menu.
            NavOpen = false;
            if (!string.IsNullOrWhiteSpace(url))
                NavigationManager.NavigateTo(url);
        }

        #endregion

        #region Current user / store identity (header + navigation)

        /// <summary>
        /// The engine is asked again on every read, with no cached value, so the header and the
        /// idle checks always see the current login.
        /// </summary>
        private InteropEmployeeInfo? CurrentEmployee => Engine.GetCurrentEmployee();

        /// <summary>The licence notice over every page: shown for any state
        /// other than a valid licence or the unset state.</summary>
        private string? LicenceBanner => Licence.State switch
        {
            LicenceState.Valid => null,
            var state when state == default => null,
            _ => Licence.StateMessage,
        };

        /// <summary>
        /// Only the Grace state gets the warning style. Every other state that reaches the banner
        /// gets the danger style.
        /// </summary>
        private string LicenceBannerClass =>
            Licence.State == LicenceState.Grace ? "alert-warning" : "alert-danger";

        /// <summary>The tenant's shop name, the way the account knows it; the
        /// product name until the till is enrolled.</summary>
        private string StoreName
        {
            get
            {
                var identity = Engine.GetIdentity();
                // The tenant name is used only when the till is enrolled and the name is not
                // blank. For example, "  Corner Shop " becomes "Corner Shop".
                return identity is { IsEnrolled: true } && !string.IsNullOrWhiteSpace(identity.Value.TenantName)
                    ? identity.Value.TenantName!.Trim()
                    : "GarmeTo POS";
            }
        }

        #endregion

        #region Lifecycle

        protected override async Task OnInitializedAsync()
        {
            PageHeader.ScreenNameChanged += OnScreenNameChanged;

            // The dialog and navigation services are given this layout's JS runtime and
            // NavigationManager before any page can use them.
            UserDialogsService.Initialize(JS);
            NavigationService.Initialize(NavigationManager);

            NavItems = MenuProvider.GetMenuItems();

            // When the session changes, the menu is rebuilt and the idle limit is re-sent to JS
            // without awaiting. RefreshIdleLimitAsync swallows JSException.
            Session.OnSessionChanged += (_, _) =>
            {
                NavItems = MenuProvider.GetMenuItems();
                _ = RefreshIdleLimitAsync();
                InvokeAsync(StateHasChanged);
            };

            await SetLayout();

            TillWindow.ExitRequested += OnExitRequested;

            // The licence is evaluated once up front. After that, Changed re-renders the banner.
            Licence.Evaluate();
            Licence.Changed += () => InvokeAsync(StateHasChanged);

            SyncService.Start();
            // The Released handler is attached before Start, so a notice raised as soon as the
            // releaser starts is not missed.
            FutureReleaser.Released += OnFutureReleased;
            FutureReleaser.Start();

            // This is set only after every awaited setup step has finished.
            IsInitialized = true;
        }

        private readonly List<FutureOrderReleaser.Notice> _futureNotices = new();

        /// <summary>An order released from a held order: a notice naming it.
        /// Late ones stay until the operator taps them away; the rest clear
        /// after 20 seconds.</summary>
        private void OnFutureReleased(FutureOrderReleaser.Notice n)
        {
            // The work runs on the renderer's dispatcher, so list changes and re-renders stay on
            // one context. For example, a non-late notice added at t=0 is removed at t=20s, while
            // a late one stays until DismissFutureNotice removes it.
            _ = InvokeAsync(async () =>
            {
                _futureNotices.Add(n);
                StateHasChanged();
                if (n.Late) return; // late ones stay until dismissed
                await Task.Delay(TimeSpan.FromSeconds(20));
                // If the operator already dismissed the notice, Remove simply returns false.
                _futureNotices.Remove(n);
                StateHasChanged();
            });
        }

        private void DismissFutureNotice(FutureOrderReleaser.Notice n)
        {
            // Removing a notice the timer already cleared is a no-op.
            _futureNotices.Remove(n);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // This block runs only on the first render and waits briefly before initializing
                // the menu script.
                await Task.Delay(200); // Small buffer to ensure styles load
                await JS.InvokeVoidAsync("KTMenu.init");

                // Idle warning handshake (see OnIdleWarning). DotNet ref must
                // live until the JS side stops.
                await ArmIdleWatchAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            FutureReleaser.Released -= OnFutureReleased;
            PageHeader.ScreenNameChanged -= OnScreenNameChanged;
            TillWindow.ExitRequested -= OnExitRequested;
            // The JS side may already be gone during teardown, so any failure is ignored. The
            // watch is stopped before the reference is disposed so JS stops calling into this
            // instance.
            try { await JS.InvokeVoidAsync("IdleWatch.stop"); } catch { }
            _idleRef?.Dispose();
        }

        #endregion

        private async Task SetLayout()
        {
            // Existing body attributes are cleared first so no leftovers survive alongside the new
            // ones.
            await DomManipulatorService.ClearAllAttributes(JS, "body");

            await DomManipulatorService.SetAttribute(JS, "body", "id", "kt_app_body");
            await DomManipulatorService.SetAttribute(JS, "body", "data-kt-app-layout", "light-sidebar");
            await DomManipulatorService.SetAttribute(JS, "body", "data-kt-app-toolbar-enabled", "true");
            await DomManipulatorService.SetAttribute(JS, "body", "class", "app-default");
        }

        // ============================================================
        // Idle auto-logoff.
        // ============================================================

        /// <summary>JSInvokable: the JS countdown has crossed into the warning
        /// window. Carries seconds remaining; only staff screens show it --
        /// the self-checkout welcome/survey legitimately sits idle.</summary>
        [JSInvokable]
        public Task OnIdleWarning(int secondsLeft)
        {
            // On screens where idle does not apply, -1 keeps the warning strip hidden even while
            // JS counts down.
            _idleLeft = IdleAppliesHere ? secondsLeft : -1;
            return InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public Task OnIdleClear(int _)
        {
            // This re-renders only if a warning was actually showing.
            if (_idleLeft < 0) return Task.CompletedTask;
            _idleLeft = -1;
            return InvokeAsync(StateHasChanged);
        }

        [JSInvokable]
        public Task OnIdleTimeout(int idleSeconds)
        {
            _idleLeft = -1;
            // On excluded screens a timeout only clears the strip; no one is logged out.
            if (!IdleAppliesHere)
                return InvokeAsync(StateHasChanged);
            // The employee is logged out in the engine before the login page is shown.
            Engine.EmployeeLogout();
            NavigationManager.NavigateTo("/Login");
            return InvokeAsync(StateHasChanged);
        }

        private async Task ArmIdleWatchAsync()
        {
            // ??= creates the reference once and reuses it on any later call.
            _idleRef ??= DotNetObjectReference.Create(this);
            // Only JSException is swallowed, for example when IdleWatch is not present. Other
            // exceptions propagate.
            try { await JS.InvokeVoidAsync("IdleWatch.start", _idleRef, IdleSeconds); }
            catch (JSException) { }
        }

        private async Task RefreshIdleLimitAsync()
        {
            try { await JS.InvokeVoidAsync("IdleWatch.setLimit", IdleSeconds); }
            catch (JSException) { }
        }

        public const string IdleConfigKey = "idle_logoff_seconds";

        /// <summary>
        /// The default is 180 seconds on Android and 60 seconds elsewhere.
        /// </summary>
        public static int DefaultIdleSeconds =>
            DeviceInfo.Platform == DevicePlatform.Android ? 3 * 60 : 60;

        /// <summary>
        /// A config value of "300" gives 300 and "-5" gives 0. A missing or non-numeric value falls
        /// back to DefaultIdleSeconds.
        /// </summary>
        public int IdleSeconds =>
            int.TryParse(Engine.GetConfig(IdleConfigKey), out var seconds)
                ? Math.Max(0, seconds)
                : DefaultIdleSeconds;

        /// <summary>The idle countdown exists so a till with a logged-in cashier
        /// on it doesn't sit logged in forever -- nothing else. It counts down
        /// ONLY while a cashier is on a till screen: on the login page there's
        /// no one to log out; on the self-checkout welcome/survey nothing is
        /// wrong with idle.</summary>
        private bool IdleAppliesHere
        {
            get
            {
                if (CurrentEmployee == null || Session.IsSelfCheckout)
                    return false;
                // The path is normalized before matching. For example, ".../Login/" becomes
                // "/login" and the site root "/" becomes "", which is excluded too. The query
                // string is not part of AbsolutePath.
                var path = new Uri(NavigationManager.Uri).AbsolutePath.TrimEnd('/').ToLowerInvariant();
                return path is not ("/login" or "/welcome" or "/timeclock" or "" or "/index");
            }
        }

        /// <summary>Seconds remaining in the JS countdown; -1 = no warning
        /// showing. Drives the warning strip.</summary>
        private int _idleLeft = -1;
        private DotNetObjectReference<MainLayout>? _idleRef;

        private void ExitSelfCheckout()
        {
            Engine.EmployeeLogout();
            // The mode is switched back to Employee after logout, so the login page and menu leave
            // self-checkout.
            Session.SetMode(PosMode.Employee);
            NavigationManager.NavigateTo("/Login", false, false);
        }

        private void Logout()
        {
            var emp = Engine.GetCurrentEmployee();
            // A clocked-in employee allowed to clock in and out is sent to the time clock in out
            // mode instead. EmployeeLogout is not called on that path.
            if (emp != null && Engine.CheckPermission("can_clock_in_out") && Engine.IsClockedIn(emp.Value.Id))
            {
                // Clocked in: punch out first.
                NavigationManager.NavigateTo("/TimeClock?mode=out", false, false);
                return;
            }
            Engine.EmployeeLogout();
            NavigationManager.NavigateTo("/Login", false, false);
        }
    }
}
