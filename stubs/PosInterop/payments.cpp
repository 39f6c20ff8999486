// payments.cpp — stand-in for the native PosInterop engine: pay types, payments and
// tender prices, card records, discounts and coupons, bar tabs, drawer events.
//
// A payment's Amount includes its tip; what it pays of the ticket is
// Amount - Tips - Adjustment - ChangeGiven. Change is given only by a cash pay type
// (pay key CASH), on the part above the balance; other tenders may not overpay.
// No surcharge is configured, so a tender's price is the balance due.
#include "engine.h"

using namespace pos;

static const char* kPaymentSelect =
    "SELECT id, ticket, pay_type, payer, employee, at, is_refund, COALESCE(refund_of,0), amount, tips, adjustment, change, "
    "label, COALESCE(refund_reason,'') FROM payments ";

static void fill_payment(const Stmt& s, InteropPaymentInfo& p) {
    std::memset(&p, 0, sizeof p);
    p.PaymentId = s.i(0); p.TicketId = s.i(1); p.PayType = s.i(2); p.Payer = s.i(3); p.EmployeeId = s.i(4);
    p.TenderTime = s.i(5); p.IsRefund = s.i(6); p.RefundOf = s.i(7);
    p.Amount = s.d(8); p.Tips = s.d(9); p.Adjustment = s.d(10); p.ChangeGiven = s.d(11);
    put(p.Label, s.s(12));
    put(p.RefundReason, s.s(13));
}

namespace pos {

int add_payment_row(int ticketId, int payType, double amount, double tips, double adjustment, const std::string& label,
                    int payer, bool online, InteropPaymentInfo* out) {
    if (int rc = open_ticket(ticketId)) return rc;
    amount = r2(amount); tips = r2(tips); adjustment = r2(adjustment);
    if (amount <= 0) return fail(-1, "A payment must be above zero.");
    if (tips < 0 || tips > amount) return fail(-1, "The tip must be between zero and the amount.");
    if (payer < 1 || payer > 20) payer = 1;
    Stmt pt(g_db, "SELECT upper(trim(COALESCE(pay_key,''))) FROM pay_types WHERE pay_type=?", {payType});
    if (!pt.row()) return fail(1, "Pay type " + std::to_string(payType) + " is not set up.");
    bool cash = pt.s(0) == "CASH" && !online;
    if (!reprice(ticketId)) return db_fail(-1, "Pricing the ticket failed");
    InteropTicketInfo t;
    load_ticket(ticketId, t);
    double applied = r2(amount - tips - adjustment), change = 0;
    if (applied > t.BalanceDue + 0.005) {
        if (!cash) return fail(-1, "That is more than the balance due.");
        change = r2(applied - t.BalanceDue);
    }
    Tx tx;
    if (!exec("INSERT INTO payments(ticket, pay_type, payer, employee, at, amount, tips, adjustment, change, label, online, "
              "is_refund, refund_of, refund_reason, tip_entered) VALUES(?,?,?,?,?,?,?,?,?,?,?,0,0,'',?)",
              {ticketId, payType, payer, g_currentEmployee, now_unix(), amount, tips, adjustment, change, label,
               online ? 1 : 0, tips > 0 ? 1 : 0}))
        return -1;
    long long id = sqlite3_last_insert_rowid(g_db);
    if (!reprice(ticketId) || !tx.commit()) return db_fail(-1, "Recording the payment failed");
    if (out) {
        Stmt s(g_db, (std::string(kPaymentSelect) + "WHERE id=?").c_str(), {id});
        if (s.row()) fill_payment(s, *out);
    }
    return 0;
}

}  // namespace pos

// =====================================================================================
// Pay types, payments
// =====================================================================================

API int pos_get_pay_types(InteropPayTypeInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT pay_type, descr, pay_key, ask_tips, accept_card, gline FROM pay_types "
                                         "ORDER BY pay_type", {},
                     [](const Stmt& s, InteropPayTypeInfo& p) {
                         p.PayType = s.i(0); put(p.Description, s.s(1)); put(p.PayKey, s.s(2));
                         p.AskForTips = s.i(3); p.AcceptCard = s.i(4); p.GLine = s.i(5);
                     });
}

