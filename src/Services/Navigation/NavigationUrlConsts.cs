/*
 * Holds the route names for the app's pages as string constants. Index is the root path, and every
 * other constant gets its value from nameof.
 */
namespace GarmeTo.POS.Services.Navigation;

public static class NavigationUrlConsts
{
    /// <summary>
    /// This is the only value that is an absolute path; every other value is a bare word with no
    /// leading slash.
    /// </summary>
    public const string Index = "/";
    /// <summary>
    /// nameof yields the bare identifier, so the value here is "Login". Renaming the constant
    /// silently changes the route string.
    /// </summary>
    public const string Login = nameof(Login);
    public const string Welcome = nameof(Welcome);
    public const string DataLocked = nameof(DataLocked);
    public const string TimeClock = nameof(TimeClock);
    public const string TimeClockAdmin = nameof(TimeClockAdmin);

    public const string Dashboard = nameof(Dashboard);
    public const string Tickets = nameof(Tickets);
    public const string FutureOrders = nameof(FutureOrders);
    public const string Payments = nameof(Payments);
    /// <summary>
    /// GarmeTo here is this constant, not the namespace, so references inside this class resolve
    /// to the page route.
    /// </summary>
    public const string GarmeTo = nameof(GarmeTo);
    public const string CashDrawer = nameof(CashDrawer);
    public const string MenuItems = nameof(MenuItems);
    public const string PosMenu = nameof(PosMenu);
    public const string Settings = nameof(Settings);
    public const string RegisterSetup = nameof(RegisterSetup);
    public const string PrinterSetup = nameof(PrinterSetup);
    public const string KmsSetup = nameof(KmsSetup);
    public const string EndOfDay = nameof(EndOfDay);
    public const string Reports = nameof(Reports);
    public const string TableMap = nameof(TableMap);
    public const string Tips = nameof(Tips);
    public const string Tabs = nameof(Tabs);
    public const string Customers = nameof(Customers);
    public const string Kitchen = nameof(Kitchen);
    /// <summary>
    /// Being const, each value is copied into the code that references it at compile time, so a
    /// caller keeps the old string until that code is rebuilt.
    /// </summary>
    public const string Help = nameof(Help);
}
