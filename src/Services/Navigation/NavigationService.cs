/*
 * Wraps a Blazor NavigationManager that must be supplied through Initialize before NavigateTo is
 * used, then forwards each navigation request with its flags unchanged.
 */
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Services.Navigation
{
    public class NavigationService : INavigationService
    {
        private NavigationManager _navigationManager;
        public void Initialize(NavigationManager navigationManager)
        {
            _navigationManager = navigationManager;
        }

        public void NavigateTo(string uri, bool forceLoad = false, bool replace = false)
        {
            _navigationManager.NavigateTo(uri, forceLoad, replace);
        }
    }
}
