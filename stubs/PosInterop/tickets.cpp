// tickets.cpp — stand-in for the native PosInterop engine: tickets and their lines,
// pricing and tax, comments, courses, splits, combine, park, future orders and voids.
//
// Ticket ids come from this register's ticket series (ticket_series; a register
// without one gets base max(1, register*100000), block 100000). The ticket number is
// a per-business-day counter assigned at create; DateCreated is the business date.
// Every mutator reprices at once: a line's SubTotal = GrossPrice (menu price x
// modifier factor) x Quantity; ticket discounts are shared over the lines by
// subtotal; each line's tax is (SubTotal - its share) x its menu item's tax rate
// (a rate above 1 is a percent); Total = SubTotal - discounts - deductions + tax.
#include "engine.h"

#include <cmath>

using namespace pos;

namespace pos {

double r2(double v) { return std::round(v * 100.0 + (v >= 0 ? 1e-7 : -1e-7)) / 100.0; }
double percent_rate(double rate) { return rate > 1 ? rate / 100.0 : rate; }

int hhmmss_minutes_diff(int from, int to) {
    auto mins = [](int t) { return (t / 10000) * 60 + (t / 100) % 100; };
    int d = mins(to) - mins(from);
    return d < 0 ? d + 24 * 60 : d;
}

static const char* kTicketSelect =
    "SELECT t.id, t.number, t.date, t.time, t.stamp, t.employee, t.guests, t.occasion, t.paid, t.voided, t.sent, "
    "t.tax_exempt, t.delivery_time, t.customer_id, t.parked, (t.future=1 AND COALESCE(t.future_processed,0)=0), "
    "t.subtotal, t.tax, t.total, t.discounts, t.deductions, t.pay_adj, "
    "t.total - COALESCE((SELECT sum(p.amount - p.tips - p.adjustment - p.change) FROM payments p "
    "  WHERE p.ticket=t.id AND p.is_refund=0), 0), t.table_no FROM tickets t ";

static void fill_ticket(const Stmt& s, InteropTicketInfo& t) {
    std::memset(&t, 0, sizeof t);
    t.TicketId = s.i(0); t.TicketNumber = s.i(1); t.DateCreated = s.i(2); t.TimeCreated = s.i(3);
    t.TimeStamp = s.i(4); t.Employee = s.i(5); t.GuestCount = s.i(6); t.Occasion = s.i(7);
    t.Paid = s.i(8); t.Voided = s.i(9); t.SentToKitchen = s.i(10); t.TaxExempt = s.i(11);
    t.DeliveryTime = s.i(12); t.CustomerId = s.i(13); t.Parked = s.i(14); t.IsFuture = s.i(15);
    t.SubTotal = s.d(16);
    t.Tax = s.d(17);
    t.Total = s.d(18);
    t.TotalDiscounts = s.d(19);
    t.TotalDeductions = s.d(20);
    t.PaymentAdjustment = s.d(21);
    double due = r2(s.d(22));
    t.BalanceDue = due > 0 ? due : 0;
    put(t.TableNumber, s.s(23));
}

bool load_ticket(int ticketId, InteropTicketInfo& t) {
    Stmt s(g_db, (std::string(kTicketSelect) + "WHERE t.id=?").c_str(), {ticketId});
    if (!s.row()) return false;
    fill_ticket(s, t);
    return true;
}

int open_ticket(int ticketId) {
    Stmt s(g_db, "SELECT paid, voided FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return s.ok ? fail(1, "Ticket " + std::to_string(ticketId) + " was not found.") : -1;
    if (s.i(1)) return fail(-1, "The ticket is voided.");
    if (s.i(0)) return fail(-1, "The ticket is already paid.");
    return 0;
}

bool reprice(int ticketId) {
    Stmt tk(g_db, "SELECT tax_exempt, deductions FROM tickets WHERE id=?", {ticketId});
    if (!tk.row()) return false;
    bool exempt = tk.i(0) != 0;
    double deductions = tk.d(1);
    double disc = r2((double)scalar_int("SELECT round(COALESCE(sum(amount),0)*100) FROM applied_discounts WHERE ticket=?",
                                        {ticketId}, 0) / 100.0);
    struct Line { long long id; double sub, rate; };
    std::vector<Line> lines;
    double sub = 0;
    {
        Stmt s(g_db, "SELECT i.id, i.gross, i.qty, COALESCE(x.rate, 0) FROM items i "
                     "LEFT JOIN menu_items m ON m.item_no=i.item_no LEFT JOIN taxes x ON x.id=m.tax "
                     "WHERE i.ticket=? AND i.voided=0 ORDER BY i.seq", {ticketId});
        while (s.row()) {
            lines.push_back({s.i64(0), r2(s.d(1) * s.d(2)), percent_rate(s.d(3))});
            sub += lines.back().sub;
        }
        if (!s.ok) return false;
    }
    sub = r2(sub);
    double tax = 0, shared = 0;
    for (size_t k = 0; k < lines.size(); k++) {
        Line& l = lines[k];
        double share = sub > 0 ? (k + 1 == lines.size() ? r2(disc - shared) : r2(disc * l.sub / sub)) : 0;
        shared += share;
        double lt = exempt ? 0 : r2((l.sub - share) * l.rate);
        tax += lt;
        if (!exec("UPDATE items SET subtotal=?, tax=?, discounts=? WHERE id=?", {l.sub, lt, share, l.id})) return false;
    }
    if (!exec("UPDATE items SET subtotal=round(gross*qty, 2), tax=0, discounts=0 WHERE ticket=? AND voided<>0", {ticketId}))
        return false;
    tax = r2(tax);
    double total = r2(sub - disc - deductions + tax);
    Stmt p(g_db, "SELECT count(*), COALESCE(sum(amount - tips - adjustment - change), 0), COALESCE(sum(adjustment), 0) "
                 "FROM payments WHERE ticket=? AND is_refund=0", {ticketId});
    if (!p.row()) return false;
    int paid = p.i(0) > 0 && p.d(1) >= total - 0.005 ? 1 : 0;
    return exec("UPDATE tickets SET subtotal=?1, tax=?2, total=?3, discounts=?4, pay_adj=?5, paid=?6, saved=max(saved, ?6) WHERE id=?7",
                {sub, tax, total, disc, r2(p.d(2)), paid, ticketId});
}

}  // namespace pos

// ---- helpers -------------------------------------------------------------------------

static const char* kItemSelect =
    "SELECT id, ticket, item_no, seq, qty, gross, subtotal, tax, discounts, deductions, modifier, voided, seat, payer, "
    "descr, parent, sent FROM items ";

static void fill_item(const Stmt& s, InteropItemInfo& it) {
    std::memset(&it, 0, sizeof it);
    it.ItemId = s.i(0);
    it.TicketId = s.i(1);
    it.ItemNumber = s.i(2);
    it.Sequence = s.i(3);
    it.Quantity = s.d(4);
    it.GrossPrice = s.d(5);
    it.SubTotal = s.d(6);
    it.Tax = s.d(7);
    it.Discounts = s.d(8);
    it.Deductions = s.d(9);
    it.Modifier = s.i(10);
    it.Voided = s.i(11);
    it.SeatNumber = s.i(12);
    it.Payer = s.i(13);
    put(it.Description, s.s(14));
    it.ItemParent = s.i(15);
    it.SentToKitchen = s.i(16);
}

// The next id in this register's ticket series, advancing it.
static int next_ticket_id() {
    int reg = register_number();
    long long base = reg > 0 ? (long long)reg * 100000 : 1, block = 100000, next = base;
    {
        Stmt s(g_db, "SELECT base, block, next FROM ticket_series WHERE register=?", {reg});
        if (s.row()) { base = s.i64(0); block = s.i64(1); next = s.i64(2); }
        else if (!s.ok) return -1;
    }
    long long used = scalar_int("SELECT max(id) FROM tickets WHERE id BETWEEN ? AND ?", {base, base + block - 1}, 0);
    if (next < base) next = base;
    if (used >= next) next = used + 1;
    if (next >= base + block) return fail(-1, "This register's ticket series is used up; a new one is needed.");
    if (!exec("INSERT INTO ticket_series(register, base, block, next) VALUES(?, ?, ?, ?) "
              "ON CONFLICT(register) DO UPDATE SET next=excluded.next", {reg, base, block, next + 1}))
        return -1;
    return (int)next;
}

static int find_item(int ticketId, int seq, long long& itemId, int& sent, int& voided) {
    Stmt s(g_db, "SELECT id, sent, voided FROM items WHERE ticket=? AND seq=?", {ticketId, seq});
    if (!s.row()) return s.ok ? fail(1, "Line " + std::to_string(seq) + " is not on this ticket.") : -1;
    itemId = s.i64(0);
    sent = s.i(1);
    voided = s.i(2);
    return 0;
}

static bool modifier_factor(int modifier, double& factor) {
    factor = 1;
    if (modifier == 0) return true;
    Stmt s(g_db, "SELECT factor FROM modifiers WHERE modifier=?", {modifier});
    if (!s.row()) return false;
    factor = s.d(0);
    return true;
}

static int done_reprice(Tx& tx, int ticketId) {
    if (!reprice(ticketId) || !tx.commit()) return db_fail(-1, "Repricing the ticket failed");
    return 0;
}

// =====================================================================================
// Tickets
// =====================================================================================

API int pos_create_ticket(int occasion, InteropTicketInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    if (occasion <= 0) occasion = 10;
    int bd = business_date();
    if (day_closed(bd)) return fail(-1, "The business day is closed.");
    Tx tx;
    int id = next_ticket_id();
    if (id <= 0) return -1;
    int number = (int)scalar_int("SELECT COALESCE(max(number), 0) + 1 FROM tickets WHERE date=?", {bd}, 1);
    long long now = now_unix();
    if (!exec("INSERT INTO tickets(id, number, register, date, time, stamp, employee, guests, occasion, table_no, customer_id, "
              "saved, paid, voided, sent, tax_exempt, delivery_time, parked, subtotal, tax, total, discounts, deductions, pay_adj, "
              "future, future_processed) VALUES(?,?,?,?,?,?,?,1,?,'',0,0,0,0,0,0,?,0,0,0,0,0,0,0,0,0)",
              {id, number, register_number(), bd, hhmmss_local(now), now, g_currentEmployee, occasion,
               pos_get_quote_time(occasion)}) ||
        !tx.commit())
        return db_fail(-1, "Creating the ticket failed");
    if (out) load_ticket(id, *out);
    return 0;
}

API int pos_get_ticket(int ticketId, InteropTicketInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    InteropTicketInfo t;
    if (!load_ticket(ticketId, t)) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (out) *out = t;
    return 0;
}

// Writes the fields a caller may change; totals and state flags stay the engine's.
API int pos_update_ticket(int ticketId, const InteropTicketInfo* in) {
    LOCK;
    if (!need_db()) return -1;
    if (!in) return fail(-1, "No ticket data.");
    Stmt s(g_db, "SELECT voided FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (s.i(0)) return fail(-1, "The ticket is voided.");
    Tx tx;
    if (!exec("UPDATE tickets SET occasion=?, delivery_time=?, guests=?, tax_exempt=?, table_no=?, employee=?, customer_id=? "
              "WHERE id=?",
              {in->Occasion, in->DeliveryTime, in->GuestCount < 0 ? 0 : in->GuestCount, in->TaxExempt ? 1 : 0,
               std::string(in->TableNumber, strnlen(in->TableNumber, sizeof in->TableNumber)), in->Employee,
               in->CustomerId, ticketId}))
        return -1;
    return done_reprice(tx, ticketId);
}

API int pos_save_ticket(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT number, date FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    int number = s.i(0), date = s.i(1);
    Tx tx;
    if (number <= 0) number = (int)scalar_int("SELECT COALESCE(max(number), 0) + 1 FROM tickets WHERE date=?", {date}, 1);
    if (!exec("UPDATE tickets SET saved=1, number=? WHERE id=?", {number, ticketId})) return -1;
    return done_reprice(tx, ticketId);
}

API int pos_get_open_tickets(InteropTicketInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     (std::string(kTicketSelect) + "WHERE t.paid=0 AND t.voided=0 AND NOT (t.future=1 AND "
                                                   "COALESCE(t.future_processed,0)=0) ORDER BY t.date, t.number").c_str(),
                     {}, fill_ticket);
}

// =====================================================================================
// Lines
// =====================================================================================

API int pos_add_item_modified(int ticketId, int itemNo, double quantity, int modifier, int parentItemId,
                              InteropItemInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    if (quantity <= 0) return fail(-1, "A quantity must be above zero.");
    Stmt m(g_db, "SELECT price, COALESCE(NULLIF(trim(tkt_descr), ''), descr) FROM menu_items WHERE item_no=?", {itemNo});
    if (!m.row()) return fail(1, "Item #" + std::to_string(itemNo) + " is not on the menu.");
    double factor;
    if (!modifier_factor(modifier, factor)) return fail(1, "Modifier " + std::to_string(modifier) + " is not known.");
    int seat = 1, payer = 1, course = 0;
    if (parentItemId > 0) {
        Stmt p(g_db, "SELECT seat, payer, course FROM items WHERE id=? AND ticket=? AND voided=0", {parentItemId, ticketId});
        if (!p.row()) return fail(1, "The parent line is not on this ticket.");
        seat = p.i(0); payer = p.i(1); course = p.i(2);
    }
    Tx tx;
    int seq = (int)scalar_int("SELECT COALESCE(max(seq), 0) + 1 FROM items WHERE ticket=?", {ticketId}, 1);
    if (!exec("INSERT INTO items(ticket, seq, item_no, parent, qty, modifier, gross, subtotal, tax, discounts, deductions, "
              "voided, seat, payer, course, sent, sent_at, bumped, descr) VALUES(?,?,?,?,?,?,?,0,0,0,0,0,?,?,?,0,0,0,?)",
              {ticketId, seq, itemNo, parentItemId > 0 ? parentItemId : 0, quantity, modifier, r2(m.d(0) * factor),
               seat, payer, course, m.s(1)}))
        return -1;
    long long id = sqlite3_last_insert_rowid(g_db);
    if (int rc = done_reprice(tx, ticketId)) return rc;
    if (out) {
        Stmt s(g_db, (std::string(kItemSelect) + "WHERE id=?").c_str(), {id});
        if (s.row()) fill_item(s, *out);
    }
    return 0;
}

API int pos_get_ticket_items(int ticketId, InteropItemInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kItemSelect) + "WHERE ticket=? ORDER BY seq").c_str(), {ticketId},
                     fill_item);
}

