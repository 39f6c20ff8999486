// drawer.cpp — stand-in for the native PosInterop engine: the cash drawer (what it should
// hold, its count and change fund), bank deposits, paid in and out, and the cash log.
//
// Drawer event actions: 1 no sale, 2 paid in, 3 paid out, 4 deposit, 5 deposit void, 6 count.
// Expected = opening float + cash sales - cash refunds + paid in - paid out - deposits; the
// opening float is the change fund kept by the register's last count before that day.
// Register 0 reads the whole store. An employee id 0 means the one signed in.
#include "engine.h"

using namespace pos;

// Cash: a pay type keyed CASH, taken at the till (not online).
static const char* kCashPayment =
    " p.online=0 AND p.pay_type IN (SELECT pay_type FROM pay_types WHERE upper(trim(COALESCE(pay_key,'')))='CASH') ";

static std::string money(double v) {
    char b[32];
    std::snprintf(b, sizeof b, "%.2f", r2(v));
    return b;
}

static int employee_or_current(int employeeId) { return employeeId > 0 ? employeeId : g_currentEmployee; }

static bool log_cash(int date, const char* event, double amount, const std::string& descr, int employee) {
    return exec("INSERT INTO cash_log(date, event, amount, descr, employee, stamp) VALUES(?,?,?,?,?,?)",
                {date, event, r2(amount), descr, employee, now_unix()});
}

static bool drawer_event(int date, int action, double amount, int employee) {
    return exec("INSERT INTO drawer_events(register, action, amount, employee, date, time) VALUES(?,?,?,?,?,?)",
                {register_number(), action, r2(amount), employee, date, hhmmss_local(now_unix())});
}

namespace pos {

bool drawer_expected(int date, int reg, InteropDrawerExpected& e) {
    std::memset(&e, 0, sizeof e);
    Stmt f(g_db, "SELECT COALESCE(sum(change_fund),0) FROM drawer_counts c WHERE (?1=0 OR c.register=?1) AND c.date="
                 "(SELECT max(date) FROM drawer_counts WHERE register=c.register AND date<?2)", {reg, date});
    if (!f.row()) return false;
    e.OpeningFloat = r2(f.d(0));
    Stmt s(g_db, (std::string("SELECT COALESCE(sum(CASE WHEN p.is_refund=0 THEN p.amount-p.tips-p.adjustment-p.change END),0), "
                              "COALESCE(sum(CASE WHEN p.is_refund<>0 THEN abs(p.amount) END),0) "
                              "FROM payments p JOIN tickets t ON t.id=p.ticket WHERE t.date=?1 AND t.voided=0 AND "
                              "(?2=0 OR t.register=?2) AND") + kCashPayment).c_str(), {date, reg});
    if (!s.row()) return false;
    e.CashSales = r2(s.d(0));
    e.CashRefunds = r2(s.d(1));
    Stmt m(g_db, "SELECT COALESCE(sum(CASE WHEN action=2 THEN amount END),0), COALESCE(sum(CASE WHEN action=3 THEN amount END),0) "
                 "FROM drawer_events WHERE date=?1 AND (?2=0 OR register=?2)", {date, reg});
    if (!m.row()) return false;
    e.PaidIn = r2(m.d(0));
    e.PaidOut = r2(m.d(1));
    Stmt d(g_db, "SELECT COALESCE(sum(amount),0), count(*) FROM deposits WHERE date=?1 AND voided=0 AND (?2=0 OR register=?2)",
           {date, reg});
    if (!d.row()) return false;
    e.Deposits = r2(d.d(0));
    e.DepositCount = d.i(1);
    e.Expected = r2(e.OpeningFloat + e.CashSales - e.CashRefunds + e.PaidIn - e.PaidOut - e.Deposits);
    Stmt c(g_db, "SELECT count(*), COALESCE(sum(counted),0), COALESCE(sum(change_fund),0) FROM drawer_counts "
                 "WHERE date=?1 AND (?2=0 OR register=?2)", {date, reg});
    if (!c.row()) return false;
    e.CountedEntered = c.i(0) > 0 ? 1 : 0;
    if (e.CountedEntered) {
        e.Counted = r2(c.d(1));
        e.ChangeFund = r2(c.d(2));
        e.OverShort = r2(e.Counted - e.Expected);
    }
    return true;
}

}  // namespace pos

// registerId 0 = every register; date 0 = every date.
API int pos_get_register_drawer(int registerId, int date, InteropDrawerEventInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT register, action, amount, employee, time, date, id FROM drawer_events "
                     "WHERE (?1=0 OR register=?1) AND (?2=0 OR date=?2) ORDER BY id", {registerId, date},
                     [](const Stmt& s, InteropDrawerEventInfo& e) {
                         e.RegisterId = s.i(0); e.Action = s.i(1); e.Amount = s.d(2); e.EmployeeId = s.i(3);
                         e.Time = s.i(4); e.Date = s.i(5); e.RowId = s.i(6);
                     });
}

// date 0 = the business date.
API int pos_get_drawer_expected(int date, int registerId, InteropDrawerExpected* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    InteropDrawerExpected e;
    if (!drawer_expected(date ? date : business_date(), registerId, e)) return db_fail(-1, "Reading the drawer failed");
    if (out) *out = e;
    return 0;
}

// One count per day and register; a later count replaces it.
API int pos_save_drawer_count(int date, double counted, double changeFund, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    if (!date) date = business_date();
    if (counted < 0 || changeFund < 0) return fail(-1, "A count cannot be negative.");
    int emp = employee_or_current(employeeId);
    Tx tx;
    if (!exec("INSERT OR REPLACE INTO drawer_counts(date, register, counted, change_fund, employee, at) VALUES(?,?,?,?,?,?)",
              {date, register_number(), r2(counted), r2(changeFund), emp, now_unix()}) ||
        !drawer_event(date, 6, counted, emp) ||
        !log_cash(date, "count", counted, "Counted; change fund " + money(changeFund), emp) ||
        !tx.commit())
        return -1;
    return 0;
}

