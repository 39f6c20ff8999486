using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Navigation;

/// <summary>
/// The wiring between the legacy action ids stored on menu Function buttons
/// and the MAUI screens they mean now: a legacy id on the left, what it was
/// replaced by on the right.
///
/// A button whose action is missing from the table resolves to nothing.
/// </summary>
public static class LegacyFunctions
{
    /// <summary>
    /// Action ids of the Function buttons this program adds to menus itself.
    /// </summary>
    public const string FutureOrdersAction = "GarmeTo::future_orders";
    public const string MenuItemsAction = "GarmeTo::menu_items";
    public const string RegisterSetupAction = "GarmeTo::register_setup";
    public const string PrinterSetupAction = "GarmeTo::printer_setup";

    public enum Kind
    {
        /// <summary>A MAUI page; <see cref="Target.Value"/> is its page id, with
        /// an optional query the page itself understands.</summary>
        Page,
        /// <summary>One of the Back Office's own pages.</summary>
        BackOffice,
        /// <summary>A single till action (<c>no_sale</c>, <c>logout</c>).</summary>
        TillAction,
        /// <summary>The old name was found and the feature behind it is not
        /// built.</summary>
        NotBuilt,
    }

    /// <summary>
    /// Note is free text shown alongside the target; it defaults to empty.
    /// </summary>
    public sealed record Target(Kind Kind, string Value, string Note = "");

    /// <summary>
    /// The lookup form of a legacy action string: trimmed, an "NG" prefix
    /// before a capital dropped from the module name, and lower-cased.
    /// </summary>
    public static string Key(string action) => Normalise(action);

    /// <summary>
    /// The dictionary's own comparer is case-insensitive, but Resolve never uses it for lookup: it
    /// walks every entry and compares normalised keys, so each entry must still be unique after
    /// normalising.
    /// </summary>
    private static readonly Dictionary<string, Target> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        // ---- Time clock -----------------------------------------------------
        ["ClockInOut::make_clock_in_out_screen"] = new(Kind.Page, "TimeClock?mode=in"),
        ["ClockInout::make_laborinfo_screen"] = new(Kind.Page, "TimeClockAdmin"),
        ["time_clock_maintenance::make_main_window"] = new(Kind.Page, "TimeClockAdmin"),

        // ---- People ---------------------------------------------------------
        ["ClockInOut::make_employee_options_screen"] = new(Kind.BackOffice, "Employees"),
        ["employee_maintenance::make_employee_maintenance_main_window"] = new(Kind.BackOffice, "Employees"),
        ["employee_warning::make_main_window"] = new(Kind.BackOffice, "Employees"),
        ["employee_terms::make_main_window"] = new(Kind.BackOffice, "Employees"),
        ["employee_loa::make_main_window"] = new(Kind.BackOffice, "Employees"),
        ["labor_schedule::make_labor_schedule_window"] = new(Kind.BackOffice, "Employees → Schedules"),
        ["EmployeeBanking::make_show_banks_screen"] = new(Kind.NotBuilt, "driver banking"),

        // ---- Till -----------------------------------------------------------
        ["EndOfDay::internal_eod_make_end_of_day_window"] = new(Kind.Page, "EndOfDay"),
        ["EndOfDay::eod_make_rerun_window"] = new(Kind.Page, "EndOfDay"),
        ["EndOfDay::unlock_order_entry"] = new(Kind.Page, "EndOfDay"),
        ["EndOfDay::internal_eod_make_repair_window"] = new(Kind.NotBuilt,
            "database repair; the engine checks its file on start"),
        ["Tender::show_money_counter"] = new(Kind.Page, "GarmeTo"),
        ["Tender::open_cash_drawer"] = new(Kind.TillAction, "no_sale"),
        ["OrderEntry::make_paid_in_screen"] = new(Kind.Page, "CashDrawer"),
        ["OrderEntry::make_paid_out_screen"] = new(Kind.Page, "CashDrawer"),
        ["OrderEntry::make_deposits_screen"] = new(Kind.Page, "CashDrawer"),