// Takes a line (and the lines hung off it) off the ticket. A line already sent is voided instead.
API int pos_remove_item(int ticketId, int itemSequence) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    long long id; int sent, voided;
    if (int rc = find_item(ticketId, itemSequence, id, sent, voided)) return rc;
    if (sent) return fail(-1, "That line has gone to the kitchen: void it instead.");
    Tx tx;
    if (!exec("DELETE FROM comments WHERE item IN (SELECT id FROM items WHERE id=? OR parent=?)", {id, id}) ||
        !exec("DELETE FROM items WHERE id=? OR parent=?", {id, id}))
        return -1;
    return done_reprice(tx, ticketId);
}

// Every field is written; modifier -1 keeps the line's modifier. Seat and payer carry to its add-ons.
API int pos_update_item(int ticketId, int itemSequence, double quantity, int modifier, int seatNumber, int payer) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    long long id; int sent, voided;
    if (int rc = find_item(ticketId, itemSequence, id, sent, voided)) return rc;
    if (voided) return fail(-1, "That line is voided.");
    if (quantity <= 0) return fail(-1, "A quantity must be above zero.");
    if (seatNumber < 1) seatNumber = 1;
    if (payer < 1 || payer > 20) return fail(-1, "A payer is 1 to 20.");
    Tx tx;
    if (modifier >= 0) {
        double factor;
        if (!modifier_factor(modifier, factor)) return fail(1, "Modifier " + std::to_string(modifier) + " is not known.");
        if (!exec("UPDATE items SET modifier=?, gross=round(COALESCE((SELECT price FROM menu_items m WHERE m.item_no=items.item_no), "
                  "gross) * ?, 2) WHERE id=? AND modifier<>?", {modifier, factor, id, modifier}))
            return -1;
    }
    if (!exec("UPDATE items SET qty=? WHERE id=?", {quantity, id}) ||
        !exec("UPDATE items SET seat=?, payer=? WHERE id=? OR parent=?", {seatNumber, payer, id, id}))
        return -1;
    return done_reprice(tx, ticketId);
}

