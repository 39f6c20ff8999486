// future.cpp — stand-in for the native PosInterop engine: orders taken now for a later
// time, beyond making (pos_make_future_order) and releasing one (tickets.cpp): a new
// ticket scheduled at once, the book of them, moving one and cancelling one.
//
// A future order is a ticket with future=1; future_processed turns 1 when it goes to the
// kitchen. A cancel takes it off the book (future=0) once the caller has voided it.
#include "engine.h"

using namespace pos;

API int pos_create_future_order(int occasion, int futureDate, int futureTime, int extraTime, InteropTicketInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    InteropTicketInfo t;
    Tx tx;
    if (int rc = pos_create_ticket(occasion, &t)) return rc;
    if (int rc = pos_make_future_order(t.TicketId, futureDate, futureTime, extraTime)) return rc;
    if (!tx.commit()) return -1;
    if (out) load_ticket(t.TicketId, *out);
    return 0;
}

// Waiting and sent ones alike; a voided (cancelled) order is not on the book.
API int pos_get_future_orders(InteropFutureOrderInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT id, number, future_date, future_time, COALESCE(future_extra,0), COALESCE(entered_date,0), "
                     "COALESCE(entered_time,0), COALESCE(future_processed,0), occasion, paid, total, table_no, "
                     "COALESCE(future_note,'') FROM tickets WHERE future=1 AND voided=0 ORDER BY future_date, future_time, id",
                     {}, [](const Stmt& s, InteropFutureOrderInfo& f) {
                         f.TicketId = s.i(0); f.TicketNumber = s.i(1); f.FutureDate = s.i(2); f.FutureTime = s.i(3);
                         f.ExtraTime = s.i(4); f.DateEntered = s.i(5); f.TimeEntered = s.i(6); f.Processed = s.i(7);
                         f.Occasion = s.i(8); f.Paid = s.i(9); f.Total = s.d(10);
                         put(f.TableNumber, s.s(11)); put(f.Note, s.s(12));
                     });
}

static int waiting(int ticketId) {
    Stmt s(g_db, "SELECT future=1 AND COALESCE(future_processed,0)=0, voided FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return s.ok ? fail(1, "Ticket " + std::to_string(ticketId) + " was not found.") : -1;
    if (!s.i(0)) return fail(-1, "It is no longer waiting: it has gone to the kitchen.");
    if (s.i(1)) return fail(-1, "The ticket is voided.");
    return 0;
}

// A new time (and extra minutes). A note replaces the ticket's scheduling note (the last
// ticket-wide comment reading "For ..."), or is added when there is none.
API int pos_reschedule_future_order(int ticketId, int futureDate, int futureTime, int extraTime, const char* note) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = waiting(ticketId)) return rc;
    int m = (futureDate / 100) % 100, d = futureDate % 100;
    if (futureDate < 19000101 || m < 1 || m > 12 || d < 1 || d > 31) return fail(-1, "A future date is yyyymmdd.");
    if (futureTime < 0 || futureTime / 10000 > 23 || (futureTime / 100) % 100 > 59) return fail(-1, "A future time is HHmmss.");
    if (extraTime < 0 || extraTime > 120) return fail(-1, "Extra time is 0 to 120 minutes.");
    std::string n = trim(str(note));
    Tx tx;
    if (!exec("UPDATE tickets SET future_date=?, future_time=?, future_extra=?, future_note=? WHERE id=?",
              {futureDate, futureTime, extraTime, n, ticketId}))
        return -1;
    if (!n.empty()) {
        if (!exec("UPDATE comments SET text=? WHERE id=(SELECT id FROM comments WHERE ticket=? AND item=0 AND text LIKE 'For %' "
                  "ORDER BY seq DESC LIMIT 1)", {n, ticketId}))
            return -1;
        if (!sqlite3_changes(g_db) &&
            !exec("INSERT INTO comments(ticket, item, seq, text) SELECT ?, 0, COALESCE(max(seq), 0) + 1, ? FROM comments "
                  "WHERE ticket=?", {ticketId, n, ticketId}))
            return -1;
    }
    return tx.commit() ? 0 : -1;
}

// Off the book; the kitchen never gets it.
API int pos_cancel_future_order(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT future=1 AND COALESCE(future_processed,0)=0 FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return s.ok ? fail(1, "Ticket " + std::to_string(ticketId) + " was not found.") : -1;
    if (!s.i(0)) return fail(-1, "It is no longer waiting: it has gone to the kitchen.");
    return exec("UPDATE tickets SET future=0 WHERE id=?", {ticketId}) ? 0 : -1;
}