        // ---- Setup ----------------------------------------------------------
        ["RegMaint::make_registersetting_screen"] = new(Kind.Page, "RegisterSetup"),
        ["PrinterOverrideMaintenance::make_printer_override_maintenance_screen"] =
            new(Kind.Page, "PrinterSetup"),
        ["SystemStatus::create_system_status_window"] = new(Kind.Page, "PrinterSetup"),

        ["TableMaintenance::make_table_screen"] = new(Kind.BackOffice, "POS → Dining Room"),
        ["MapMaintenance::make_map_screen"] = new(Kind.NotBuilt, "delivery map"),
        ["MrdLabels::make_mrd_screen"] = new(Kind.NotBuilt, "MRD slip printing"),

        // ---- Orders and tickets ---------------------------------------------
        ["DiningOccasion::make_mainscreen_screen"] = new(Kind.Page, "PosMenu"),
        ["DiningOccasion::make_quick_addto_screen"] = new(Kind.Page, "Tickets"),
        ["DiningOccasion::make_quick_tender_screen"] = new(Kind.Page, "Tickets"),
        ["DisplayTickets::dtick_internal_make_display_tickets_screen"] = new(Kind.Page, "Tickets"),
        ["DisplayTickets::dtick_internal_make_display_ticket"] = new(Kind.Page, "Tickets"),
        ["ReviewTicketHistory::create_review_ticket_history_child"] = new(Kind.Page, "Tickets"),
        [FutureOrdersAction] = new(Kind.Page, "FutureOrders"),
        [MenuItemsAction] = new(Kind.Page, "MenuItems"),
        [RegisterSetupAction] = new(Kind.Page, "RegisterSetup"),
        [PrinterSetupAction] = new(Kind.Page, "PrinterSetup"),
        ["gift_card_entry::make_gift_card_balance_inquiry_screen"] = new(Kind.NotBuilt, "gift cards"),

        // ---- Reports --------------------------------------------------------
        ["ReportViewer::make_view_reports_screen"] = new(Kind.Page, "Reports"),
        ["DSReport::internal_run_quick_sales_report"] = new(Kind.Page, "Reports"),
        ["DrawerPullReport::make_register_activity_screen"] = new(Kind.Page, "Reports"),

        // ---- Delivery -------------------------------------------------------
        ["DispatchScreen::make_delivery_dispatch_screen"] = new(Kind.NotBuilt, "delivery dispatch"),
        ["DispatchScreen::make_driver_summary_screen"] = new(Kind.NotBuilt, "delivery dispatch"),
        ["Delivery::make_delivery_time_matrix_screen"] = new(Kind.NotBuilt, "delivery time matrix"),
        ["Quotetimes::make_cook_time_screen"] = new(Kind.Page, "PosMenu", "Cook Time is set on the ticket panel"),
        ["Quotetimes::make_delivery_time_screen"] = new(Kind.Page, "PosMenu", "Delivery Time is set on the ticket panel"),

        // ---- Call centre ----------------------------------------------------
        ["cscstatus::make_csc_info_screen"] = new(Kind.NotBuilt, "call-centre orders"),

        // ---- Kitchen --------------------------------------------------------
        ["kms_status_screen::make_kms_status_screen"] = new(Kind.Page, "Kms"),
        ["kms_configuration_screen::make_main_window"] = new(Kind.Page, "Kms"),