API int pos_get_ticket_payments(int ticketId, InteropPaymentInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kPaymentSelect) + "WHERE ticket=? ORDER BY id").c_str(), {ticketId},
                     fill_payment);
}

API int pos_add_payment(int ticketId, int payType, double amount, double tips, int payer, InteropPaymentInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    return add_payment_row(ticketId, payType, amount, tips, 0, "", payer, false, out);
}

API int pos_add_terminal_payment(int ticketId, int payType, double amount, double tips, double adjustment, const char* label,
                                 InteropPaymentInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    return add_payment_row(ticketId, payType, amount, tips, adjustment, trim(str(label)), 1, false, out);
}

// Clears a payment taken on a ticket still open or just paid by it; not a refund line.
API int pos_remove_payment(int paymentId) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT p.ticket, p.is_refund, t.voided FROM payments p JOIN tickets t ON t.id=p.ticket WHERE p.id=?",
           {paymentId});
    if (!s.row()) return fail(1, "Payment " + std::to_string(paymentId) + " was not found.");
    if (s.i(1)) return fail(-1, "A refund cannot be removed.");
    if (s.i(2)) return fail(-1, "The ticket is voided.");
    int ticketId = s.i(0);
    Tx tx;
    if (!exec("DELETE FROM card_records WHERE payment=?", {paymentId}) || !exec("DELETE FROM payments WHERE id=?", {paymentId}) ||
        !reprice(ticketId) || !tx.commit())
        return db_fail(-1, "Removing the payment failed");
    return 0;
}

API int pos_price_for_tender(int ticketId, int payType, InteropTenderPrice* out) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM pay_types WHERE pay_type=?", {payType}, 0))
        return fail(1, "Pay type " + std::to_string(payType) + " is not set up.");
    InteropTicketInfo t;
    if (!load_ticket(ticketId, t)) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    if (out) {
        std::memset(out, 0, sizeof *out);
        out->Base = t.BalanceDue;
        out->Total = t.BalanceDue;
    }
    return 0;
}

// Empty strings are not stored (an existing value is kept).
API int pos_record_card_details(int ticketId, int paymentId, double amount, const char* processor, const char* cardBrand,
                                const char* cardType, const char* lastFour, const char* entryMode, const char* authCode,
                                const char* reference, const char* emvAid, const char* emvTvr, const char* emvTsi,
                                const char* terminalId, const char* batchNo, const char* transNo, const char* token) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM payments WHERE id=? AND ticket=?", {paymentId, ticketId}, 0))
        return fail(1, "That payment is not on this ticket.");
    auto v = [](const char* p) { std::string s = trim(str(p)); return s.empty() ? Val() : Val(s); };
    return exec("INSERT INTO card_records(payment, ticket, amount, processor, brand, type, last4, entry, auth, ref, emv_aid, "
                "emv_tvr, emv_tsi, terminal, batch, trans, token, voided) VALUES(?1,?2,?3,?4,?5,?6,?7,?8,?9,?10,?11,?12,?13,?14,?15,?16,?17,0) "
                "ON CONFLICT(payment) DO UPDATE SET amount=excluded.amount, processor=COALESCE(excluded.processor, processor), "
                "brand=COALESCE(excluded.brand, brand), type=COALESCE(excluded.type, type), last4=COALESCE(excluded.last4, last4), "
                "entry=COALESCE(excluded.entry, entry), auth=COALESCE(excluded.auth, auth), ref=COALESCE(excluded.ref, ref), "
                "emv_aid=COALESCE(excluded.emv_aid, emv_aid), emv_tvr=COALESCE(excluded.emv_tvr, emv_tvr), "
                "emv_tsi=COALESCE(excluded.emv_tsi, emv_tsi), terminal=COALESCE(excluded.terminal, terminal), "
                "batch=COALESCE(excluded.batch, batch), trans=COALESCE(excluded.trans, trans), token=COALESCE(excluded.token, token)",
                {paymentId, ticketId, r2(amount), v(processor), v(cardBrand), v(cardType), v(lastFour), v(entryMode), v(authCode),
                 v(reference), v(emvAid), v(emvTvr), v(emvTsi), v(terminalId), v(batchNo), v(transNo), v(token)})
               ? 0 : -1;
}