// =====================================================================================
// Comments, courses
// =====================================================================================

API int pos_add_comment(int ticketId, int itemId, const char* text) {
    LOCK;
    if (!need_db()) return -1;
    std::string t = trim(str(text));
    if (t.empty()) return fail(-1, "A comment needs some text.");
    if (!scalar_int("SELECT count(*) FROM tickets WHERE id=?", {ticketId}, 0))
        return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (itemId > 0 && !scalar_int("SELECT count(*) FROM items WHERE id=? AND ticket=?", {itemId, ticketId}, 0))
        return fail(1, "That line is not on this ticket.");
    int seq = (int)scalar_int("SELECT COALESCE(max(seq), 0) + 1 FROM comments WHERE ticket=?", {ticketId}, 1);
    return exec("INSERT INTO comments(ticket, item, seq, text) VALUES(?,?,?,?)", {ticketId, itemId > 0 ? itemId : 0, seq, t})
               ? 0 : -1;
}

API int pos_get_ticket_comments(int ticketId, InteropCommentInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT id, ticket, item, seq, text FROM comments WHERE ticket=? ORDER BY seq, id",
                     {ticketId}, [](const Stmt& s, InteropCommentInfo& c) {
                         c.CommentId = s.i(0); c.TicketId = s.i(1); c.ItemId = s.i(2); c.Sequence = s.i(3);
                         put(c.Text, s.s(4));
                     });
}

