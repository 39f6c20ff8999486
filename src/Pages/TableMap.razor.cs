using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Pages;

public partial class TableMap : ComponentBase
{
    private List<InteropRoomInfo> rooms = new();
    private List<InteropTableInfo> tables = new();
    private Dictionary<int, InteropTicketInfo> tableTickets = new();
    private string selectedRoom = "";
    private string statusMessage = "";
    private string statusClass = "alert-info";
    private double scaleFactor = 1.0;
    private int containerHeight = 400;

    /// <summary>
    /// Set when arrived here through Move a ticket on the order screen: the
    /// screen wants back to the ticket's new table, not to the Table Map.
    /// </summary>
    [SupplyParameterFromQuery(Name = "moveTicket")]
    public int? MoveTicketParam { get; set; }

    /// <summary>True while a ticket is being moved: the next tap picks the table it goes to.</summary>
    private bool Moving => moveArmed || moveTicketId != 0;
    private bool moveArmed;
    private int moveTicketId;
    private int moveTicketNumber;
    private string moveFrom = "";
    private bool returnToOrderScreen;

    /// <summary>Tables and their servers, from the server record.</summary>
    private Dictionary<string, InteropTableServer> sections = new();

    /// <summary>Who can be put on a table, by name.</summary>
    private List<InteropEmployeeInfo> servers = new();

    /// <summary>The till's own employee id: tapping My tables shows just yours.</summary>
    private int myId;

    /// <summary>Level 6 (manager): may move a table in someone else's section, or clear them all.</summary>
    private bool canLayOut;

    /// <summary>Show only the tables I am covering.</summary>
    private bool mineOnly;

    /// <summary>
    /// Laying tables out: no ticket is touched, a tap opens the list of servers
    /// and putting one on a table does not disturb the party at it.
    /// </summary>
    private bool sectionsMode;

    /// <summary>"Clear all", asking again before it removes every section.</summary>
    private bool confirmClear;

    /// <summary>The table whose server is being chosen, while its menu is open.</summary>
    private InteropTableInfo? pickFor;

    /// <summary>
    /// After moving a ticket that belonged to someone else: who takes the table
    /// and everything on it (its tips, its filed orders) to them.
    /// </summary>
    private HandOver? handOver;

    private sealed record HandOver(
        int TicketId,
        int TicketNumber,
        string Table,
        int ServerId,
        string ServerName,
        string OwnerName);

    /// <summary>A change a manager must approve first, run once they have.</summary>
    private Pending? approval;

    private sealed record Pending(string What, int TicketId, Func<bool> Apply, Action After);