// Paid elsewhere (an online storefront): never cash, so it gives no change.
API int pos_add_online_payment(int ticketId, int payType, double amount, double tips, InteropPaymentInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    return add_payment_row(ticketId, payType, amount, tips, 0, "", 1, true, out);
}

// A refund is a payment row of its own with a negative amount, against the payment it returns;
// at most what that payment kept (less its change) and is not yet refunded. The ticket stays sold.
API int pos_refund_payment(int ticketId, int paymentId, double amount, const char* reason, int employeeId,
                           InteropPaymentInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    amount = r2(amount);
    if (amount <= 0) return fail(-1, "A refund must be above zero.");
    Stmt s(g_db, "SELECT p.pay_type, p.payer, p.amount - p.change, p.is_refund, t.voided, "
                 "(SELECT COALESCE(sum(-r.amount),0) FROM payments r WHERE r.refund_of=p.id AND r.is_refund=1) "
                 "FROM payments p JOIN tickets t ON t.id=p.ticket WHERE p.id=? AND p.ticket=?", {paymentId, ticketId});
    if (!s.row()) return s.ok ? fail(1, "That payment is not on this ticket.") : -1;
    if (s.i(3)) return fail(-1, "A refund cannot be refunded.");
    if (s.i(4)) return fail(-1, "The ticket is voided.");
    double left = r2(s.d(2) - s.d(5));
    if (amount > left + 0.005) {
        char m[96];
        std::snprintf(m, sizeof m, "That is more than is left to refund on this payment (%.2f).", left);
        return fail(-1, m);
    }
    Tx tx;
    if (!exec("INSERT INTO payments(ticket, pay_type, payer, employee, at, amount, tips, adjustment, change, label, online, "
              "is_refund, refund_of, refund_reason, tip_entered) VALUES(?,?,?,?,?,?,0,0,0,'',0,1,?,?,0)",
              {ticketId, s.i(0), s.i(1), employeeId, now_unix(), -amount, paymentId, trim(str(reason))}))
        return -1;
    long long id = sqlite3_last_insert_rowid(g_db);
    if (!tx.commit()) return db_fail(-1, "Recording the refund failed");
    if (out) {
        Stmt r(g_db, (std::string(kPaymentSelect) + "WHERE id=?").c_str(), {id});
        if (r.row()) fill_payment(r, *out);
    }
    return 0;
}

// Per ticket dated in the range with a refund: what its payments kept, and what went back.
API int pos_get_ticket_refunds(int dateFrom, int dateTo, int* ticketIds, double* collected, double* refunded, int maxRows,
                               int* count) {
    LOCK;
    if (count) *count = 0;
    if (!need_db()) return -1;
    if (!ticketIds || !collected || !refunded) return fail(-1, "No output arrays.");
    Stmt s(g_db, "SELECT p.ticket, sum(CASE WHEN p.is_refund=0 THEN p.amount - p.change ELSE 0 END), "
                 "sum(CASE WHEN p.is_refund<>0 THEN -p.amount ELSE 0 END) FROM payments p JOIN tickets t ON t.id=p.ticket "
                 "WHERE t.date BETWEEN ? AND ? GROUP BY p.ticket HAVING sum(p.is_refund<>0) > 0 ORDER BY p.ticket",
           {dateFrom, dateTo});
    int n = 0;
    while (n < maxRows && s.row()) {
        ticketIds[n] = s.i(0); collected[n] = r2(s.d(1)); refunded[n] = r2(s.d(2));
        n++;
    }
    if (!s.ok) return -1;
    if (count) *count = n;
    return 0;
}