// Course 0-9 on an unsent top-level line; its add-ons follow it.
API int pos_set_item_course(int itemId, int course) {
    LOCK;
    if (!need_db()) return -1;
    if (course < 0 || course > 9) return fail(-1, "A course is 0 to 9.");
    Stmt s(g_db, "SELECT ticket, parent, sent, voided FROM items WHERE id=?", {itemId});
    if (!s.row()) return fail(1, "No such line.");
    if (s.i(1) > 0) return fail(-1, "An add-on goes with its line's course.");
    if (s.i(2)) return fail(-1, "That line has already gone to the kitchen.");
    if (s.i(3)) return fail(-1, "That line is voided.");
    return exec("UPDATE items SET course=? WHERE id=? OR parent=?", {course, itemId, itemId}) ? 0 : -1;
}

API int pos_get_ticket_courses(int ticketId, InteropItemCourse* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT id, parent, course, sent FROM items WHERE ticket=? ORDER BY seq", {ticketId},
                     [](const Stmt& s, InteropItemCourse& c) {
                         c.ItemId = s.i(0); c.ItemParent = s.i(1); c.Course = s.i(2); c.SentToKitchen = s.i(3);
                     });
}

// Per course of the ticket's live top-level lines. A course is held while it has unsent
// lines, none of it has gone out, and a lower course is on the ticket: it waits to be fired.
API int pos_get_course_summary(int ticketId, InteropCourseSummary* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT course, count(*), sum(sent=0), sum(sent<>0), "
                     "(sum(sent=0) > 0 AND sum(sent<>0) = 0 AND EXISTS(SELECT 1 FROM items o WHERE o.ticket=i.ticket "
                     "AND o.voided=0 AND o.parent=0 AND o.course > 0 AND o.course < i.course)) "
                     "FROM items i WHERE ticket=? AND voided=0 AND parent=0 AND course > 0 GROUP BY course ORDER BY course",
                     {ticketId}, [](const Stmt& s, InteropCourseSummary& c) {
                         c.Course = s.i(0); c.ItemCount = s.i(1); c.UnsentCount = s.i(2); c.SentCount = s.i(3);
                         c.Held = s.i(4);
                     });
}

