/*
 * Navigation contract: Initialize hands over a NavigationManager, and NavigateTo takes a URI with
 * force-load and history-replace flags.
 */
namespace GarmeTo.POS.Services.Navigation;

using Microsoft.AspNetCore.Components;

public interface INavigationService
{
	void Initialize(NavigationManager navigationManager);
	void NavigateTo(string uri, bool forceLoad = false, bool replace = false);
}