API int pos_get_card_details(int paymentId, InteropCardDetails* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT payment, ticket, voided, amount, processor, brand, type, last4, entry, auth, ref, emv_aid, emv_tvr, "
                 "emv_tsi, terminal, batch, trans, void_ref FROM card_records WHERE payment=?", {paymentId});
    if (!s.row()) return s.ok ? fail(1, "No card record for payment " + std::to_string(paymentId) + ".") : -1;
    if (!out) return 0;
    InteropCardDetails& c = *out;
    c.Found = 1; c.PaymentId = s.i(0); c.TicketId = s.i(1); c.Voided = s.i(2); c.Amount = s.d(3);
    put(c.Processor, s.s(4)); put(c.CardBrand, s.s(5)); put(c.CardType, s.s(6)); put(c.LastFour, s.s(7));
    put(c.EntryMode, s.s(8)); put(c.AuthCode, s.s(9)); put(c.Reference, s.s(10)); put(c.EmvAid, s.s(11));
    put(c.EmvTvr, s.s(12)); put(c.EmvTsi, s.s(13)); put(c.TerminalId, s.s(14)); put(c.BatchNo, s.s(15));
    put(c.TransNo, s.s(16)); put(c.VoidReference, s.s(17));
    return 0;
}

API int pos_record_card_void(int paymentId, const char* reference) {
    LOCK;
    if (!need_db()) return -1;
    if (!exec("UPDATE card_records SET voided=1, void_ref=? WHERE payment=?", {trim(str(reference)), paymentId})) return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "No card record for payment " + std::to_string(paymentId) + ".");
}

// The card record of a refund line (paymentId is the refund's own row).
API int pos_record_card_refund(int ticketId, int paymentId, double amount, const char* processor, const char* cardBrand,
                               const char* cardType, const char* lastFour, const char* entryMode, const char* authCode,
                               const char* reference, const char* terminalId, const char* batchNo, const char* transNo) {
    LOCK;
    return pos_record_card_details(ticketId, paymentId, amount, processor, cardBrand, cardType, lastFour, entryMode, authCode,
                                   reference, "", "", "", terminalId, batchNo, transNo, "");
}

// Batch and transaction numbers match as numbers when both sides are digits ("02784" = "2784").
static bool same_number(const std::string& a, const std::string& b) {
    auto digits = [](const std::string& v) { return !v.empty() && v.find_first_not_of("0123456789") == std::string::npos; };
    if (!digits(a) || !digits(b)) return a == b;
    size_t i = a.find_first_not_of('0'), j = b.find_first_not_of('0');
    return a.substr(i == std::string::npos ? a.size() : i) == b.substr(j == std::string::npos ? b.size() : j);
}

// The sale (not a refund) taken on that terminal, batch and transaction: ticket id, then payment id.
API int pos_find_card_payment(const char* terminalId, const char* batchNo, const char* transNo, int* outTicketId,
                              int* outPaymentId) {
    LOCK;
    if (outTicketId) *outTicketId = 0;
    if (outPaymentId) *outPaymentId = 0;
    if (!need_db()) return -1;
    std::string batch = trim(str(batchNo)), trans = trim(str(transNo));
    Stmt s(g_db, "SELECT c.ticket, c.payment, trim(COALESCE(c.batch,'')), trim(COALESCE(c.trans,'')) FROM card_records c "
                 "JOIN payments p ON p.id=c.payment WHERE p.is_refund=0 AND trim(COALESCE(c.terminal,''))=? ORDER BY c.payment DESC",
           {trim(str(terminalId))});
    while (s.row()) {
        if (!same_number(s.s(2), batch) || !same_number(s.s(3), trans)) continue;
        if (outTicketId) *outTicketId = s.i(0);
        if (outPaymentId) *outPaymentId = s.i(1);
        return 0;
    }
    return s.ok ? fail(1, "No card sale has terminal " + str(terminalId) + ", batch " + batch + ", transaction " + trans + ".") : -1;
}

