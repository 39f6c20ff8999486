// tips.cpp — stand-in for the native PosInterop engine: card tip slips (keyed, confirmed)
// and the day's tips by server and by tender.
//
// A slip is a card payment (a card record, or a pay type that accepts cards) that is not
// a refund line, dated with its ticket's business date. Its Amount is what was charged
// without the tip; the payment row keeps Amount + tip. A slip is entered once its tip is
// keyed or confirmed (or a tip came with the sale); it waits while it is not entered and
// the sale stands (ticket and card not voided, not refunded). The server is the ticket's
// employee, the tender employee the one who took the payment.
#include "engine.h"

using namespace pos;

// Joins of one payment: p payments, t tickets, pt pay_types, c card_records.
#define TIP_FROM " FROM payments p JOIN tickets t ON t.id=p.ticket LEFT JOIN pay_types pt ON pt.pay_type=p.pay_type " \
                 "LEFT JOIN card_records c ON c.payment=p.id "
#define IS_CARD "(c.payment IS NOT NULL OR COALESCE(pt.accept_card,0)<>0)"
#define STANDS "(COALESCE(t.voided,0)=0 AND COALESCE(c.voided,0)=0 AND " \
               "NOT EXISTS(SELECT 1 FROM payments r WHERE r.refund_of=p.id AND r.is_refund<>0))"
#define WAITING "(COALESCE(p.tip_entered,0)=0 AND " STANDS ")"

static int day_or_business(int date) { return date ? date : business_date(); }

API int pos_get_tip_slips(int date, int employeeId, int pendingOnly, InteropTipSlip* out, int max, int* outCount) {
    LOCK;
    if (g_db) date = day_or_business(date);
    int me = g_currentEmployee;
    bool closed = g_db && day_closed(date);
    return read_list(out, max, outCount,
        "SELECT p.id, p.ticket, t.number, p.pay_type, COALESCE(t.employee,0), COALESCE(p.employee,0), " STANDS ", "
        "COALESCE(p.tip_entered,0), p.amount - p.tips, p.tips, COALESCE(t.table_no,''), "
        "trim(COALESCE(e.first,'') || ' ' || COALESCE(e.last,'')), COALESCE(c.brand,''), COALESCE(c.last4,''), "
        "COALESCE(c.terminal,''), COALESCE(c.batch,''), COALESCE(c.trans,'') " TIP_FROM
        "LEFT JOIN employees e ON e.id=t.employee WHERE t.date=? AND p.is_refund=0 AND " IS_CARD
        " AND (?=0 OR t.employee=? OR p.employee=?) AND (?=0 OR " WAITING ") ORDER BY p.id",
        {date, employeeId, employeeId, employeeId, pendingOnly},
        [&](const Stmt& s, InteropTipSlip& t) {
            t.PaymentId = s.i(0); t.TicketId = s.i(1); t.TicketNumber = s.i(2); t.PayType = s.i(3);
            t.ServerEmployee = s.i(4); t.TenderEmployee = s.i(5); t.Adjustable = s.i(6) && !closed ? 1 : 0;
            t.Owned = me && (me == t.ServerEmployee || me == t.TenderEmployee) ? 1 : 0;
            t.Entered = s.i(7); t.Amount = r2(s.d(8)); t.Tips = s.d(9);
            put(t.TableNumber, s.s(10)); put(t.ServerName, s.s(11)); put(t.CardBrand, s.s(12)); put(t.LastFour, s.s(13));
            put(t.TerminalId, s.s(14)); put(t.BatchNo, s.s(15)); put(t.TransNo, s.s(16));
        });
}

API int pos_count_pending_tip_slips(int date, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    if (!need_db()) return -1;
    long long n = scalar_int("SELECT COUNT(*)" TIP_FROM "WHERE t.date=? AND p.is_refund=0 AND " IS_CARD " AND " WAITING,
                             {day_or_business(date)}, -1);
    if (n < 0) return -1;
    if (outCount) *outCount = (int)n;
    return 0;
}