    protected override void OnInitialized()
    {
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();
        myId = Engine.GetCurrentEmployee()?.Id ?? 0;
        canLayOut = Engine.HasSecurityLevel(6);
        // Only an employee named both "Self" and "Checkout" (any case) is dropped. Someone with
        // just one of those names stays in the list.
        servers = Engine.GetEmployees()
            .Where(e => !string.Equals(e.FirstName, "Self", StringComparison.OrdinalIgnoreCase)
                     || !string.Equals(e.LastName, "Checkout", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.FullName).ToList();
        LoadRooms();
        // This must come after LoadRooms, since sections is only filled by LoadTables. A manager
        // (level 6) never starts in My tables, and neither does a server with no table in any
        // section.
        mineOnly = !canLayOut && sections.Values.Any(s => s.EmployeeId == myId);

        // A paid or voided ticket stops here with the move never armed, so the page opens as a
        // plain Table Map and Cancel has no order screen to go back to.
        if (MoveTicketParam is > 0 && Engine.GetTicket(MoveTicketParam.Value) is { } ticket)
        {
            if (ticket.IsPaid || ticket.IsVoided)
            {
                Say($"Ticket #{ticket.TicketNumber} is {(ticket.IsVoided ? "voided" : "paid")}; there is nothing to move.", "alert-warning");
                return;
            }
            // This must run before RoomOf below, because it is what fills moveFrom.
            // returnToOrderScreen is set after it because BeginMoveOf does not touch that flag.
            BeginMoveOf(ticket);
            returnToOrderScreen = true;

            // The ticket's own table is a different room than the one showing:
            // start there, so it can be seen being moved.
            var room = RoomOf(moveFrom);
            if (room != null && room != selectedRoom)
                SelectRoom(room);
        }
    }

    private void Say(string text, string cls = "alert-info")
    {
        statusMessage = text;
        statusClass = cls;
    }

    /// <summary>Fixed fields pad with nulls: stop at the first one.</summary>
    private static string Clean(string s) => (s ?? "").TrimEnd('\0').Trim();

    private void LoadRooms()
    {
        rooms = Engine.GetRooms();
        if (rooms.Count > 0)
        {
            selectedRoom = rooms[0].RoomName;
            LoadTables();
        }
    }

    private void SelectRoom(string roomName)
    {
        selectedRoom = roomName;
        LoadTables();
    }

    private void LoadTables()
    {
        tables = Engine.GetRoomTables(selectedRoom, 0);

        // Get ticket numbers for occupied tables
        tableTickets = new Dictionary<int, InteropTicketInfo>();
        // Tickets are keyed by ticket id, not by table. A ticket that cannot be fetched is left
        // out, and TicketNumberOf then shows the raw ticket id.
        foreach (var table in tables.Where(t => t.IsOccupied))
        {
            var ticket = Engine.GetTicket(table.TicketId);
            if (ticket != null)
                tableTickets[table.TicketId] = ticket.Value;
        }

        // Sections are reloaded with every room change or refresh, so any change saved elsewhere
        // shows up on the next load.
        sections = Engine.GetTableServers();
        CalculateScale();
    }

    /// <summary>The room a table is laid out in, from the rooms this till loaded.</summary>
    private string? RoomOf(string tableName)
    {
        if (string.IsNullOrEmpty(tableName)) return null;
        foreach (var room in rooms)
            if (Engine.GetRoomTables(room.RoomName, 0).Any(t => t.TableName == tableName))
                return room.RoomName;
        return null;
    }

    private int TicketNumberOf(InteropTableInfo table) =>
        tableTickets.TryGetValue(table.TicketId, out var t) ? t.TicketNumber : table.TicketId;

    private void CalculateScale()
    {
        // With no tables the previous scale and height are kept as they were.
        if (tables.Count == 0) return;
        var maxRight = tables.Max(t => t.Right);
        var maxBottom = tables.Max(t => t.Bottom);
        // The widest table's right edge is fitted to 600 px, and the scale never goes above 3x.
        // For example, maxRight 300 gives 2.0, and maxRight 150 gives 4.0, which is capped to 3.0.
        scaleFactor = maxRight > 0 ? Math.Min(600.0 / maxRight, 3.0) : 1.0;
        // The 40 px is bottom room past the lowest table. For example, maxBottom 200 at scale 2.0
        // gives 440.
        containerHeight = (int)(maxBottom * scaleFactor) + 40;
    }

    private int Scale(int value) => (int)(value * scaleFactor);

    /// <summary>Who is on a table: a name, not an employee number.</summary>
    private string NameOf(int employeeId)
    {
        if (employeeId <= 0) return "";
        var s = servers.FirstOrDefault(e => e.Id == employeeId);
        // FirstOrDefault on a missing id gives a default entry with Id 0. Since employeeId is
        // above 0 here, a miss falls through to "Employee 42" and not to an empty name.
        return s.Id == employeeId ? s.FullName : $"Employee {employeeId}";
    }

    /// <summary>
    /// First name and last initial ("Tommy B."): a table is small, but Tommy
    /// Brown and Tammy Brown should not read the same on it, and two names on
    /// one line ("Tommy Brown / Tammy B.") run off the edge of the table.
    /// </summary>
    private static string Short(string fullName)
    {
        var parts = Clean(fullName).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        // "Tommy Brown" gives "Tommy B.", and a single name "Cher" is kept whole. With three
        // words, only the last one's initial is used.
        return parts.Length == 1 ? parts[0] : $"{parts[0]} {parts[^1][..1]}.";
    }

    /// <summary>The server covering a table, or 0.</summary>
    private int SectionServer(InteropTableInfo table) =>
        sections.TryGetValue(table.TableName, out var s) ? s.EmployeeId : 0;

    /// <summary>Who the ticket on the table belongs to.</summary>
    private int TicketOwner(InteropTableInfo table)
    {
        if (!table.IsOccupied || !tableTickets.TryGetValue(table.TicketId, out var t)) return 0;
        return t.Employee;
    }

    /// <summary>
    /// The server's name on the table, when they are covering it; the ticket's
    /// own server when it is someone else's party, and who is due to have it.
    /// </summary>
    private string ServerLabel(InteropTableInfo table)
    {
        var section = SectionServer(table);
        var owner = TicketOwner(table);
        // The ticket's server is only added when they differ from the section's server, for
        // example "Tommy B. / tkt Tammy B.".
        if (section > 0 && owner > 0 && owner != section)
            return Short(NameOf(section)) + " / tkt " + Short(NameOf(owner));
        return section > 0 ? Short(NameOf(section))
             : owner > 0 ? Short(NameOf(owner)) : "";
    }

    private bool IsMine(InteropTableInfo table) =>
        myId > 0 && (SectionServer(table) == myId || TicketOwner(table) == myId);

    /// <summary>
    /// Starting sections mode drops any pending hand-over offer, so it cannot be acted on behind
    /// the server picker.
    /// </summary>
    private void StartSections() { sectionsMode = true; confirmClear = false; handOver = null; statusMessage = ""; }

    /// <summary>
    /// Leaving sections mode works out My tables again from the sections as they stand now.
    /// </summary>
    private void EndSections() { sectionsMode = false; confirmClear = false; pickFor = null; handOver = null; mineOnly = !canLayOut && sections.Values.Any(s => s.EmployeeId == myId); }

    /// <summary>
    /// The tables another server covers are off limits without a manager's
    /// approval, unless the table is to be left to nobody: a server may ask to
    /// be taken off.
    /// </summary>
    private bool MayAssignAlone(string table, int employeeId)
    {
        if (canLayOut) return true;
        var current = sections.TryGetValue(table, out var s) ? s.EmployeeId : 0;
        // Without level 6, a server may only take a free table for themselves, or put their own
        // table to nobody. Any other change goes to approval.
        return (current == 0 && employeeId == myId)   // a free table: yours to take
            || (current == myId && employeeId == 0);  // your table: yours to give up
    }

    private void Assign(InteropTableInfo table, int employeeId)
    {
        var name = table.TableName;
        pickFor = null;
        handOver = null;

        // The table already belongs to someone else: that is not the table's
        // work to do, it needs a manager to say so, with the manager's name on
        // it later.
        if (!MayAssignAlone(name, employeeId))
        {
            // Table changes pass ticket id 0, because no single ticket is involved. The assignment
            // and its follow-up only run after a manager approves.
            approval = new Pending(
                employeeId > 0 ? $"Table {name} to {NameOf(employeeId)}" : $"Table {name} to nobody",
                0,
                () => Engine.AssignTableServer(name, employeeId),
                () => AfterAssign(table, employeeId));
            return;
        }
        if (Engine.AssignTableServer(name, employeeId))
            AfterAssign(table, employeeId);
        else
            Say(Engine.GetLastError(), "alert-warning");
    }

    private void AfterAssign(InteropTableInfo table, int employeeId)
    {
        LoadTables();
        Say(employeeId > 0
            ? $"Table {table.TableName}: {NameOf(employeeId)}."
            : $"Table {table.TableName} is in nobody's section.", "alert-success");

        // A table whose ticket belongs to someone else: its drinks, its food and
        // its tips are still that server's. Say so, and offer to hand the whole
        // thing over rather than leaving it there without anyone knowing.
        if (employeeId > 0 && table.IsOccupied
            && tableTickets.TryGetValue(table.TicketId, out var ticket)
            && ticket.Employee != employeeId)
        {
            handOver = new HandOver(
                ticket.TicketId, ticket.TicketNumber, table.TableName,
                employeeId, NameOf(employeeId),
                ticket.Employee > 0 ? NameOf(ticket.Employee) : "nobody");
        }
    }

    private void DoHandOver(HandOver offer)
    {
        handOver = null;
        var ticket = Engine.GetTicket(offer.TicketId);
        // Ownership is read again from the ticket, not from the offer, because the ticket may have
        // changed hands since the offer was shown. A ticket that is gone counts as owner 0.
        var owner = ticket?.Employee ?? 0;
        if (!canLayOut && owner != myId)
        {
            // Someone else's ticket changing hands: the manager's name goes on
            // the row, so "he let me have it" is never something to take on trust.
            approval = new Pending(
                $"Ticket #{offer.TicketNumber} to {offer.ServerName}",
                offer.TicketId,
                () => Engine.SetTicketServer(offer.TicketId, offer.ServerId),
                () =>
                {
                    LoadTables();
                    TillLog.Write("table",
                        $"ticket {offer.TicketId} (#{offer.TicketNumber}) handed to employee {offer.ServerId} on table {offer.Table}");
                    Say($"Ticket #{offer.TicketNumber} now belongs to {offer.ServerName}.", "alert-success");
                });
            return;
        }
        if (Engine.SetTicketServer(offer.TicketId, offer.ServerId))
        {
            LoadTables();
            TillLog.Write("table",
                $"ticket {offer.TicketId} (#{offer.TicketNumber}) handed to employee {offer.ServerId} on table {offer.Table}");
            Say($"Ticket #{offer.TicketNumber} now belongs to {offer.ServerName}.", "alert-success");
        }
        else Say(Engine.GetLastError(), "alert-warning");
    }

    /// <summary>
    /// Put all the tables back in nobody's section: the start of a new shift,
    /// with nobody up until they have set the floor for themselves. Behind the
    /// two-step confirmation; clearing them out of turn needs a manager.
    /// </summary>
    private void ClearSections()
    {
        confirmClear = false;
        bool Apply() => Engine.ClearTableServers();
        void After()
        {
            LoadTables();
            Say("Every table is in nobody's section.", "alert-success");
        }
        if (!canLayOut)
        {
            approval = new Pending("Clear every section", 0, Apply, After);
        }
        else if (Apply()) After();
        else Say(Engine.GetLastError(), "alert-warning");
    }

    private Task ApprovedAsync(int approverId)
    {
        if (approval == null) return Task.CompletedTask;
        var what = approval;
        // The approval is cleared before Apply runs, so a second OnApproved cannot run the same
        // change twice.
        approval = null;
        // The approval is spent whether the manager's pass worked or not: the
        // next store-wide change must be approved on its own.
        if (what.Apply()) what.After();
        else
        {
            // On failure, the manager's approval is also dropped in the engine, so it cannot carry
            // over to a later change.
            Engine.ClearApproval();
            Say(Engine.GetLastError(), "alert-warning");
        }
        return Task.CompletedTask;
    }

    private void StartMove()
    {
        moveArmed = true;
        // This starts the two-tap move: the first tap picks the ticket, the second picks its
        // table.
        moveTicketId = 0;
        statusMessage = "";
        handOver = null;
    }

    /// <summary>Arm the move with a ticket already named: it opened on an occupied table.</summary>
    private void BeginMoveOf(InteropTicketInfo ticket)
    {
        moveArmed = true;
        moveTicketId = ticket.TicketId;
        moveTicketNumber = ticket.TicketNumber;
        moveFrom = (ticket.TableNumber ?? "").TrimEnd('\0').Trim();
        statusMessage = "";
    }

    private void CancelMove()
    {
        // The ticket id is read before it is reset. Cancelling a move that started on the order
        // screen goes back to that ticket.
        var returnTo = returnToOrderScreen ? moveTicketId : 0;
        moveArmed = false;
        moveTicketId = 0;
        moveFrom = "";
        returnToOrderScreen = false;
        statusMessage = "";
        if (returnTo > 0)
            Navigation.NavigateTo($"/PosMenu?ticketId={returnTo}", forceLoad: false, replace: false);
    }

    /// <summary>Point the armed ticket at the tapped table.</summary>
    private void MoveTo(InteropTableInfo table)
    {
        // The ticket id and its old table are copied before the move state is reset below, because
        // the kitchen note, the log and the navigation still need them.
        var ticketId = moveTicketId;
        var from = moveFrom;
        var (result, _) = Engine.MoveTicketToTable(ticketId, table.TableName);
        if (result != PosInteropNative.RcOk)
        {
            Say(Engine.GetLastError(), "alert-warning");
            // On failure the move stays armed, so another table can be tapped. The reload shows
            // whatever the engine now holds.
            LoadTables();
            return;
        }

        // The kitchen has to know, or the plate goes to the old table.
        var kitchenNote = TellTheKitchen(ticketId, from, table.TableName);
        // The log is written before the state is reset, since it reads moveTicketNumber. A ticket
        // with no table yet is logged as "(none)".
        TillLog.Write("table", $"ticket {ticketId} (#{moveTicketNumber}) moved from table {(from.Length > 0 ? from : "(none)")} to {table.TableName}");

        var number = moveTicketNumber;
        var back = returnToOrderScreen;
        moveArmed = false;
        moveTicketId = 0;
        moveFrom = "";
        returnToOrderScreen = false;

        // When the move came from the order screen, the page goes back there and no status message
        // is shown.
        if (back)
        {
            Navigation.NavigateTo($"/PosMenu?ticketId={ticketId}", forceLoad: false, replace: false);
            return;
        }
        LoadTables();
        Say($"Ticket #{number} is now on table {table.TableName}.{kitchenNote}",
            kitchenNote.Contains("did not print") ? "alert-warning" : "alert-success");
    }

    /// <summary>
    /// A kitchen ticket tells the prep station which table a plate came from;
    /// filed before the move, they still say the old table, and what was
    /// already on the printer has to be said again.
    /// </summary>
    private string TellTheKitchen(int ticketId, string from, string to)
    {
        // Nothing is printed for a ticket that has not reached the kitchen, or when there is no
        // kitchen printer. An empty note then reads as success.
        if (Engine.GetTicket(ticketId) is not { } ticket || ticket.SentToKitchen == 0) return "";

        var printer = Engine.GetPrinterForPurpose("kitchen");
        if (printer == null) return "";

        var lines = new List<string>
        {
            Center("TABLE CHANGE"),
            Center($"#{ticket.TicketNumber}"),
            Center("Table " + (from.Length > 0 ? from : "-") + "  >>  Table " + to),
            Center(DateTime.Now.ToString("h:mm tt")),
            new string('-', KitchenWidth),
        };

        return Engine.PrintLines("kitchen", lines)
            ? " The kitchen printer has the table change."
            : " The table change did not print on " + printer.Value.Name + ": tell the kitchen.";
    }

    /// <summary>A 32-column kitchen line: a two-line header needs no driver font data to go wrong.</summary>
    private const int KitchenWidth = 32;
    /// <summary>
    /// For example, "TABLE CHANGE" (12 chars) gets (32-12)/2 = 10 leading spaces. Text of 32 chars
    /// or more is left as it is.
    /// </summary>
    private static string Center(string text) =>
        text.Length < KitchenWidth ? new string(' ', (KitchenWidth - text.Length) / 2) + text : text;

    private void OnTableClick(InteropTableInfo table)
    {
        // Sections mode is checked first, so a tap while laying out tables never opens, creates or
        // moves a ticket.
        if (sectionsMode)
        {
            confirmClear = false;
            handOver = null;
            pickFor = table;
            return;
        }

        // Point the plate somewhere else?
        if (moveTicketId != 0)
        {
            // Tapping the ticket's own table does not move it. Any other table is sent to MoveTo,
            // and an occupied target is left for the engine to refuse.
            if (table.IsOccupied && table.TicketId == moveTicketId)
            {
                Say("That is the table the ticket is on now. Tap a free table, or Cancel.", "alert-info");
                return;
            }
            MoveTo(table);
            return;
        }

        // Opened Move first, then tapped a table: take the one with the ticket on it.
        if (moveArmed)
        {
            // In the armed step only an occupied table can be picked. A ticket that cannot be
            // fetched leaves the move armed with nothing picked.
            if (!table.IsOccupied)
            {
                Say("That table is free. Tap the table whose ticket you want to move.", "alert-info");
                return;
            }
            var picked = Engine.GetTicket(table.TicketId);
            if (picked != null) BeginMoveOf(picked.Value);
            return;
        }

        // Table with a ticket: open it for the POS screen
        if (table.IsOccupied)
        {
            Navigation.NavigateTo($"/PosMenu?ticketId={table.TicketId}", forceLoad: false, replace: false);
        }
        else
        {
            // Create new ticket for this table
            var ticket = Engine.CreateTicket(10);
            if (ticket != null)
            {
                Engine.AssignTable(ticket.Value.TicketId, table.TableName);
                Navigation.NavigateTo($"/PosMenu?ticketId={ticket.Value.TicketId}", forceLoad: false, replace: false);
            }
            else
            {
                Say("Failed to create ticket: " + Engine.GetLastError(), "alert-danger");
            }
        }
    }

    private string GetStatusClass(InteropTableInfo table)
    {
        var cls = table.IsOccupied ? "occupied" : "open";
        // The checks run in this order: the named move first, then the armed move, then My tables.
        // My tables highlighting is suppressed while either kind of move is under way or in
        // sections mode.
        if (moveTicketId != 0)
        {
            // Moving a ticket: the party being moved is highlighted, its own
            // table is not offered, everything else steps back.
            if (table.IsOccupied && table.TicketId == moveTicketId) cls += " moving";
            else if (!table.IsOccupied) cls += " target";
            else cls += " dimmed";
        }
        else if (moveArmed && !table.IsOccupied) cls += " dimmed";
        else if (mineOnly && !sectionsMode) cls += IsMine(table) ? " mine" : " not-mine";
        return cls;
    }
}