// =====================================================================================
// Discounts and coupons
// =====================================================================================

API int pos_get_deductions(InteropDeductionInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT id, descr, user_selectable, COALESCE(coupon_code,0) FROM deductions ORDER BY id",
                     {}, [](const Stmt& s, InteropDeductionInfo& d) {
                         d.Id = s.i(0); put(d.Description, s.s(1)); d.UserSelectable = s.i(2); d.CouponCode = s.i(3);
                     });
}

API int pos_get_coupon_discounts(int couponCode, int* outIds, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(outIds, max);
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT id FROM deductions WHERE coupon_code=? AND ?>0 ORDER BY id", {couponCode, couponCode});
    int n = 0;
    while (n < max && s.row()) outIds[n++] = s.i(0);
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

static const char* kDiscountSelect =
    "SELECT id, ticket, seq, deduction, amount, payer, employee, at, descr FROM applied_discounts ";

static void fill_discount(const Stmt& s, InteropAppliedDiscountInfo& d) {
    std::memset(&d, 0, sizeof d);
    d.Id = s.i(0); d.TicketId = s.i(1); d.Sequence = s.i(2); d.DeductionId = s.i(3); d.Amount = s.d(4);
    d.Payer = s.i(5); d.EmployeeId = s.i(6); d.DiscTime = s.i(7); put(d.Description, s.s(8));
}

API int pos_get_applied_discounts(int ticketId, InteropAppliedDiscountInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kDiscountSelect) + "WHERE ticket=? ORDER BY seq").c_str(), {ticketId},
                     fill_discount);
}

// A discount in money, at most what is left of the subtotal, by an employee with the right.
API int pos_add_discount(int ticketId, int deductionId, double amount, int payer, InteropAppliedDiscountInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    amount = r2(amount);
    if (amount <= 0) return fail(-1, "A discount must be above zero.");
    std::string descr = scalar_text("SELECT descr FROM deductions WHERE id=?", {deductionId}, "\x01");
    if (descr == "\x01") return fail(1, "Discount " + std::to_string(deductionId) + " is not set up.");
    int emp = approver_for("can_discount");
    if (!emp) return fail(-1, "Discounts need the discount permission or a manager's approval.");
    InteropTicketInfo t;
    load_ticket(ticketId, t);
    if (amount > r2(t.SubTotal - t.TotalDiscounts) + 0.005) return fail(-1, "The discount is more than what is left of the subtotal.");
    Tx tx;
    int seq = (int)scalar_int("SELECT COALESCE(max(seq), 0) + 1 FROM applied_discounts WHERE ticket=?", {ticketId}, 1);
    if (!exec("INSERT INTO applied_discounts(ticket, seq, deduction, amount, payer, employee, at, descr) VALUES(?,?,?,?,?,?,?,?)",
              {ticketId, seq, deductionId, amount, payer < 1 ? 1 : payer, emp, now_unix(), descr}))
        return -1;
    long long id = sqlite3_last_insert_rowid(g_db);
    if (!reprice(ticketId) || !tx.commit()) return db_fail(-1, "Applying the discount failed");
    if (out) {
        Stmt s(g_db, (std::string(kDiscountSelect) + "WHERE id=?").c_str(), {id});
        if (s.row()) fill_discount(s, *out);
    }
    return 0;
}

API int pos_remove_discount(int ticketId, int sequence) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    Tx tx;
    if (!exec("DELETE FROM applied_discounts WHERE ticket=? AND seq=?", {ticketId, sequence})) return -1;
    if (sqlite3_changes(g_db) == 0) return fail(1, "That discount is not on this ticket.");
    if (!reprice(ticketId) || !tx.commit()) return db_fail(-1, "Removing the discount failed");
    return 0;
}

// =====================================================================================
// Bar tabs (status 0 open, 1 closed)
// =====================================================================================