// =====================================================================================
// Bank deposits: numbered per business date; a void keeps the row and reads as 0.
// =====================================================================================

static const char* kDepositSelect =
    "SELECT date, detail_no, CASE WHEN voided<>0 THEN 0 ELSE amount END, employee, time, register, descr FROM deposits ";

static void fill_deposit(const Stmt& s, InteropCashDepositInfo& d) {
    std::memset(&d, 0, sizeof d);
    d.Date = s.i(0); d.DetailNo = s.i(1); d.Amount = s.d(2); d.EmployeeId = s.i(3); d.Time = s.i(4); d.RegisterId = s.i(5);
    put(d.Description, s.s(6));
}

API int pos_add_cash_deposit(double amount, const char* reference, int employeeId, InteropCashDepositInfo* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    amount = r2(amount);
    if (amount <= 0) return fail(-1, "A deposit must be above zero.");
    int date = business_date(), emp = employee_or_current(employeeId);
    int no = (int)scalar_int("SELECT COALESCE(max(detail_no),0)+1 FROM deposits WHERE date=?", {date}, 1);
    std::string ref = trim(str(reference));
    Tx tx;
    if (!exec("INSERT INTO deposits(date, detail_no, register, amount, employee, time, descr, voided) VALUES(?,?,?,?,?,?,?,0)",
              {date, no, register_number(), amount, emp, hhmmss_local(now_unix()), ref}) ||
        !drawer_event(date, 4, amount, emp) || !log_cash(date, "deposit", amount, "Deposit #" + std::to_string(no) + " " + ref, emp) ||
        !tx.commit())
        return -1;
    if (out) {
        Stmt s(g_db, (std::string(kDepositSelect) + "WHERE date=? AND detail_no=?").c_str(), {date, no});
        if (s.row()) fill_deposit(s, *out);
    }
    return 0;
}

// date 0 = the business date.
API int pos_get_cash_deposits(int date, InteropCashDepositInfo* out, int max, int* outCount) {
    LOCK;
    if (!date && g_db) date = business_date();
    return read_list(out, max, outCount, (std::string(kDepositSelect) + "WHERE date=? ORDER BY detail_no").c_str(), {date},
                     fill_deposit);
}

API int pos_void_cash_deposit(int date, int detailNo, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    if (!date) date = business_date();
    Stmt s(g_db, "SELECT amount, voided FROM deposits WHERE date=? AND detail_no=?", {date, detailNo});
    if (!s.row()) return fail(1, "Deposit #" + std::to_string(detailNo) + " was not found.");
    if (s.i(1)) return fail(-1, "Deposit #" + std::to_string(detailNo) + " is already voided.");
    double amount = s.d(0);
    int emp = employee_or_current(employeeId);
    Tx tx;
    if (!exec("UPDATE deposits SET voided=1 WHERE date=? AND detail_no=?", {date, detailNo}) ||
        !drawer_event(date, 5, amount, emp) ||
        !log_cash(date, "deposit_void", -amount, "Deposit #" + std::to_string(detailNo) + " voided", emp) || !tx.commit())
        return -1;
    return 0;
}

// =====================================================================================
// Paid in / paid out: on a deposit-sheet line of type 13 (in) or 12 (out) that is kept
// by hand; the amount is added to that line's entry for the business date.
// =====================================================================================

API int pos_add_paid_in_out(int cashLine, double amount, const char* note, int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    amount = r2(amount);
    if (amount <= 0) return fail(-1, "An amount above zero is needed.");
    Stmt f(g_db, "SELECT type, COALESCE(descr, cash_name, ''), cash_code FROM cash_formula WHERE cash_line=? AND "
                 "type IN (12, 13) AND COALESCE(trim(cash_calc),'')=''", {cashLine});
    if (!f.row()) return fail(1, "Line " + std::to_string(cashLine) + " is not a paid-in or paid-out line.");
    bool in = f.i(0) == 13;
    std::string descr = f.s(1), n = trim(str(note));
    int date = business_date(), emp = employee_or_current(employeeId);
    Tx tx;
    if (!exec("INSERT INTO cash_sheet(date, cash_line, seq, parent, cash_code, amount, detail_no, descr) VALUES(?,?,0,0,?,?,0,?) "
              "ON CONFLICT(date, cash_line, seq) DO UPDATE SET amount=round(amount+excluded.amount, 2)",
              {date, cashLine, f.s(2), amount, descr}) ||
        !drawer_event(date, in ? 2 : 3, amount, emp) ||
        !log_cash(date, in ? "paid_in" : "paid_out", amount, n.empty() ? descr : descr + ": " + n, emp) || !tx.commit())
        return -1;
    return 0;
}

// date 0 = the business date.
API int pos_get_cash_log(int date, InteropCashLogEntry* out, int max, int* outCount) {
    LOCK;
    if (!date && g_db) date = business_date();
    return read_list(out, max, outCount,
                     "SELECT id, date, event, amount, descr, employee, stamp FROM cash_log WHERE date=? ORDER BY id DESC", {date},
                     [](const Stmt& s, InteropCashLogEntry& e) {
                         e.Id = s.i(0); e.BusinessDate = s.i(1); put(e.EventType, s.s(2)); e.Amount = s.d(3);
                         put(e.Description, s.s(4)); e.EmployeeId = s.i(5); e.Timestamp = s.i(6);
                     });
}
