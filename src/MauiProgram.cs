using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components.WebView.Maui;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Services.Licensing;
using GarmeTo.POS.Services.Navigation;
using GarmeTo.POS.Services.Sync;
using GarmeTo.POS.Services.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;

#if WINDOWS
using Microsoft.UI.Xaml;
#endif

namespace GarmeTo.POS;

/// <summary>
/// MAUI entry point. Prepares the POS home, registers the Blazor WebView and
/// the POS services, and hooks the Windows window-created event.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        PosHome.Prepare();

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });


        // Blazor + the POS services.
        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddCosmicServices();

#if WINDOWS
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddWindows(windows => windows
                .OnWindowCreated(window =>
                {
                    // window is the native UI.Xaml.Window. Attach it to the
                    // till window service when the service is registered.
                    IPlatformApplication.Current?.Services.GetService<GarmeTo.POS.Services.UI.TillWindowService>()
                        ?.Attach(window);
                }));
        });
#endif


        return builder.Build();
    }
}
