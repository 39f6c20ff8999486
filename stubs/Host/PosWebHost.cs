// Part of the Host, the stand-in for the WinUI head and WebView2 that starts the till on this machine.
using System.Globalization;
using GarmeTo.POS.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.FileProviders;
using Microsoft.Maui.Dispatching;

namespace GarmeTo.POS.Host;

/// <summary>
/// Builds the web host that does the WinUI head's and WebView2's part: it creates the MauiApp and
/// its window as the platform would, finds MainPage's BlazorWebView and serves its host page and
/// root components as interactive server components. The app's singletons stay the MauiApp's.
/// </summary>
public static class PosWebHost
{
    public static WebApplication Build(string[] args)
    {
        // The till formats money in the PC's culture; a machine with none set gets the en-US one.
        if (CultureInfo.CurrentCulture.Name.Length == 0)
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = new("en-US");
        DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
        HeadlessEssentials.Install(PosHome.Directory);

        var mauiApp = MauiProgram.CreateMauiApp();
        var application = mauiApp.Services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new HeadlessPlatformApplication(mauiApp.Services, application);
        var context = new MauiContext(mauiApp.Services);
        var window = (Window)application.CreateWindow(new ActivationState(context));
        var webView = ((IVisualTreeElement)window.Page!).GetVisualTreeDescendants()
            .OfType<BlazorWebView>().Single();
        // The WinUI head's window-created hook: the till window service takes the native window.
        var nativeWindow = new Microsoft.UI.Xaml.Window();
        mauiApp.Services.GetService<GarmeTo.POS.Services.UI.TillWindowService>()?.Attach(nativeWindow);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(PosWebHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseStaticWebAssets();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<IHostLifetime>(sp =>
            new WindowCloseLifetime(nativeWindow.AppWindow, sp.GetRequiredService<IHostApplicationLifetime>()));
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddServicesOf(
            mauiApp.Services.GetRequiredService<BlazorWebViewServices>().Services, mauiApp.Services);
        builder.Services.AddSingleton(sp => HostPageModel.Load(webView, sp.GetRequiredService<IWebHostEnvironment>()));

        var app = builder.Build();
        // Application.Quit (the till's Exit) reaches the platform through the app's handler.
        ((Application)application).Handler = new HeadlessApplicationHandler(context, app.Lifetime.StopApplication);

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "Theme")),
            RequestPath = "/assets",
        });
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<HostDocument>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(webView.RootComponents.Select(r => r.ComponentType!.Assembly).Distinct().ToArray());
        return app;
    }
}