// =====================================================================================
// Splits, combine
// =====================================================================================

API int pos_split_item_to_payer(int ticketId, int itemSequence, int newPayer) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    if (newPayer < 1 || newPayer > 20) return fail(-1, "A payer is 1 to 20.");
    long long id; int sent, voided;
    if (int rc = find_item(ticketId, itemSequence, id, sent, voided)) return rc;
    if (voided) return fail(-1, "That line is voided.");
    return exec("UPDATE items SET payer=? WHERE id=? OR parent=?", {newPayer, id, id}) ? 0 : -1;
}

// Payer 1 is the whole check, so seat N pays as payer N+1 (at most 20).
API int pos_split_by_seat(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    Tx tx;
    if (!exec("UPDATE items SET payer=min(max(seat, 1) + 1, 20) WHERE ticket=? AND parent=0", {ticketId}) ||
        !exec("UPDATE items SET payer=(SELECT p.payer FROM items p WHERE p.id=items.parent) WHERE ticket=? AND parent>0",
              {ticketId}) ||
        !tx.commit())
        return -1;
    return 0;
}

API int pos_get_payer_total(int ticketId, int payer, double* outSubtotal, double* outTax, double* outTotal) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT COALESCE(sum(subtotal),0), COALESCE(sum(tax),0), COALESCE(sum(discounts),0), "
                 "(SELECT count(*) FROM tickets WHERE id=?) FROM items WHERE ticket=? AND payer=? AND voided=0",
           {ticketId, ticketId, payer});
    if (!s.row()) return -1;
    if (!s.i(3)) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (outSubtotal) *outSubtotal = r2(s.d(0));
    if (outTax) *outTax = r2(s.d(1));
    if (outTotal) *outTotal = r2(s.d(0) - s.d(2) + s.d(1));
    return 0;
}

