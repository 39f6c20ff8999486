/*
 * Builds the sidebar navigation list for the current session from engine configuration, security
 * level and permissions. A self-checkout kiosk gets a single POS Menu entry. Otherwise, pages the
 * configured function menu already reaches are collected into a set once per call, and the
 * remaining entries are appended in a fixed order, each behind its own feature or permission
 * check.
 */
using GarmeTo.POS.Models.NavigationMenu;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Navigation;

public class MenuProvider : IMenuProvider
{
    private readonly PosSessionService _session;
    private readonly PosEngine _engine;

    public MenuProvider(PosSessionService session, PosEngine engine)
    {
        _session = session;
        _engine = engine;
    }

    /// <summary>
    /// A feature counts as enabled for any configured value other than "0", so only an explicit "0"
    /// switches it off.
    /// </summary>
    private bool IsFeatureEnabled(string key) => _engine.GetConfig(key) != "0";

    public List<NavigationMenuItem> GetMenuItems()
    {
        // Self-checkout kiosk: unless the selfcheckout_show_sidebar override is on,
        // the kiosk sees only a single "POS Menu" button -- no other navigation at all.
        if (_session.IsSelfCheckout && _engine.GetConfig("selfcheckout_show_sidebar") != "1")
        {
            return new List<NavigationMenuItem>
            {
                new() { Title = "POS Menu", Icon = "fa-solid fa-grip", NavigationUrl = "PosMenu" },
            };
        }

        // Pages already reachable from the configured function menu are omitted from
        // the sidebar so none appears twice.
        int functionsMenu = _engine.GetConfigInt("functions_menu", 10000);
        // The button lookup runs only for a positive menu number, so 0 or a negative value
        // disables the function menu entirely; 10000 is the fallback passed to GetConfigInt.
        bool hasMenu = functionsMenu > 0 && _engine.GetMenuButtons(functionsMenu).Count > 0;
        // The future-orders and reports flags that gate the sidebar entries are passed on, so
        // reachability is judged with the same features. Without a menu the set is empty and every
        // page stays in the sidebar.
        HashSet<string> inFunctions = hasMenu
            ? LegacyFunctions.ReachablePages(_engine, functionsMenu,
                futureOrders: IsFeatureEnabled("feature_future_orders"),
                menuItems: IsFeatureEnabled("feature_reports"))
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // True when a route is not reachable from the function menu; e.g. if the menu reaches
        // "Tickets", Here("Tickets") is false and that entry is skipped.
        bool Here(string route) => !inFunctions.Contains(route);

        var items = new List<NavigationMenuItem>
        {
            new() { Title = "Dashboard", Icon = "fa-solid fa-chart-line", NavigationUrl = "Dashboard" },
        };

        if (Here("Tickets"))
        {
            items.Add(new() { Title = "Tickets", Icon = "fa-solid fa-receipt", NavigationUrl = "Tickets" });
        }

        if (IsFeatureEnabled("feature_tables"))
        {
            items.Add(new() { Title = "Tables", Icon = "fa-solid fa-chair", NavigationUrl = "TableMap" });
        }

        // Tips gets its own sidebar entry only in receipt tip mode.
        if (_engine.TipMode == "receipt")
        {
            items.Add(new() { Title = "Tips", Icon = "fa-solid fa-hand-holding-dollar", NavigationUrl = "Tips" });
        }

        // Unlike the other feature checks, tabs are opt-in: only an exact "1" shows the entry.
        if (_engine.GetConfig("feature_tabs") == "1")
        {
            items.Add(new() { Title = "Tabs", Icon = "fa-solid fa-martini-glass", NavigationUrl = "Tabs" });
        }

        // KMS is dropped if the menu reaches either the "Kms" or the "Kitchen" route.
        if (IsFeatureEnabled("feature_kitchen") && Here("Kms") && Here("Kitchen"))
        {
            items.Add(new() { Title = "KMS", Icon = "fa-solid fa-fire-burner", NavigationUrl = "Kitchen" });
        }

        if (IsFeatureEnabled("feature_future_orders") && Here("FutureOrders"))
        {
            items.Add(new() { Title = "Future Orders", Icon = "fa-solid fa-calendar-check", NavigationUrl = "FutureOrders" });
        }

        // Payments, Customers and POS Menu appear in every non-kiosk sidebar, whatever the
        // function menu contains.
        items.Add(new() { Title = "Payments", Icon = "fa-solid fa-credit-card", NavigationUrl = "Payments" });
        items.Add(new() { Title = "Customers", Icon = "fa-solid fa-users", NavigationUrl = "Customers" });
        items.Add(new() { Title = "POS Menu", Icon = "fa-solid fa-grip", NavigationUrl = "PosMenu" });

        // The configured function menu itself.
        if (hasMenu)
        {
            // Opens the POS menu page on the configured menu, e.g. "PosMenu?menu=10000" with the
            // fallback number.
            items.Add(new() { Title = "Functions", Icon = "fa-solid fa-screwdriver-wrench", NavigationUrl = $"PosMenu?menu={functionsMenu}" });
        }

        // Cash-box items need security level 6 and the garmeto feature.
        if (_engine.HasSecurityLevel(6) && IsFeatureEnabled("feature_garmeto"))
        {
            if (Here("CashDrawer"))
            {
                items.Add(new() { Title = "Cash Drawer", Icon = "fa-solid fa-vault", NavigationUrl = "CashDrawer" });
            }

            // GarmeTo ignores the function menu and shows whenever level 6 and the feature
            // allow it.
            items.Add(new() { Title = "GarmeTo", Icon = "fa-solid fa-cash-register", NavigationUrl = "GarmeTo" });
        }

        if (_engine.HasSecurityLevel(6) && IsFeatureEnabled("feature_eod") && Here("EndOfDay"))
        {
            items.Add(new() { Title = "End of Day", Icon = "fa-solid fa-moon", NavigationUrl = "EndOfDay" });
        }

        // Time Clock needs only level 6, with no feature flag.
        if (_engine.HasSecurityLevel(6) && Here("TimeClockAdmin"))
        {
            items.Add(new() { Title = "Time Clock", Icon = "fa-solid fa-clock", NavigationUrl = "TimeClockAdmin" });
        }

        // Reports and Menu Items both need the report permission and the reports feature, then
        // each is checked separately against the function menu.
        if (_engine.CheckPermission("can_view_reports") && IsFeatureEnabled("feature_reports"))
        {
            if (Here("Reports"))
            {
                items.Add(new() { Title = "Reports", Icon = "fa-solid fa-chart-bar", NavigationUrl = "Reports" });
            }
            if (Here("MenuItems"))
            {
                items.Add(new() { Title = "Menu Items", Icon = "fa-solid fa-utensils", NavigationUrl = "MenuItems" });
            }
        }

        items.Add(new() { Title = "Settings", Icon = "fa-solid fa-cog", NavigationUrl = "Settings" });
        if (Here("RegisterSetup"))
        {
            items.Add(new() { Title = "Register Setup", Icon = "fa-solid fa-cash-register", NavigationUrl = "RegisterSetup" });
        }

        if (Here("PrinterSetup"))
        {
            items.Add(new() { Title = "Printer Setup", Icon = "fa-solid fa-print", NavigationUrl = "PrinterSetup" });
        }

        // Kitchen Setup depends only on multi-register mode and is never hidden by the function
        // menu.
        if (_engine.IsMultiRegister)
        {
            items.Add(new() { Title = "Kitchen Setup", Icon = "fa-solid fa-kitchen-set", NavigationUrl = "KmsSetup" });
        }

        items.Add(new() { Title = "Help", Icon = "fa-solid fa-circle-question", NavigationUrl = "Help" });
        return items;
    }
}