API int pos_open_tab(int ticketId, const char* tabName, int* tabId) {
    LOCK;
    if (tabId) *tabId = 0;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    long long have = scalar_int("SELECT id FROM tabs WHERE ticket=?", {ticketId}, 0);
    if (have) {
        if (scalar_int("SELECT status FROM tabs WHERE id=?", {have}, 1)) return fail(-1, "This ticket's tab is closed.");
        if (tabId) *tabId = (int)have;
        return 0;
    }
    std::string name = trim(str(tabName));
    if (name.empty()) name = "Tab #" + std::to_string(scalar_int("SELECT number FROM tickets WHERE id=?", {ticketId}, 0));
    if (!exec("INSERT INTO tabs(ticket, name, status, opened_at, opened_by, has_hold, hold_amount) VALUES(?,?,0,?,?,0,0)",
              {ticketId, name, now_unix(), g_currentEmployee}))
        return -1;
    if (tabId) *tabId = (int)sqlite3_last_insert_rowid(g_db);
    return 0;
}

API int pos_tab_rename(int tabId, const char* tabName) {
    LOCK;
    if (!need_db()) return -1;
    std::string name = trim(str(tabName));
    if (name.empty()) return fail(-1, "A tab needs a name.");
    if (!exec("UPDATE tabs SET name=? WHERE id=?", {name, tabId})) return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "No such tab.");
}

API int pos_tab_can_hold(int ticketId, int tabId) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = open_ticket(ticketId)) return rc;
    if (tabId > 0) {
        Stmt s(g_db, "SELECT status, has_hold, ticket FROM tabs WHERE id=?", {tabId});
        if (!s.row() || s.i(2) != ticketId) return fail(1, "That tab is not on this ticket.");
        if (s.i(0)) return fail(-1, "The tab is closed.");
        if (s.i(1)) return fail(-1, "The tab already holds a card.");
    }
    return 0;
}

API int pos_tab_set_hold(int tabId, double holdAmount, const char* processor, const char* cardBrand, const char* cardType,
                         const char* lastFour, const char* entryMode, const char* authCode, const char* reference,
                         const char* terminalId, const char* batchNo, const char* transNo, const char* token) {
    LOCK;
    if (!need_db()) return -1;
    if (holdAmount <= 0) return fail(-1, "A hold must be above zero.");
    if (!exec("UPDATE tabs SET hold_amount=?, has_hold=1, processor=?, brand=?, type=?, last4=?, entry=?, auth=?, ref=?, "
              "terminal=?, batch=?, trans=?, token=? WHERE id=? AND status=0",
              {r2(holdAmount), processor, cardBrand, cardType, lastFour, entryMode, authCode, reference, terminalId, batchNo,
               transNo, token, tabId}))
        return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "No open tab " + std::to_string(tabId) + ".");
}

static const char* kTabSelect =
    "SELECT b.id, b.ticket, t.number, b.status, b.has_hold, t.paid, t.voided, t.date, b.opened_at, b.opened_by, "
    "COALESCE(b.closed_at,0), COALESCE(b.closed_by,0), COALESCE(b.payment_id,0), b.hold_amount, t.total, "
    "b.name, t.table_no, trim(COALESCE(e.first,'') || ' ' || COALESCE(e.last,'')), b.processor, b.brand, b.type, "
    "b.last4, b.entry, b.auth, b.ref, b.terminal, b.batch, b.trans "
    "FROM tabs b JOIN tickets t ON t.id=b.ticket LEFT JOIN employees e ON e.id=b.opened_by ";