// Moves the source's lines, comments and discounts onto the destination; the source is voided empty.
API int pos_combine_tickets(int sourceTicketId, int destTicketId) {
    LOCK;
    if (!need_db()) return -1;
    if (sourceTicketId == destTicketId) return fail(-1, "A ticket cannot be combined with itself.");
    if (int rc = open_ticket(sourceTicketId)) return rc;
    if (int rc = open_ticket(destTicketId)) return rc;
    if (scalar_int("SELECT count(*) FROM payments WHERE ticket=?", {sourceTicketId}, 0))
        return fail(-1, "The ticket being moved has payments on it.");
    Tx tx;
    const Vals v = {destTicketId, destTicketId, sourceTicketId};
    if (!exec("UPDATE items SET seq = seq + (SELECT COALESCE(max(seq),0) FROM items WHERE ticket=?), ticket=? WHERE ticket=?", v) ||
        !exec("UPDATE comments SET seq = seq + (SELECT COALESCE(max(seq),0) FROM comments WHERE ticket=?), ticket=? WHERE ticket=?", v) ||
        !exec("UPDATE applied_discounts SET seq = seq + (SELECT COALESCE(max(seq),0) FROM applied_discounts WHERE ticket=?), "
              "ticket=? WHERE ticket=?", v) ||
        !exec("UPDATE tickets SET voided=1 WHERE id=?", {sourceTicketId}) ||
        !exec("INSERT INTO void_details(ticket, item_seq, reason, reason_descr, open_emp, auth_emp, comment, at) "
              "SELECT id, 0, 0, 'Combined', employee, ?, ?, ? FROM tickets WHERE id=?",
              {g_currentEmployee, "Combined into ticket " + std::to_string(destTicketId), now_unix(), sourceTicketId}) ||
        !reprice(sourceTicketId))
        return -1;
    return done_reprice(tx, destTicketId);
}

// =====================================================================================
// Park, future orders
// =====================================================================================

API int pos_park_ticket(int ticketId, const char* label) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    Tx tx;
    if (!exec("UPDATE tickets SET parked=1, park_label=?, parked_at=?, saved=1 WHERE id=?",
              {trim(str(label)), now_unix(), ticketId}))
        return -1;
    return done_reprice(tx, ticketId);
}

API int pos_retrieve_ticket(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM tickets WHERE id=? AND parked=1", {ticketId}, 0))
        return fail(1, "That ticket is not parked.");
    return exec("UPDATE tickets SET parked=0 WHERE id=?", {ticketId}) ? 0 : -1;
}

API int pos_get_parked_tickets(InteropParkedTicketInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT t.id, t.number, COALESCE(t.parked_at,0), (SELECT count(*) FROM items i WHERE i.ticket=t.id AND "
                     "i.voided=0 AND i.parent=0), t.total, t.table_no, t.park_label FROM tickets t "
                     "WHERE t.parked=1 AND t.paid=0 AND t.voided=0 ORDER BY t.parked_at, t.id",
                     {}, [](const Stmt& s, InteropParkedTicketInfo& p) {
                         p.TicketId = s.i(0); p.TicketNumber = s.i(1); p.ParkedAt = s.i(2); p.ItemCount = s.i(3);
                         p.Total = s.d(4); put(p.TableNumber, s.s(5)); put(p.ParkedLabel, s.s(6));
                     });
}

API int pos_is_future_order(int ticketId, int* outIsFuture) {
    LOCK;
    if (outIsFuture) *outIsFuture = 0;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT future=1 AND COALESCE(future_processed,0)=0 FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (outIsFuture) *outIsFuture = s.i(0);
    return 0;
}

