// eod.cpp — stand-in for the native PosInterop engine: the day's close (checks, close or
// re-run, daily summary, closed days) and clocking everyone out for it.
//
// Closing a day records its figures and rebuilds its deposit sheet; it does not move the
// business date, which stays closed (no sign-in) until the clock reaches the next
// business day or a manager reopens it. A past day may be closed (re-run) again.
#include "engine.h"

using namespace pos;

// Tickets of a day that still hold an item.
static const char* kDayTickets = "FROM tickets t WHERE t.date=?1 AND EXISTS(SELECT 1 FROM items i WHERE i.ticket=t.id) ";

namespace pos {

DayFigures day_figures(int date) {
    DayFigures f;
    Stmt t(g_db, (std::string("SELECT count(*), COALESCE(sum(t.paid<>0 AND t.voided=0),0), COALESCE(sum(t.voided<>0),0), "
                              "COALESCE(sum(t.voided=0 AND t.paid=0 AND NOT (t.future=1 AND COALESCE(t.future_processed,0)=0) "
                              "AND EXISTS(SELECT 1 FROM items i WHERE i.ticket=t.id AND i.voided=0)),0), "
                              "COALESCE(sum(CASE WHEN t.voided=0 THEN t.subtotal END),0), COALESCE(sum(CASE WHEN t.voided=0 THEN t.tax END),0), "
                              "COALESCE(sum(CASE WHEN t.voided=0 THEN t.discounts END),0), "
                              "COALESCE(sum(CASE WHEN t.voided=0 THEN t.deductions END),0) ") + kDayTickets).c_str(), {date});
    if (t.row()) {
        f.tickets = t.i(0); f.paid = t.i(1); f.voided = t.i(2); f.open = t.i(3);
        f.gross = r2(t.d(4)); f.tax = r2(t.d(5)); f.discounts = r2(t.d(6)); f.deductions = r2(t.d(7));
    }
    f.net = r2(f.gross - f.discounts - f.deductions);
    Stmt p(g_db, "SELECT COALESCE(sum(CASE WHEN p.is_refund=0 THEN p.amount-p.tips-p.adjustment-p.change ELSE -abs(p.amount) END),0), "
                 "COALESCE(sum(CASE WHEN p.is_refund=0 THEN p.tips END),0), COALESCE(sum(CASE WHEN p.is_refund=0 THEN p.adjustment END),0), "
                 "COALESCE(sum(CASE WHEN p.is_refund=0 THEN p.change END),0), COALESCE(sum(p.is_refund=0),0) "
                 "FROM payments p JOIN tickets t ON t.id=p.ticket WHERE t.date=? AND t.voided=0", {date});
    if (p.row()) {
        f.payments = r2(p.d(0)); f.tips = r2(p.d(1)); f.adjustments = r2(p.d(2)); f.change = r2(p.d(3)); f.paymentCount = p.i(4);
    }
    return f;
}

}  // namespace pos

static int waiting_future(int date) {
    return (int)scalar_int("SELECT count(*) FROM tickets WHERE future=1 AND COALESCE(future_processed,0)=0 AND voided=0 "
                           "AND future_date=?", {date}, 0);
}

static int clocked_in() { return (int)scalar_int("SELECT count(*) FROM punches WHERE COALESCE(time_out,0)<=0", {}, 0); }

// date 0 = the business date. A day can close when it is not closed and no ticket is open.
API int pos_eod_validate(int date, InteropEodValidation* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    if (!date) date = business_date();
    InteropEodValidation v;
    std::memset(&v, 0, sizeof v);
    v.BusinessDate = date;
    v.AlreadyClosed = day_closed(date) ? 1 : 0;
    v.HasOpenTickets = day_figures(date).open;
    v.HasUnprocessedFuture = waiting_future(date);
    InteropDrawerExpected e;
    if (!drawer_expected(date, 0, e)) return db_fail(-1, "Reading the drawer failed");
    v.MissingDeposit = e.DepositCount == 0 && e.CashSales > 0.005 ? 1 : 0;
    v.MissingChangeFund = e.CountedEntered ? 0 : 1;
    v.ClockedIn = clocked_in();
    v.CanClose = !v.AlreadyClosed && v.HasOpenTickets == 0 ? 1 : 0;
    if (out) *out = v;
    return 0;
}

