/*
 * Builds the navigation menu from the menu provider, and rebuilds and re-renders it whenever the
 * language or the session changes. After the first render it starts the page's JavaScript menu,
 * drawer, scroll, app and sidebar scripts.
 */
using GarmeTo.POS.Models.NavigationMenu;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Navigation;
using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Shared;

public partial class NavMenu
{
    #region Injections

    [Inject] protected IJSRuntime JS { get; set; }
    [Inject] protected IMenuProvider MenuProvider { get; set; }
    [Inject] protected LanguageService LanguageService { get; set; }
    [Inject] protected PosSessionService Session { get; set; }

    #endregion

    protected List<NavigationMenuItem> MenuItems = new();

    protected override void OnInitialized()
    {
        MenuItems = MenuProvider.GetMenuItems();

        // subscribe once; no await 
        LanguageService.OnLanguageChanged += (_, __) =>
        {
            MenuItems = MenuProvider.GetMenuItems();
            // InvokeAsync is used because the event may be raised off the renderer's context; its
            // task is not awaited.
            InvokeAsync(StateHasChanged);
        };

        Session.OnSessionChanged += (_, __) =>
        {
            MenuItems = MenuProvider.GetMenuItems();
            InvokeAsync(StateHasChanged);
        };
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Waits half a second before the JavaScript init calls, which run only on the first
            // render.
            await Task.Delay(500);
            await JS.InvokeVoidAsync("KTMenu.init");
            await JS.InvokeVoidAsync("KTDrawer.init");
            await JS.InvokeVoidAsync("KTScroll.init");
            await JS.InvokeVoidAsync("KTApp.init");
            await JS.InvokeVoidAsync("KTAppSidebar.init");
        }
    }
}