// The slip a tip may be written on: 0, or rc with the error set. Someone else's slip needs
// security level 6 (or a held approval for it, which is then used up).
static int check_slip(int paymentId) {
    Stmt s(g_db, "SELECT " STANDS ", t.date, COALESCE(t.employee,0), COALESCE(p.employee,0)" TIP_FROM
                 "WHERE p.id=? AND p.is_refund=0 AND " IS_CARD, {paymentId});
    if (!s.row()) return s.ok ? fail(1, "No card slip for payment " + std::to_string(paymentId) + ".") : -1;
    if (!s.i(0)) return fail(-1, "That sale was voided or refunded; its tip cannot change.");
    if (day_closed(s.i(1))) return fail(-1, "The day is closed, so its tips can no longer change.");
    int me = g_currentEmployee;
    if (!me) return fail(-1, "Nobody is signed in.");
    if (me != s.i(2) && me != s.i(3)) {
        if (!approver_for("level:6")) return fail(-1, "Another server's slip needs a manager's approval.");
        g_approval = Approval();
    }
    return 0;
}

// Records the tip on a card slip: the charged amount stays, the payment's total becomes
// charged + tip.
API int pos_adjust_tip(int paymentId, double tipAmount) {
    LOCK;
    if (!need_db()) return -1;
    if (!(tipAmount >= 0)) return fail(-1, "A tip cannot be negative.");
    if (int rc = check_slip(paymentId)) return rc;
    double tip = r2(tipAmount);
    return exec("UPDATE payments SET amount=round(amount - tips + ?, 2), tips=?, tip_entered=1 WHERE id=?", {tip, tip, paymentId})
               ? 0 : -1;
}

// The slip's tip stands as recorded (no tip on a zero slip).
API int pos_confirm_tip(int paymentId) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = check_slip(paymentId)) return rc;
    return exec("UPDATE payments SET tip_entered=1 WHERE id=?", {paymentId}) ? 0 : -1;
}

// Per server (the ticket's employee): card tips, other tips (other tenders, and the tips
// declared at clock-out on the day's punches), payments and slips still waiting.
API int pos_get_tips_by_employee(int date, InteropTipsByEmployee* out, int max, int* outCount) {
    LOCK;
    if (g_db) date = day_or_business(date);
    return read_list(out, max, outCount,
        "WITH pay AS (SELECT t.employee emp, " IS_CARD " card, p.tips tips, p.amount - p.tips sale, " WAITING " waiting"
        TIP_FROM "WHERE t.date=? AND p.is_refund=0 AND " STANDS "), "
        "declared AS (SELECT employee emp, sum(COALESCE(tips,0)) tips FROM punches WHERE date=? GROUP BY employee "
        "HAVING sum(COALESCE(tips,0))<>0), "
        "emps AS (SELECT emp FROM pay UNION SELECT emp FROM declared) "
        "SELECT x.emp, (SELECT COUNT(*) FROM pay WHERE emp=x.emp), "
        "(SELECT COUNT(*) FROM pay WHERE emp=x.emp AND card AND waiting), "
        "(SELECT COALESCE(sum(tips),0) FROM pay WHERE emp=x.emp AND card), "
        "(SELECT COALESCE(sum(tips),0) FROM pay WHERE emp=x.emp AND NOT card) + "
        "COALESCE((SELECT tips FROM declared WHERE emp=x.emp),0), "
        "(SELECT COALESCE(sum(sale),0) FROM pay WHERE emp=x.emp AND tips>0), "
        "COALESCE(trim(COALESCE(e.first,'') || ' ' || COALESCE(e.last,'')),'') "
        "FROM emps x LEFT JOIN employees e ON e.id=x.emp ORDER BY 7",
        {date, date}, [](const Stmt& s, InteropTipsByEmployee& e) {
            e.EmployeeId = s.i(0); e.PaymentCount = s.i(1); e.PendingSlips = s.i(2);
            e.CardTips = r2(s.d(3)); e.OtherTips = r2(s.d(4)); e.TotalTips = r2(e.CardTips + e.OtherTips);
            e.TippedSales = r2(s.d(5)); put(e.EmployeeName, s.s(6));
        });
}

// Per pay type: the payments that carry a tip, and their tips.
API int pos_get_tips_by_tender(int date, InteropTipsByTender* out, int max, int* outCount) {
    LOCK;
    if (g_db) date = day_or_business(date);
    return read_list(out, max, outCount,
        "SELECT p.pay_type, COUNT(*), max(" IS_CARD "), sum(p.tips), COALESCE(pt.descr,'Pay type ' || p.pay_type)" TIP_FROM
        "WHERE t.date=? AND p.is_refund=0 AND p.tips>0 AND " STANDS " GROUP BY p.pay_type ORDER BY p.pay_type",
        {date}, [](const Stmt& s, InteropTipsByTender& t) {
            t.PayType = s.i(0); t.PaymentCount = s.i(1); t.IsCard = s.i(2); t.Tips = r2(s.d(3)); put(t.Description, s.s(4));
        });
}
