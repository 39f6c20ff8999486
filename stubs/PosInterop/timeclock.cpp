// timeclock.cpp — stand-in for the native PosInterop engine: clock in and out, open
// punches and the day's punches; a manager's edits with their trail; whether a
// business day is closed, and reopening it.
//
// A punch is dated with the business date; times are HHmmss (local), with the unix
// stamps kept beside them. An open punch has time_out 0. Hours come from the stamps
// when both are there, else from the HHmmss times (across midnight); an open punch
// counts up to now.
#include "engine.h"

using namespace pos;

static const char* kPunchSelect =
    "SELECT p.id, p.employee, p.job, p.date, p.time_in, COALESCE(p.time_out,0), COALESCE(p.tips,0), "
    "COALESCE(p.in_stamp,0), COALESCE(p.out_stamp,0), trim(COALESCE(e.first,'') || ' ' || COALESCE(e.last,'')) "
    "FROM punches p LEFT JOIN employees e ON e.id=p.employee ";

static void fill_punch(const Stmt& s, InteropTimePunchInfo& p) {
    std::memset(&p, 0, sizeof p);
    p.Id = s.i(0); p.EmployeeId = s.i(1); p.JobCode = s.i(2); p.DateWorked = s.i(3); p.TimeIn = s.i(4); p.TimeOut = s.i(5);
    p.Tips = s.d(6);
    long long in = s.i64(7), out = s.i64(8);
    double hours;
    if (p.TimeOut <= 0) hours = in > 0 ? (double)(now_unix() - in) / 3600.0 : hhmmss_minutes_diff(p.TimeIn, hhmmss_local(now_unix())) / 60.0;
    else if (in > 0 && out > 0) hours = (double)(out - in) / 3600.0;
    else hours = hhmmss_minutes_diff(p.TimeIn, p.TimeOut) / 60.0;
    p.HoursWorked = r2(hours < 0 ? 0 : hours);
    put(p.EmployeeName, s.s(9));
}

static int open_punch_id(int employeeId) {
    return (int)scalar_int("SELECT id FROM punches WHERE employee=? AND COALESCE(time_out,0)<=0 ORDER BY id DESC LIMIT 1",
                           {employeeId}, 0);
}

API int pos_clock_in(int employeeId, int jobCode) {
    LOCK;
    if (!need_db()) return -1;
    InteropEmployeeInfo e;
    if (!load_employee(employeeId, e) || !scalar_int("SELECT active FROM employees WHERE id=?", {employeeId}, 0))
        return fail(1, "No such employee.");
    if (!employee_has(e, "can_clock_in_out")) return fail(-1, std::string(e.FirstName) + " " + e.LastName + " does not use the time clock.");
    if (open_punch_id(employeeId)) return fail(-1, std::string(e.FirstName) + " is already clocked in.");
    int bd = business_date();
    if (day_closed(bd)) return fail(-1, "The business day is closed.");
    long long now = now_unix();
    return exec("INSERT INTO punches(employee, job, date, time_in, time_out, tips, in_stamp, out_stamp) VALUES(?,?,?,?,0,0,?,0)",
                {employeeId, jobCode < 0 ? 0 : jobCode, bd, hhmmss_local(now), now}) ? 0 : -1;
}

API int pos_clock_out_with_tips(int employeeId, double tips) {
    LOCK;
    if (!need_db()) return -1;
    if (tips < 0) return fail(-1, "Tips cannot be negative.");
    int id = open_punch_id(employeeId);
    if (!id) return fail(1, "Not clocked in.");
    long long now = now_unix();
    return exec("UPDATE punches SET time_out=?, out_stamp=?, tips=? WHERE id=?", {hhmmss_local(now), now, r2(tips), id}) ? 0 : -1;
}

// 1 = clocked in, 0 = not.
API int pos_is_clocked_in(int employeeId) {
    LOCK;
    if (!need_db()) return -1;
    return open_punch_id(employeeId) ? 1 : 0;
}

