using System.Threading.Tasks;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Licensing;
using GarmeTo.POS.Services.Navigation;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Pages
{
    /// <summary>
    /// Entry gate. Order matters: the engine is initialised, then the lock is checked,
    /// then the licence, then the user.
    /// </summary>
    [Route("/")]
    public class Index : ComponentBase
    {
        /// <summary>
        /// Licence is only used here to decide whether the welcome screen is still pending.
        /// </summary>
        [Inject] private LicenceService Licence { get; set; } = default!;
        [Inject] private PosEngine Engine { get; set; } = default!;
        [Inject] private INavigationService NavigationService { get; set; } = default!;
        protected override async Task OnInitializedAsync()
        {
            // Initialise before anything else - the checks below need the engine ready.
            try { await Engine.InitializeAsync(); }
            catch { /* locked database - IsLocked is handled below */ }

            // Locked data goes to its own screen before anything else runs.
            if (Engine.IsLocked)
            {
                // Returning straight away keeps a locked store from going on to the welcome or
                // sign-in checks.
                NavigationService.NavigateTo("DataLocked");
                return;
            }

            // This is checked before looking for a signed-in employee, so an unfinished setup wins
            // even if someone is still signed in.
            if (Welcome.IsPending(Engine, Licence))
            {
                NavigationService.NavigateTo("Welcome");
                return;
            }

            // Someone still signed in goes straight to the till; otherwise the PIN screen.
            if (Engine.GetCurrentEmployee() != null)
                NavigationService.NavigateTo("PosMenu");
            else
                NavigationService.NavigateTo("Login");
        }
    }
}