API int pos_make_future_order(int ticketId, int futureDate, int futureTime, int extraTime) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    int m = (futureDate / 100) % 100, d = futureDate % 100;
    if (futureDate < 19000101 || m < 1 || m > 12 || d < 1 || d > 31) return fail(-1, "A future date is yyyymmdd.");
    if (futureTime < 0 || futureTime / 10000 > 23 || (futureTime / 100) % 100 > 59) return fail(-1, "A future time is HHmmss.");
    if (extraTime < 0 || extraTime > 120) return fail(-1, "Extra time is 0 to 120 minutes.");
    if (scalar_int("SELECT count(*) FROM items WHERE ticket=? AND sent<>0", {ticketId}, 0))
        return fail(-1, "Part of this ticket has already gone to the kitchen.");
    long long now = now_unix();
    return exec("UPDATE tickets SET future=1, future_date=?, future_time=?, future_extra=?, future_processed=0, "
                "entered_date=?, entered_time=? WHERE id=?",
                {futureDate, futureTime, extraTime, business_date(), hhmmss_local(now), ticketId}) ? 0 : -1;
}

// Released when its kitchen start (scheduled time less the quote and extra minutes) has come;
// the conditional update makes sure only one terminal takes it.
API int pos_release_future_order(int ticketId, int* released) {
    LOCK;
    if (released) *released = 0;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT future, COALESCE(future_processed,0), future_date, future_time, COALESCE(future_extra,0), occasion "
                 "FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (s.i(0) != 1 || s.i(1)) return 0;
    int date = s.i(2), time = s.i(3), lead = s.i(4) + pos_get_quote_time(s.i(5));
    std::tm tm{};
    tm.tm_year = date / 10000 - 1900; tm.tm_mon = (date / 100) % 100 - 1; tm.tm_mday = date % 100;
    tm.tm_hour = time / 10000; tm.tm_min = (time / 100) % 100; tm.tm_sec = time % 100; tm.tm_isdst = -1;
    if (now_unix() < (long long)std::mktime(&tm) - (long long)lead * 60) return 0;
    if (!exec("UPDATE tickets SET future_processed=1 WHERE id=? AND future=1 AND COALESCE(future_processed,0)=0", {ticketId}))
        return -1;
    bool took = sqlite3_changes(g_db) > 0;
    if (released) *released = took ? 1 : 0;
    return took ? kitchen_send(ticketId, -1, nullptr) : 0;   // released = its lines go to the kitchen
}

// =====================================================================================
// Voids
// =====================================================================================

API int pos_get_void_reasons(InteropVoidReasonInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT code, descr, show FROM void_reasons WHERE show<>0 ORDER BY code", {},
                     [](const Stmt& s, InteropVoidReasonInfo& r) {
                         r.ReasonCode = s.i(0); put(r.Description, s.s(1)); r.Show = s.i(2);
                     });
}

// Payments still standing: a card payment voided on its terminal, or one refunded in full, no longer counts.
static long long live_payments(int ticketId) {
    return scalar_int("SELECT count(*) FROM payments p WHERE p.ticket=? AND p.is_refund=0 AND NOT EXISTS("
                      "SELECT 1 FROM card_records c WHERE c.payment=p.id AND c.voided<>0) AND p.amount - p.change + "
                      "(SELECT COALESCE(sum(r.amount),0) FROM payments r WHERE r.refund_of=p.id AND r.is_refund=1) > 0.005",
                      {ticketId}, 0);
}

// The authorising employee must hold the void right.
static int check_voider(int authorizingEmployee, int reasonCode, std::string& reasonText) {
    InteropEmployeeInfo e;
    if (!load_employee(authorizingEmployee, e)) return fail(-1, "A void needs the employee who authorises it.");
    if (!employee_has(e, "can_void")) return fail(-1, std::string(e.FirstName) + " " + e.LastName + " cannot void.");
    reasonText = scalar_text("SELECT descr FROM void_reasons WHERE code=?", {reasonCode}, "");
    if (reasonText.empty() && scalar_int("SELECT count(*) FROM void_reasons", {}, 0))
        return fail(-1, "Void reason " + std::to_string(reasonCode) + " is not known.");
    return 0;
}

API int pos_void_item_with_reason(int ticketId, int itemSequence, int reasonCode, int authorizingEmployee, const char* comment) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    long long id; int sent, voided;
    if (int rc = find_item(ticketId, itemSequence, id, sent, voided)) return rc;
    if (voided) return fail(-1, "That line is already voided.");
    std::string reason;
    if (int rc = check_voider(authorizingEmployee, reasonCode, reason)) return rc;
    Tx tx;
    if (!exec("UPDATE items SET voided=1 WHERE id=? OR parent=?", {id, id}) ||
        !exec("INSERT INTO void_details(ticket, item_seq, reason, reason_descr, open_emp, auth_emp, comment, at) "
              "SELECT id, ?, ?, ?, employee, ?, ?, ? FROM tickets WHERE id=?",
              {itemSequence, reasonCode, reason, authorizingEmployee, trim(str(comment)), now_unix(), ticketId}))
        return -1;
    return done_reprice(tx, ticketId);
}