// 1 = found (filled), 0 = no open punch.
API int pos_get_open_punch(int employeeId, InteropTimePunchInfo* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    Stmt s(g_db, (std::string(kPunchSelect) + "WHERE p.employee=? AND COALESCE(p.time_out,0)<=0 ORDER BY p.id DESC LIMIT 1").c_str(),
           {employeeId});
    if (!s.row()) return s.ok ? 0 : -1;
    if (out) fill_punch(s, *out);
    return 1;
}

// date 0 = the business date.
API int pos_get_time_punches(int date, InteropTimePunchInfo* out, int max, int* outCount) {
    LOCK;
    if (date == 0 && g_db) date = business_date();
    return read_list(out, max, outCount, (std::string(kPunchSelect) + "WHERE p.date=? ORDER BY p.time_in, p.id").c_str(), {date},
                     fill_punch);
}

// =====================================================================================
// Manager edits: each writes a row to the change trail (punch_changes)
// =====================================================================================

static bool valid_hhmmss(int t) { return t >= 0 && t / 10000 < 24 && t / 100 % 100 < 60 && t % 100 < 60; }

static bool log_change(int punch, int employee, int date, const char* type, int oldIn, int oldOut, double oldTips,
                       int newIn, int newOut, double newTips) {
    return exec("INSERT INTO punch_changes(punch, employee, date, type, old_in, old_out, old_tips, new_in, new_out, new_tips, "
                "changed_by, changed_at) VALUES(?,?,?,?,?,?,?,?,?,?,?,?)",
                {punch, employee, date, type, oldIn, oldOut, oldTips, newIn, newOut, newTips, g_currentEmployee, now_unix()});
}

// Checks the times and tips a manager keyed; 0 or rc with the error set.
static int check_times(int timeIn, int timeOut, double tips) {
    if (timeIn <= 0 || !valid_hhmmss(timeIn)) return fail(-1, "Enter the time in.");
    if (!valid_hhmmss(timeOut)) return fail(-1, "The time out is not a time of day.");
    if (tips < 0) return fail(-1, "Tips cannot be negative.");
    return 0;
}

// timeOut 0 = still open. The stamps are dropped, so hours follow the keyed times.
API int pos_edit_time_punch(int punchId, int timeIn, int timeOut, double tips) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = check_times(timeIn, timeOut, tips)) return rc;
    Stmt s(g_db, "SELECT employee, date, time_in, COALESCE(time_out,0), COALESCE(tips,0) FROM punches WHERE id=?", {punchId});
    if (!s.row()) return s.ok ? fail(1, "No such punch.") : -1;
    int emp = s.i(0), date = s.i(1), oldIn = s.i(2), oldOut = s.i(3);
    double oldTips = s.d(4);
    if (timeOut <= 0 && scalar_int("SELECT COUNT(*) FROM punches WHERE employee=? AND id<>? AND COALESCE(time_out,0)<=0",
                                   {emp, punchId}, 0))
        return fail(-1, "That employee already has an open punch.");
    Tx tx;
    if (!exec("UPDATE punches SET time_in=?, time_out=?, tips=?, in_stamp=0, out_stamp=0 WHERE id=?",
              {timeIn, timeOut, r2(tips), punchId}) ||
        !log_change(punchId, emp, date, "edit", oldIn, oldOut, oldTips, timeIn, timeOut, r2(tips)))
        return -1;
    return tx.commit() ? 0 : -1;
}

