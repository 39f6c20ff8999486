// kitchen.cpp — stand-in for the native PosInterop engine: sending a ticket's lines to
// the kitchen (all, those due, or one course), the kitchen screen's queue with its bump
// and recall, and the KMS stations with the menu classes each one shows.
//
// A send marks the lines sent and puts the ticket on the queue (kitchen_orders). A course
// is held while none of it has gone out and a lower course is on the ticket: "due" leaves
// it behind until it is fired by number. Sending a waiting future order sends it now.
// A station shows the lines whose menu class it was given (an add-on goes with its
// line); with no classes, or turned off, it shows everything.
#include "engine.h"

using namespace pos;

namespace pos {

std::string kitchen_pick(int course, Vals& args) {
    if (course == -1) return "1";
    if (course >= 0) { args.push_back(course); return "i.course=?"; }
    return "NOT (i.course > 0 "
           "AND (i.parent=0 OR NOT EXISTS(SELECT 1 FROM items p WHERE p.id=i.parent AND p.sent<>0)) "
           "AND NOT EXISTS(SELECT 1 FROM items o WHERE o.ticket=i.ticket AND o.voided=0 AND o.parent=0 AND o.course=i.course AND o.sent<>0) "
           "AND EXISTS(SELECT 1 FROM items o WHERE o.ticket=i.ticket AND o.voided=0 AND o.parent=0 AND o.course>0 AND o.course<i.course))";
}

int kitchen_send(int ticketId, int course, int* fired) {
    if (fired) *fired = 0;
    if (!need_db()) return -1;
    if (course < -2 || course > 9) return fail(-1, "A course is 0 to 9.");
    Stmt t(g_db, "SELECT voided FROM tickets WHERE id=?", {ticketId});
    if (!t.row()) return t.ok ? fail(1, "Ticket " + std::to_string(ticketId) + " was not found.") : -1;
    if (t.i(0)) return fail(-1, "The ticket is voided.");
    Vals args = {now_unix(), ticketId};
    std::string pick = kitchen_pick(course, args);
    Tx tx;
    if (!exec(("UPDATE items SET sent=1, sent_at=?, bumped=0 WHERE id IN (SELECT i.id FROM items i WHERE i.ticket=? "
               "AND i.voided=0 AND i.sent=0 AND " + pick + ")").c_str(), args))
        return -1;
    int n = sqlite3_changes(g_db);
    if (n > 0 && (!exec("UPDATE tickets SET sent=1, future_processed=CASE WHEN future=1 THEN 1 ELSE future_processed END "
                        "WHERE id=?", {ticketId}) ||
                  !exec("INSERT INTO kitchen_orders(ticket, sent_at, bumped, bumped_at) VALUES(?, ?, 0, 0) ON CONFLICT(ticket) "
                        "DO UPDATE SET sent_at=CASE WHEN bumped<>0 THEN excluded.sent_at ELSE sent_at END, bumped=0",
                        {ticketId, now_unix()})))
        return -1;
    if (!tx.commit()) return -1;
    if (fired) *fired = n;
    return 0;
}

}  // namespace pos

API int pos_send_to_kitchen(int ticketId) {
    LOCK;
    return kitchen_send(ticketId, -1, nullptr);
}

// course -1 = every unsent line, -2 = the lines due (held courses stay), N = that course.
API int pos_fire_course(int ticketId, int course, int* fired) {
    LOCK;
    return kitchen_send(ticketId, course, fired);
}

// ---- the queue ----------------------------------------------------------------------

// Lines the station shows: top-level menu class (an add-on takes its line's) among the station's
// classes, unless the station has none, is off, or is 0 (every station).
static const char* kStationItem =
    "(?1 = 0 OR NOT EXISTS(SELECT 1 FROM kms_stations s JOIN kms_station_classes c ON c.station=s.id WHERE s.id=?1 AND s.active<>0) "
    "OR COALESCE((SELECT m.class_no FROM menu_items m WHERE m.item_no=(SELECT x.item_no FROM items x "
    "WHERE x.id=CASE WHEN i.parent>0 THEN i.parent ELSE i.id END)), 0) IN (SELECT class_no FROM kms_station_classes WHERE station=?1))";

API int pos_kms_get_orders(int stationId, InteropKitchenOrderInfo* out, int max, int* outCount) {
    LOCK;
    std::string sql = std::string(
        "SELECT k.ticket, t.number, t.occasion, k.sent_at, ?2 - k.sent_at, "
        "(SELECT count(*) FROM items i WHERE i.ticket=k.ticket AND i.voided=0 AND i.sent<>0 AND i.parent=0 AND ") + kStationItem + ") AS n, "
        "t.table_no, COALESCE(o.descr, '') FROM kitchen_orders k JOIN tickets t ON t.id=k.ticket "
        "LEFT JOIN occasions o ON o.occasion=t.occasion WHERE k.bumped=0 AND t.voided=0 AND n>0 ORDER BY k.sent_at, k.ticket";
    return read_list(out, max, outCount, sql.c_str(), {stationId, now_unix()}, [](const Stmt& s, InteropKitchenOrderInfo& o) {
        o.TicketId = s.i(0); o.TicketNumber = s.i(1); o.Occasion = s.i(2); o.SentAt = s.i(3);
        o.ElapsedSeconds = s.i(4) > 0 ? s.i(4) : 0; o.ItemCount = s.i(5);
        put(o.TableNumber, s.s(6)); put(o.OccasionDescription, s.s(7));
    });
}