API int pos_void_ticket_with_reason(int ticketId, int reasonCode, int authorizingEmployee, const char* comment) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT voided FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (s.i(0)) return fail(-1, "The ticket is already voided.");
    if (live_payments(ticketId)) return fail(-1, "The ticket has payments: remove or refund them first.");
    std::string reason;
    if (int rc = check_voider(authorizingEmployee, reasonCode, reason)) return rc;
    Tx tx;
    if (!exec("UPDATE tickets SET voided=1, parked=0 WHERE id=?", {ticketId}) ||
        !exec("INSERT INTO void_details(ticket, item_seq, reason, reason_descr, open_emp, auth_emp, comment, at) "
              "SELECT id, 0, ?, ?, employee, ?, ?, ? FROM tickets WHERE id=?",
              {reasonCode, reason, authorizingEmployee, trim(str(comment)), now_unix(), ticketId}))
        return -1;
    return done_reprice(tx, ticketId);
}

// Whether the till lets the ticket be voided (or refunded): it exists, is not voided, and its
// business day is still open. A card payment on it is voided on the terminal first, by the page.
API int pos_can_void_ticket(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT voided, date FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return s.ok ? fail(1, "Ticket " + std::to_string(ticketId) + " was not found.") : -1;
    if (s.i(0)) return fail(-1, "the ticket is already voided.");
    if (day_closed(s.i(1))) return fail(-1, "its business day is closed.");
    return 0;
}

// The plain void (no reason code): used when no void reasons are set up and for an online
// order that could not be built. Its payments stay on it, for the audit.
API int pos_void_ticket(int ticketId, int employeeId, const char* reason) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT voided FROM tickets WHERE id=?", {ticketId});
    if (!s.row()) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (s.i(0)) return fail(-1, "The ticket is already voided.");
    Tx tx;
    if (!exec("UPDATE tickets SET voided=1, parked=0 WHERE id=?", {ticketId}) ||
        !exec("INSERT INTO void_details(ticket, item_seq, reason, reason_descr, open_emp, auth_emp, comment, at) "
              "SELECT id, 0, 0, '', employee, ?, ?, ? FROM tickets WHERE id=?",
              {employeeId, trim(str(reason)), now_unix(), ticketId}))
        return -1;
    return done_reprice(tx, ticketId);
}

API int pos_price_ticket(int ticketId) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM tickets WHERE id=?", {ticketId}, 0))
        return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    Tx tx;
    return done_reprice(tx, ticketId);
}

// Newest first, at most limit.
API int pos_get_recent_tickets(int limit, InteropTicketInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kTicketSelect) + "ORDER BY t.stamp DESC, t.id DESC LIMIT ?").c_str(),
                     {limit < 0 ? 0 : limit}, fill_ticket);
}

// Every ticket of a business date, whatever its state.
API int pos_get_tickets_by_date(int date, InteropTicketInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kTicketSelect) + "WHERE t.date=? ORDER BY t.number, t.id").c_str(),
                     {date}, fill_ticket);
}

// =====================================================================================
// Online orders
// =====================================================================================

API int pos_set_ticket_online(int ticketId, const char* source, const char* reference, const char* orderId) {
    LOCK;
    if (!need_db()) return -1;
    std::string order = trim(str(orderId));
    if (!order.empty() && scalar_int("SELECT count(*) FROM tickets WHERE online_order=? AND id<>?", {order, ticketId}, 0))
        return fail(-1, "Online order " + order + " is already on another ticket.");
    if (!exec("UPDATE tickets SET online_source=?, online_ref=?, online_order=? WHERE id=?",
              {trim(str(source)), trim(str(reference)), order.empty() ? Val() : Val(order), ticketId}))
        return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
}

API int pos_find_ticket_by_online_order(const char* orderId, int* outTicketId) {
    LOCK;
    if (outTicketId) *outTicketId = 0;
    if (!need_db()) return -1;
    std::string order = trim(str(orderId));
    long long id = order.empty() ? 0 : scalar_int("SELECT id FROM tickets WHERE online_order=?", {order}, 0);
    if (!id) return fail(1, "No ticket has online order " + order + ".");
    if (outTicketId) *outTicketId = (int)id;
    return 0;
}