// A missed punch; timeOut 0 adds it still open. Returns the new id, or -1 with the error set.
API int pos_add_time_punch(int employeeId, int date, int timeIn, int timeOut, double tips) {
    LOCK;
    if (!need_db()) return -1;
    if (employeeId <= 0 || !scalar_int("SELECT COUNT(*) FROM employees WHERE id=?", {employeeId}, 0))
        return fail(-1, "Choose an employee.");
    if (date <= 0) return fail(-1, "Choose the day worked.");
    if (int rc = check_times(timeIn, timeOut, tips)) return rc;
    if (timeOut <= 0 && open_punch_id(employeeId)) return fail(-1, "That employee already has an open punch.");
    Tx tx;
    if (!exec("INSERT INTO punches(employee, job, date, time_in, time_out, tips, in_stamp, out_stamp) VALUES(?,0,?,?,?,?,0,0)",
              {employeeId, date, timeIn, timeOut, r2(tips)}))
        return -1;
    int id = (int)sqlite3_last_insert_rowid(g_db);
    if (!log_change(id, employeeId, date, "add", 0, 0, 0.0, timeIn, timeOut, r2(tips)) || !tx.commit()) return -1;
    return id;
}

API int pos_delete_time_punch(int punchId) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT employee, date, time_in, COALESCE(time_out,0), COALESCE(tips,0) FROM punches WHERE id=?", {punchId});
    if (!s.row()) return s.ok ? fail(1, "No such punch.") : -1;
    int emp = s.i(0), date = s.i(1), oldIn = s.i(2), oldOut = s.i(3);
    double oldTips = s.d(4);
    Tx tx;
    if (!exec("DELETE FROM punches WHERE id=?", {punchId}) ||
        !log_change(punchId, emp, date, "delete", oldIn, oldOut, oldTips, 0, 0, 0.0))
        return -1;
    return tx.commit() ? 0 : -1;
}

// The trail for punches dated fromDate..toDate, newest change first.
API int pos_get_time_punch_changes(int fromDate, int toDate, InteropTimePunchChange* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
        "SELECT c.id, c.punch, c.employee, c.date, c.type, c.old_in, c.old_out, c.old_tips, c.new_in, c.new_out, c.new_tips, "
        "c.changed_by, c.changed_at, trim(COALESCE(e.first,'') || ' ' || COALESCE(e.last,'')), "
        "trim(COALESCE(b.first,'') || ' ' || COALESCE(b.last,'')) FROM punch_changes c "
        "LEFT JOIN employees e ON e.id=c.employee LEFT JOIN employees b ON b.id=c.changed_by "
        "WHERE c.date BETWEEN ? AND ? ORDER BY c.changed_at DESC, c.id DESC",
        {fromDate, toDate}, [](const Stmt& s, InteropTimePunchChange& c) {
            c.Id = s.i(0); c.PunchId = s.i(1); c.EmployeeId = s.i(2); c.BusinessDate = s.i(3); put(c.ChangeType, s.s(4));
            c.OldTimeIn = s.i(5); c.OldTimeOut = s.i(6); c.OldTips = s.d(7); c.NewTimeIn = s.i(8); c.NewTimeOut = s.i(9);
            c.NewTips = s.d(10); c.ChangedBy = s.i(11); c.ChangedAt = s.i(12); put(c.EmployeeName, s.s(13));
            put(c.ChangedByName, s.s(14));
        });
}

// =====================================================================================
// Closed days
// =====================================================================================

// 1 = closed, 0 = open. date 0 = the business date.
API int pos_eod_is_day_closed(int date) {
    LOCK;
    if (!need_db()) return -1;
    return day_closed(date ? date : business_date()) ? 1 : 0;
}

// Reopens a closed day on the PIN of a manager (or security level 6 and up).
API int pos_eod_unlock_day(int date, int managerPin) {
    LOCK;
    if (!need_db()) return -1;
    if (!date) date = business_date();
    if (!day_closed(date)) return fail(1, "That day is not closed.");
    int id = find_by_pin(managerPin);
    InteropEmployeeInfo e;
    if (!id || !load_employee(id, e)) return fail(-1, "That PIN is not recognised.");
    if (!e.IsManager && e.SecurityLevel < 6) return fail(-1, std::string(e.FirstName) + " " + e.LastName + " cannot reopen a day.");
    return exec("UPDATE closed_days SET unlocked=1 WHERE date=?", {date}) ? 0 : -1;
}