API int pos_kms_get_items(int stationId, int ticketId, InteropKitchenItemInfo* out, int max, int* outCount) {
    LOCK;
    std::string sql = std::string(
        "SELECT i.id, i.ticket, i.seq, i.parent, i.seat, i.course, i.bumped, i.qty, i.descr FROM items i "
        "WHERE i.ticket=?2 AND i.voided=0 AND i.sent<>0 AND ") + kStationItem +
        " ORDER BY COALESCE(NULLIF(i.parent,0), i.id), i.parent<>0, i.seq";
    return read_list(out, max, outCount, sql.c_str(), {stationId, ticketId}, [](const Stmt& s, InteropKitchenItemInfo& k) {
        k.ItemId = s.i(0); k.TicketId = s.i(1); k.Sequence = s.i(2); k.ItemParent = s.i(3); k.SeatNumber = s.i(4);
        k.Course = s.i(5); k.Bumped = s.i(6); k.Quantity = s.d(7); put(k.Description, s.s(8));
    });
}

// One line done (its add-ons with it).
API int pos_bump_kitchen_item(int ticketId, int itemSequence) {
    LOCK;
    if (!need_db()) return -1;
    long long id = scalar_int("SELECT id FROM items WHERE ticket=? AND seq=? AND sent<>0", {ticketId, itemSequence}, 0);
    if (!id) return fail(1, "That line is not in the kitchen.");
    return exec("UPDATE items SET bumped=1 WHERE id=? OR parent=?", {id, id}) ? 0 : -1;
}

// The whole order done: it leaves the screen.
API int pos_bump_kitchen_order(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM kitchen_orders WHERE ticket=? AND bumped=0", {ticketId}, 0))
        return fail(1, "That order is not on the kitchen screen.");
    Tx tx;
    if (!exec("UPDATE kitchen_orders SET bumped=1, bumped_at=? WHERE ticket=?", {now_unix(), ticketId}) ||
        !exec("UPDATE items SET bumped=1 WHERE ticket=? AND sent<>0", {ticketId}) || !tx.commit())
        return -1;
    return 0;
}

// Brings the ticket's order back when it was bumped; else the order bumped last.
API int pos_recall_kitchen_order(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    int id = (int)scalar_int("SELECT ticket FROM kitchen_orders WHERE bumped<>0 ORDER BY ticket=? DESC, bumped_at DESC LIMIT 1",
                             {ticketId}, 0);
    if (!id) return fail(1, "No bumped order to recall.");
    Tx tx;
    if (!exec("UPDATE kitchen_orders SET bumped=0, bumped_at=0 WHERE ticket=?", {id}) ||
        !exec("UPDATE items SET bumped=0 WHERE ticket=?", {id}) || !tx.commit())
        return -1;
    return 0;
}

// ---- stations -----------------------------------------------------------------------

API int pos_kms_list_stations(InteropKmsStation* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT s.id, s.name, s.active, (SELECT count(*) FROM kms_station_classes c WHERE c.station=s.id) "
                     "FROM kms_stations s ORDER BY s.name, s.id", {},
                     [](const Stmt& s, InteropKmsStation& k) {
                         k.StationId = s.i(0); put(k.Name, s.s(1)); k.Active = s.i(2); k.ClassCount = s.i(3);
                     });
}

API int pos_kms_add_station(const char* name, int* outStationId) {
    LOCK;
    if (outStationId) *outStationId = 0;
    if (!need_db()) return -1;
    std::string n = trim(str(name));
    if (n.empty()) return fail(-1, "A station needs a name.");
    if (scalar_int("SELECT count(*) FROM kms_stations WHERE lower(name)=?", {lower(n)}, 0))
        return fail(-1, "There is already a station called " + n + ".");
    if (!exec("INSERT INTO kms_stations(name, active) VALUES(?, 1)", {n})) return -1;
    if (outStationId) *outStationId = (int)sqlite3_last_insert_rowid(g_db);
    return 0;
}

API int pos_kms_set_station_active(int stationId, int active) {
    LOCK;
    if (!need_db()) return -1;
    if (!exec("UPDATE kms_stations SET active=? WHERE id=?", {active ? 1 : 0, stationId})) return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Station " + std::to_string(stationId) + " was not found.");
}

API int pos_kms_list_menu_classes(InteropKmsClass* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT COALESCE(class_no, 0) AS c, count(*), (SELECT m.descr FROM menu_items m WHERE COALESCE(m.class_no, 0)="
                     "COALESCE(g.class_no, 0) ORDER BY m.item_no LIMIT 1) FROM menu_items g GROUP BY c ORDER BY c", {},
                     [](const Stmt& s, InteropKmsClass& k) { k.ClassNo = s.i(0); k.ItemCount = s.i(1); put(k.SampleItem, s.s(2)); });
}

API int pos_kms_get_station_classes(int stationId, int* outClasses, int max, int* outCount) {
    LOCK;
    return read_list(outClasses, max, outCount, "SELECT class_no FROM kms_station_classes WHERE station=? ORDER BY class_no",
                     {stationId}, [](const Stmt& s, int& c) { c = s.i(0); });
}

API int pos_kms_assign_class(int stationId, int classNo, int on) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM kms_stations WHERE id=?", {stationId}, 0))
        return fail(1, "Station " + std::to_string(stationId) + " was not found.");
    return exec(on ? "INSERT OR IGNORE INTO kms_station_classes(station, class_no) VALUES(?, ?)"
                   : "DELETE FROM kms_station_classes WHERE station=? AND class_no=?", {stationId, classNo}) ? 0 : -1;
}