        // ---- Sign out / misc ------------------------------------------------
        ["Menuing::internal_make_framwork_restarter"] = new(Kind.TillAction, "logout"),
        ["html_viewer::make_html_viewer"] = new(Kind.BackOffice, "garmeto.example"),
        ["ShowCalculator::ShowCalculator"] = new(Kind.NotBuilt, "calculator"),
        ["ShowReportViewer.clsReportViewer"] = new(Kind.Page, "Reports"),
    };

    /// <summary>
    /// What a legacy action means now — or null when the table does not know it.
    /// </summary>
    public static Target? Resolve(string action)
    {
        // Null, empty and whitespace-only actions normalise to empty and resolve to nothing.
        string key = Normalise(action);
        if (key.Length == 0) return null;

        // Besides an exact match, a key of 40 or more characters also matches a table entry it is
        // the start of, so a long action cut short still resolves. Shorter keys must match
        // exactly, so that brief strings do not match many entries. The first entry in the table's
        // order wins.
        foreach (var (prefix, target) in Map)
            if (Normalise(prefix) is var p
                && (p == key || (key.Length >= 40 && p.StartsWith(key, StringComparison.OrdinalIgnoreCase))))
                return target;

        // An action naming the DSR viewer executable opens the reports page,
        // wherever that executable was installed.
        if (key.EndsWith("dsrviewer.exe", StringComparison.OrdinalIgnoreCase))
            return new Target(Kind.Page, "Reports");
        // Callers treat null as "no screen"; PageOf turns it into an empty page name.
        return null;
    }

    private static string Normalise(string action)
    {
        // A null action is treated as empty rather than throwing.
        string key = (action ?? "").Trim();
        if (key.Length == 0)
            return key;

        // "NGGeneral::make_delivery_time_matrix_screen" and
        // "General::make_delivery_time_matrix_screen" are the same screen: the
        // NG prefix is not part of the module name.
        int module = key.IndexOf("::", StringComparison.Ordinal);
        // A "::" at position 0 has no module name, so it is left as it is.
        if (module > 0)
        {
            // Only the first "::" splits; a tail holding another "::" is kept whole.
            string head = key[..module], tail = key[(module + 2)..];
            // The NG prefix is "NG" immediately before a capital ("NGEmployee").
            if (head.StartsWith("NG", StringComparison.OrdinalIgnoreCase) && head.Length > 2 && char.IsUpper(head[2]))
                head = head[2..];
            // The key is rebuilt with "::" so "NGEmployee::x" and "Employee::x" both become
            // "employee::x".
            key = head + "::" + tail;
        }

        // Lower-casing here lets normalised keys be compared with plain equality.
        return key.ToLowerInvariant();
    }

    /// <summary>
    /// The captions the setup pages' Function buttons show.
    /// </summary>
    private static readonly Dictionary<string, string> Captions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RegisterSetup"] = "Register Setup",
        ["PrinterSetup"] = "Printer Setup",
    };

    /// <summary>
    /// The Function buttons for a page: the buttons the menu defines, plus
    /// those this program adds beside them (Future Orders beside Tickets,
    /// Menu Items beside Reports, Register and Printer Setup beside each
    /// other). Setup buttons get their captions.
    /// </summary>
    public static List<InteropMenuInfo> WithAddedFunctions(List<InteropMenuInfo> buttons, bool futureOrders, bool menuItems)
    {
        // Pages are collected from the menu's own buttons only, so an added button cannot cause
        // another button to be added.
        var has = new HashSet<string>(buttons.Select(PageOf), StringComparer.OrdinalIgnoreCase);
        var result = new List<InteropMenuInfo>(buttons);

        // The button is added only when its partner page is present and the page itself is absent,
        // so calling this again on its own output adds no duplicates.
        if (futureOrders && has.Contains("Tickets") && !has.Contains("FutureOrders"))
            AddBeside("Tickets", "Future Orders", FutureOrdersAction, -10501);

        if (menuItems && has.Contains("Reports") && !has.Contains("MenuItems"))
            AddBeside("Reports", "Menu Items", MenuItemsAction, -10101);

        // Register Setup and Printer Setup each bring in the other; the negative ids keep the
        // added buttons apart from each other and from the menu's own ids.
        if (has.Contains("RegisterSetup") && !has.Contains("PrinterSetup"))
            AddBeside("RegisterSetup", Captions["PrinterSetup"], PrinterSetupAction, -10011);

        if (has.Contains("PrinterSetup") && !has.Contains("RegisterSetup"))
            AddBeside("PrinterSetup", Captions["RegisterSetup"], RegisterSetupAction, -10012);

        // Captions are set last, so the menu's own setup buttons get the standard caption too, not
        // just the added ones.
        for (int i = 0; i < result.Count; i++)
            if (Captions.TryGetValue(PageOf(result[i]), out string? caption))
                result[i] = result[i] with { Caption = caption };
        return result;

        void AddBeside(string beside, string caption, string action, int id)
        {
            // The added button is cloned from its partner, so it takes on that button's size,
            // colours and page; at least one partner exists because of the checks above.
            InteropMenuInfo besideButton = buttons
                .FirstOrDefault(b => string.Equals(PageOf(b), beside, StringComparison.OrdinalIgnoreCase));
            // With no Function button on the page, the partner itself is the position to start
            // from.
            InteropMenuInfo last = result.Where(IsFunction)
                .DefaultIfEmpty(besideButton)
                .OrderByDescending(b => b.Ytop).ThenByDescending(b => b.XLeft).First();

            // Security is cleared so the added button asks for no access level of its own.
            result.Add(besideButton with
            {
                Id = id,
                Caption = caption,
                ActionType = "F",
                MenuAction = action,
                Action = "",
                Security = 0,
                SecurityType = 0,
                // Placed just right of the last Function button on the page.
                XLeft = last.XLeft + Math.Max(last.Width, 1),
                Ytop = last.Ytop
            });
        }
    }

    /// <summary>
    /// Every page a menu leads to on this register: the pages its Function
    /// buttons open, following sub-menus, over at most 50 menus.
    /// </summary>
    public static HashSet<string> ReachablePages(PosEngine engine, int root, bool futureOrders, bool menuItems)
    {
        // A root of zero or below means no menu, and so no pages.
        var reach = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (root <= 0) return reach;

        var seen = new HashSet<int>();
        var queue = new Queue<int>();
        queue.Enqueue(root);

        // The limit of 50 counts distinct menus visited; it also stops the walk on menus that
        // refer to each other in a loop.
        while (queue.Count > 0 && seen.Count < 50)
        {
            int menu = queue.Dequeue();
            // A menu can be queued twice before it is visited; the second time it is skipped here.
            if (!seen.Add(menu)) continue;
            // The added buttons are included, so pages reached only through them (Future Orders,
            // Menu Items, setup) count as reachable.
            foreach (var b in WithAddedFunctions(engine.GetMenuButtons(menu), futureOrders, menuItems))
            {
                string page = PageOf(b);
                // A button that opens a page is never also followed as a sub-menu.
                if (page.Length > 0)
                    reach.Add(page);
                else if (b.IsSubMenu && int.TryParse(b.MenuAction?.Trim(), out int sub) && sub > 0 && !seen.Contains(sub))
                    queue.Enqueue(sub);
            }
        }
        return reach;
    }

    /// <summary>
    /// The page a Function button opens, without the page's own query
    /// (<c>TimeClock?mode=in</c> is the TimeClock page); empty when the
    /// button does not open a MAUI page.
    /// </summary>
    public static string PageOf(InteropMenuInfo b)
    {
        // Sub-menu buttons hold a number as their action and are not Function buttons, so they
        // never have a page.
        if (!IsFunction(b)) return "";
        Target? target = Resolve(b.MenuAction);
        // Back Office, till-action and not-built targets open no MAUI page.
        if (target is null || target.Kind != Kind.Page) return "";
        string value = target.Value;
        int query = value.IndexOf('?');
        // "TimeClock?mode=in" gives "TimeClock".
        return query < 0 ? value : value[..query];
    }

    private static bool IsFunction(InteropMenuInfo b)
    {
        string action = b.MenuAction?.Trim() ?? "";
        // The action must not be a number, because a number is a sub-menu id; the action type
        // letters are checked trimmed and in any case.
        return action.Length > 0 && !int.TryParse(action, out _)
            && ((b.ActionType ?? "").Trim().ToUpperInvariant() is "F" or "Y" or "E" or "O");
    }
}