static void fill_tab(const Stmt& s, InteropTabInfo& b) {
    std::memset(&b, 0, sizeof b);
    b.TabId = s.i(0); b.TicketId = s.i(1); b.TicketNumber = s.i(2); b.Status = s.i(3); b.HasHoldFlag = s.i(4);
    b.TicketPaidFlag = s.i(5); b.TicketVoidedFlag = s.i(6); b.TicketDate = s.i(7); b.OpenedAt = s.i(8); b.OpenedBy = s.i(9);
    b.ClosedAt = s.i(10); b.ClosedBy = s.i(11); b.PaymentId = s.i(12); b.HoldAmount = s.d(13); b.TicketTotal = s.d(14);
    InteropTicketInfo t;
    if (load_ticket(b.TicketId, t)) b.BalanceDue = t.BalanceDue;
    put(b.TabName, s.s(15)); put(b.TableNumber, s.s(16)); put(b.OpenedByName, s.s(17)); put(b.Processor, s.s(18));
    put(b.CardBrand, s.s(19)); put(b.CardType, s.s(20)); put(b.LastFour, s.s(21)); put(b.EntryMode, s.s(22));
    put(b.AuthCode, s.s(23)); put(b.Reference, s.s(24)); put(b.TerminalId, s.s(25)); put(b.BatchNo, s.s(26));
    put(b.TransNo, s.s(27));
}

API int pos_get_ticket_tab(int ticketId, InteropTabInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, (std::string(kTabSelect) + "WHERE b.ticket=?").c_str(), {ticketId});
    if (!s.row()) return s.ok ? fail(1, "The ticket has no tab.") : -1;
    if (out) fill_tab(s, *out);
    return 0;
}

// The open tabs, oldest first (a settled ticket whose tab still holds a card is among them).
API int pos_get_tabs(InteropTabInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kTabSelect) + "WHERE b.status=0 ORDER BY b.opened_at, b.id").c_str(), {},
                     fill_tab);
}

// A real payment on the tab's ticket, with the card's details against it.
API int pos_tab_charge(int tabId, int payType, double amount, double tips, double adjustment, const char* label,
                       const char* processor, const char* cardBrand, const char* cardType, const char* lastFour,
                       const char* entryMode, const char* authCode, const char* reference, const char* terminalId,
                       const char* batchNo, const char* transNo, const char* token, InteropPaymentInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    long long ticketId = scalar_int("SELECT ticket FROM tabs WHERE id=? AND status=0", {tabId}, 0);
    if (!ticketId) return fail(1, "No open tab " + std::to_string(tabId) + ".");
    Tx tx;
    InteropPaymentInfo p;
    if (int rc = add_payment_row((int)ticketId, payType, amount, tips, adjustment, trim(str(label)), 1, false, &p)) return rc;
    if (pos_record_card_details((int)ticketId, p.PaymentId, amount, processor, cardBrand, cardType, lastFour, entryMode, authCode,
                                reference, "", "", "", terminalId, batchNo, transNo, token) != 0 ||
        !exec("UPDATE tabs SET payment_id=? WHERE id=?", {p.PaymentId, tabId}) || !tx.commit())
        return -1;
    if (out) *out = p;
    return 0;
}

API int pos_tab_release(int tabId, int holdVoided, const char* note) {
    LOCK;
    if (!need_db()) return -1;
    std::string n = trim(str(note));
    if (holdVoided) n = n.empty() ? "hold voided" : n + " (hold voided)";
    if (!exec("UPDATE tabs SET status=1, closed_at=?, closed_by=?, has_hold=0, note=? WHERE id=? AND status=0",
              {now_unix(), g_currentEmployee, n, tabId}))
        return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "No open tab " + std::to_string(tabId) + ".");
}

// =====================================================================================
// Drawer events (action 1 = no sale)
// =====================================================================================

API int pos_add_register_drawer_event(int registerId, int action, double amount, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    if (action <= 0) return fail(-1, "A drawer event needs an action.");
    long long now = now_unix();
    int date = business_date();
    Tx tx;
    if (!exec("INSERT INTO drawer_events(register, action, amount, employee, date, time) VALUES(?,?,?,?,?,?)",
              {registerId, action, r2(amount), employeeId, date, hhmmss_local(now)}) ||
        (action == 1 && !exec("INSERT INTO cash_log(date, event, amount, descr, employee, stamp) VALUES(?, 'no_sale', 0, ?, ?, ?)",
                              {date, "Register " + std::to_string(registerId), employeeId, now})) ||
        !tx.commit())
        return -1;
    return 0;
}
