using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Services.Licensing;
using GarmeTo.POS.Services.Navigation;
using GarmeTo.POS.Services.Sync;
using GarmeTo.POS.Services.UI;
using GarmeTo.POS.Services.Interop;
using Microsoft.Extensions.DependencyInjection;

namespace GarmeTo.POS;

/// <summary>
/// Shared service registration entry point. MauiProgram.cs calls this
/// once at startup.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Register every service the POS needs (singletons for long-lived
    /// state, transients for per-call services).
    /// </summary>
    public static IServiceCollection AddCosmicServices(this IServiceCollection services)
    {
        // ──────────── singletons (one per app process) ────────────
        services.AddSingleton(sp => new PosEngine(PosHome.DbPath));
        // Every service from here down is a singleton, one instance shared by every screen for the
        // life of the process.
        services.AddSingleton<PosSessionService>();
        services.AddSingleton<ReceiptService>();
        services.AddSingleton<FutureOrderService>();
        services.AddSingleton<FutureOrderReleaser>();

        // Backoffice sync
        services.AddSingleton<BackofficeSyncService>();

        // Payment terminals
        services.AddSingleton<StripeTerminalClient>();
        // Both terminal clients stay registered as concrete types so the router can hold one of
        // each.
        services.AddSingleton<ValorConnectClient>();
        // Screens ask for ICardTerminal and get the router, never a terminal client directly.
        services.AddSingleton<ICardTerminal, CardTerminalRouter>();

        // Tabs
        services.AddSingleton<TabService>();

        // Licence check
        services.AddSingleton<LicenceService>();

        // ──────────── navigation ────────────
        services.AddSingleton<NavigationService>();
        // The interface resolves to the same singleton as the concrete type, so both names share
        // one navigation state.
        services.AddSingleton<INavigationService>(sp => sp.GetRequiredService<NavigationService>());

        // Same pattern as navigation: one instance behind both the class and the interface.
        services.AddSingleton<MenuProvider>();
        services.AddSingleton<IMenuProvider>(sp => sp.GetRequiredService<MenuProvider>());

        services.AddSingleton<UserDialogsService>();
        // MauiProgram resolves this at window creation to attach the native window.
        services.AddSingleton<TillWindowService>();
        services.AddSingleton<PageHeaderService>();
        services.AddSingleton<LanguageService>();

        // ──────────── transient (per call) ────────────
        services.AddTransient<ModalManagerService>();
        // These are transient, so each resolve gets a new instance that keeps no state between
        // calls.
        services.AddTransient<DomManipulatorService>();

        // Returns the collection so calls can be chained.
        return services;
    }
}