// Closes (or re-runs) a day: refused while it has open tickets or when it is after the
// business date.
API int pos_eod_close_day(int date, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    int bd = business_date();
    if (!date) date = bd;
    if (date > bd) return fail(-1, "A day after the business date cannot be closed.");
    DayFigures f = day_figures(date);
    if (f.open) return fail(-1, std::to_string(f.open) + " ticket(s) are still open.");
    Tx tx;
    if (int rc = refresh_cash_sheet(date)) return rc;
    if (!exec("INSERT OR REPLACE INTO closed_days(date, closed_by, closed_at, sales, payments, tickets, unlocked) "
              "VALUES(?,?,?,?,?,?,0)",
              {date, employeeId > 0 ? employeeId : g_currentEmployee, hhmmss_local(now_unix()), f.net, f.payments, f.tickets}) ||
        !tx.commit())
        return -1;
    return 0;
}

// Recomputed on each call; date 0 = the business date.
API int pos_eod_get_daily_summary(int date, InteropDailySummary* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    if (!date) date = business_date();
    DayFigures f = day_figures(date);
    InteropDrawerExpected e;
    if (!drawer_expected(date, 0, e)) return db_fail(-1, "Reading the drawer failed");
    InteropDailySummary s;
    std::memset(&s, 0, sizeof s);
    s.BusinessDate = date;
    s.TotalTickets = f.tickets; s.TotalPaid = f.paid; s.TotalVoided = f.voided;
    s.GrossSales = f.gross; s.TotalTax = f.tax; s.TotalDiscounts = f.discounts; s.TotalDeductions = f.deductions;
    s.TotalAdjustments = f.adjustments; s.NetSales = f.net; s.TotalPayments = f.payments; s.TotalTips = f.tips;
    s.CashOverShort = e.OverShort;
    s.PaymentTypeCount = (int)scalar_int("SELECT count(DISTINCT p.pay_type) FROM payments p JOIN tickets t ON t.id=p.ticket "
                                         "WHERE t.date=? AND t.voided=0", {date}, 0);
    if (out) *out = s;
    return 0;
}

// Closed days (reopened ones left out), newest first.
API int pos_eod_get_closed_days(InteropClosedDayInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT date, closed_by, closed_at, sales, payments, tickets FROM closed_days WHERE COALESCE(unlocked,0)=0 "
                     "ORDER BY date DESC", {},
                     [](const Stmt& s, InteropClosedDayInfo& d) {
                         d.BusinessDate = s.i(0); d.ClosedBy = s.i(1); d.ClosedTime = s.i(2); d.TotalSales = s.d(3);
                         d.TotalPayments = s.d(4); d.TotalTickets = s.i(5);
                     });
}

// =====================================================================================
// Clocking everyone out for the close
// =====================================================================================

API int pos_get_clocked_in_count() {
    LOCK;
    if (!need_db()) return -1;
    return clocked_in();
}

// Closes every open punch now; each is recorded as a manager change. Returns how many.
API int pos_clock_out_all() {
    LOCK;
    if (!need_db()) return -1;
    long long now = now_unix();
    int t = hhmmss_local(now), n = 0;
    struct Open { int id, employee, date, in; double tips; };
    std::vector<Open> open;
    {
        Stmt s(g_db, "SELECT id, employee, date, time_in, COALESCE(tips,0) FROM punches WHERE COALESCE(time_out,0)<=0");
        while (s.row()) open.push_back({s.i(0), s.i(1), s.i(2), s.i(3), s.d(4)});
        if (!s.ok) return -1;
    }
    Tx tx;
    for (const Open& p : open) {
        if (!exec("UPDATE punches SET time_out=?, out_stamp=? WHERE id=?", {t, now, p.id}) ||
            !exec("INSERT INTO punch_changes(punch, employee, date, type, old_in, old_out, old_tips, new_in, new_out, new_tips, "
                  "changed_by, changed_at) VALUES(?,?,?,'edit',?,0,?,?,?,?,?,?)",
                  {p.id, p.employee, p.date, p.in, p.tips, p.in, t, p.tips, g_currentEmployee, now}))
            return -1;
        n++;
    }
    if (!tx.commit()) return -1;
    return n;
}
