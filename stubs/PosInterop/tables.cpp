// tables.cpp — stand-in for the native PosInterop engine: the tables of a room and who
// sits at them, moving a party, and the servers' sections.
//
// A table is occupied by the open (unpaid, unvoided) ticket whose table number it is;
// one ticket a table. A section is the server written on the table (tables_.server_emp).
#include "engine.h"

using namespace pos;

// The open ticket on a table other than `except`, 0 when the table is free.
static int occupant(const std::string& table, int except) {
    return (int)scalar_int("SELECT id FROM tickets WHERE table_no=? AND id<>? AND paid=0 AND voided=0 "
                           "AND NOT (future=1 AND COALESCE(future_processed,0)=0) ORDER BY id LIMIT 1",
                           {table, except}, 0);
}

// date 0 = whatever is open now; else only tickets of that business date count.
API int pos_get_room_tables(const char* roomName, int date, InteropTableInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT t.name, COALESCE((SELECT k.id FROM tickets k WHERE k.table_no=t.name AND k.paid=0 AND k.voided=0 "
                     "AND NOT (k.future=1 AND COALESCE(k.future_processed,0)=0) AND (?=0 OR k.date=?) ORDER BY k.id LIMIT 1), 0), "
                     "t.l, t.t, t.r, t.b, t.bcolor, t.fcolor, t.has_seats, COALESCE(t.server_emp, 0) FROM tables_ t "
                     "WHERE t.room=? ORDER BY t.t, t.l, t.name",
                     {date, date, str(roomName)}, [](const Stmt& s, InteropTableInfo& t) {
                         put(t.TableName, s.s(0)); t.TicketId = s.i(1); t.Occupied = t.TicketId > 0 ? 1 : 0;
                         t.Left = s.i(2); t.Top = s.i(3); t.Right = s.i(4); t.Bottom = s.i(5);
                         t.BgColor = s.i(6); t.FgColor = s.i(7); t.HasSeats = s.i(8); t.EmployeeId = s.i(9);
                     });
}

// Seats a ticket at a free table (or takes it off its table with a blank name).
API int pos_assign_table(int ticketId, const char* tableName) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    std::string table = trim(str(tableName));
    if (!table.empty()) {
        if (int other = occupant(table, ticketId))
            return fail(-1, "Table " + table + " already has ticket #" +
                                std::to_string(scalar_int("SELECT number FROM tickets WHERE id=?", {other}, 0)) + ".");
    }
    return exec("UPDATE tickets SET table_no=? WHERE id=?", {table, ticketId}) ? 0 : -1;
}

// Moves the party to a table of any room; refused when someone sits there (their ticket in *occupantTicketId).
API int pos_move_ticket_to_table(int ticketId, const char* tableName, int* occupantTicketId) {
    LOCK;
    if (occupantTicketId) *occupantTicketId = 0;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    std::string table = trim(str(tableName));
    if (!scalar_int("SELECT count(*) FROM tables_ WHERE name=?", {table}, 0))
        return fail(1, "There is no table " + table + ".");
    if (int other = occupant(table, ticketId)) {
        if (occupantTicketId) *occupantTicketId = other;
        return fail(-1, "Table " + table + " is taken by ticket #" +
                            std::to_string(scalar_int("SELECT number FROM tickets WHERE id=?", {other}, 0)) +
                            ". Tap a free table.");
    }
    return exec("UPDATE tickets SET table_no=? WHERE id=?", {table, ticketId}) ? 0 : -1;
}

// Hands the ticket to another server.
API int pos_set_ticket_server(int ticketId, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    if (!scalar_int("SELECT count(*) FROM employees WHERE id=? AND active<>0", {employeeId}, 0))
        return fail(1, "Employee " + std::to_string(employeeId) + " was not found.");
    return exec("UPDATE tickets SET employee=? WHERE id=?", {employeeId, ticketId}) ? 0 : -1;
}

API int pos_get_table_servers(InteropTableServer* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT t.server_emp, COALESCE(t.server_at, 0), t.name, trim(COALESCE(e.first,'') || ' ' || COALESCE(e.last,'')) "
                     "FROM tables_ t JOIN employees e ON e.id=t.server_emp WHERE t.server_emp>0 ORDER BY t.name",
                     {}, [](const Stmt& s, InteropTableServer& r) {
                         r.EmployeeId = s.i(0); r.AssignedAt = s.i(1); put(r.TableName, s.s(2)); put(r.EmployeeName, s.s(3));
                     });
}

// employeeId 0 = nobody covers the table.
API int pos_assign_table_server(const char* tableName, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    std::string table = trim(str(tableName));
    if (!scalar_int("SELECT count(*) FROM tables_ WHERE name=?", {table}, 0))
        return fail(1, "There is no table " + table + ".");
    if (employeeId > 0 && !scalar_int("SELECT count(*) FROM employees WHERE id=? AND active<>0", {employeeId}, 0))
        return fail(1, "Employee " + std::to_string(employeeId) + " was not found.");
    return exec("UPDATE tables_ SET server_emp=?, server_at=? WHERE name=?",
                {employeeId > 0 ? employeeId : 0, employeeId > 0 ? now_unix() : 0LL, table}) ? 0 : -1;
}

API int pos_clear_table_servers(void) {
    LOCK;
    if (!need_db()) return -1;
    return exec("UPDATE tables_ SET server_emp=0, server_at=0") ? 0 : -1;
}
