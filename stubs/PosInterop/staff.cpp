// staff.cpp — stand-in for the native PosInterop engine: employees, roles,
// login by PIN, permissions and security levels, one-shot approvals, PIN change
// and reset with their trail.
//
// PIN hash: lowercase hex of PBKDF2-HMAC-SHA256(password = the PIN as decimal
// digits without leading zeros (the C# side passes an int), salt = the hex-decoded
// bytes of pin_salt (32 hex chars = 16 bytes), pin_iterations, 32-byte output).
#include "engine.h"

using namespace pos;

namespace pos {

int g_currentEmployee = 0;
Approval g_approval;

void reset_session() {
    g_currentEmployee = 0;
    g_approval = Approval();
}

static const char* kEmployeeSelect =
    "SELECT e.id, e.bo_id, r.id, e.number, e.first, e.last, r.name, r.can_void, r.can_tender, r.can_discount, "
    "r.can_manage_cash, r.can_clock, r.can_reports, r.is_manager, r.security_level, e.builtin "
    "FROM employees e LEFT JOIN roles r ON r.bo_id = e.role_bo_id ";

static void fill_employee(const Stmt& s, InteropEmployeeInfo& e) {
    std::memset(&e, 0, sizeof e);
    e.Id = s.i(0);
    e.BackofficeId = s.i(1);
    e.RoleId = s.i(2);
    put(e.EmployeeNumber, s.s(3));
    put(e.FirstName, s.s(4));
    put(e.LastName, s.s(5));
    put(e.RoleName, s.s(6));
    e.CanVoid = s.i(7);
    e.CanTender = s.i(8);
    e.CanDiscount = s.i(9);
    e.CanManageCash = s.i(10);
    e.CanClockInOut = s.i(11);
    e.CanViewReports = s.i(12);
    e.IsManager = s.i(13);
    e.SecurityLevel = s.i(14);
    if (s.s(15) == "self_checkout") {   // the built-in self-checkout session may only take payment
        put(e.RoleName, "Self Checkout");
        e.CanTender = 1;
    }
}

bool load_employee(int id, InteropEmployeeInfo& e) {
    if (!g_db || id <= 0) return false;
    Stmt s(g_db, (std::string(kEmployeeSelect) + "WHERE e.id=?").c_str(), {id});
    if (!s.row()) return false;
    fill_employee(s, e);
    return true;
}

bool employee_has(const InteropEmployeeInfo& e, const std::string& permission) {
    if (e.IsManager) return true;
    const std::string p = lower(trim(permission));
    if (p.rfind("level:", 0) == 0) return e.SecurityLevel >= std::atoi(p.c_str() + 6);
    if (p == "can_void") return e.CanVoid != 0;
    if (p == "can_tender") return e.CanTender != 0;
    if (p == "can_discount") return e.CanDiscount != 0;
    if (p == "can_manage_cash") return e.CanManageCash != 0;
    if (p == "can_clock_in_out") return e.CanClockInOut != 0;
    if (p == "can_view_reports") return e.CanViewReports != 0;
    return false;   // is_manager and anything unknown: managers only
}

int approver_for(const std::string& permission) {
    InteropEmployeeInfo e;
    if (load_employee(g_currentEmployee, e) && employee_has(e, permission)) return e.Id;
    if (g_approval.held && load_employee(g_approval.approver, e) && employee_has(e, permission)) return e.Id;
    return 0;
}

}  // namespace pos

static std::string pin_hash(int pin, const std::string& saltHex, int iterations) {
    std::vector<unsigned char> salt;
    if (!hex_decode(saltHex, salt)) return std::string();
    return pbkdf2_hex(std::to_string(pin), salt, iterations);
}

// The active employee whose stored hash matches pin (other than `except`); 0 if none.
int pos::find_by_pin(int pin, int except) {
    if (pin <= 0) return 0;
    Stmt s(g_db, "SELECT id, pin_hash, pin_salt, pin_iter FROM employees "
                 "WHERE active=1 AND COALESCE(pin_hash,'')<>'' AND id<>? ORDER BY id", {except});
    while (s.row()) {
        std::string h = pin_hash(pin, s.s(2), s.i(3));
        if (!h.empty() && h == lower(s.s(1))) return s.i(0);
    }
    return 0;
}

static std::string date_text(int d) {
    char b[16];
    std::snprintf(b, sizeof b, "%02d/%02d/%04d", (d / 100) % 100, d % 100, d / 10000);
    return b;
}

// Re-hashes an employee's PIN locally and records the change for the back office.
static int store_pin(int employeeId, int newPin) {
    if (newPin <= 0) return fail(-1, "A PIN must be a positive number.");
    if (find_by_pin(newPin, employeeId)) return fail(-1, "That PIN is already in use by another employee.");
    int iter = (int)scalar_int("SELECT pin_iter FROM employees WHERE id=?", {employeeId}, 0);
    if (iter <= 0) iter = 100000;
    unsigned char salt[16];
    if (!random_bytes(salt, sizeof salt)) return fail(-1, "No random bytes for the PIN salt.");
    std::string saltHex = hex_encode(salt, sizeof salt);
    std::string hash = pin_hash(newPin, saltHex, iter);
    if (hash.empty()) return fail(-1, "Hashing the PIN failed.");
    if (!exec("BEGIN IMMEDIATE")) return -1;
    bool ok = exec("UPDATE employees SET pin_hash=?, pin_salt=?, pin_iter=? WHERE id=?", {hash, saltHex, iter, employeeId}) &&
              exec("INSERT INTO pin_changes(employee, hash, salt, iter, changed_at) VALUES(?, ?, ?, ?, ?)",
                   {employeeId, hash, saltHex, iter, now_unix()});
    if (!ok || !exec("COMMIT")) {
        std::string keep = "Saving the PIN failed.";
        sqlite3_exec(g_db, "ROLLBACK", nullptr, nullptr, nullptr);
        return fail(-1, keep);
    }
    return 0;
}

// =====================================================================================

API int pos_employee_login(int pin, InteropEmployeeInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    int bd = business_date();
    if (day_closed(bd))
        return fail(-1, "The business day " + date_text(bd) + " is closed. A manager must reopen it before anyone can sign in.");
    int id = find_by_pin(pin);
    InteropEmployeeInfo e;
    if (!id || !load_employee(id, e)) return fail(1, "Invalid PIN. Try again.");
    g_currentEmployee = id;
    g_approval = Approval();
    if (out) *out = e;
    return 0;
}

API int pos_begin_self_checkout(InteropEmployeeInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    int bd = business_date();
    if (day_closed(bd)) return fail(-1, "The business day " + date_text(bd) + " is closed.");
    if (!exec("INSERT INTO employees(first, last, builtin, active) VALUES('Self', 'Checkout', 'self_checkout', 1) "
              "ON CONFLICT(builtin) DO NOTHING"))
        return -1;
    int id = (int)scalar_int("SELECT id FROM employees WHERE builtin=?", {"self_checkout"}, 0);
    InteropEmployeeInfo e;
    if (!load_employee(id, e)) return fail(-1, "The self-checkout session could not be started.");
    g_currentEmployee = id;
    g_approval = Approval();
    if (out) *out = e;
    return 0;
}

API int pos_employee_logout() {
    LOCK;
    reset_session();
    return 0;
}

API int pos_get_current_employee(InteropEmployeeInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    InteropEmployeeInfo e;
    if (!load_employee(g_currentEmployee, e)) return fail(1, "Nobody is signed in.");
    if (out) *out = e;
    return 0;
}

API int pos_get_employees(InteropEmployeeInfo* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    Stmt s(g_db, (std::string(kEmployeeSelect) + "WHERE e.active=1 ORDER BY e.id").c_str());
    int n = 0;
    while (n < max && s.row()) fill_employee(s, out[n++]);
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

API int pos_get_roles(InteropRoleInfo* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT id, name, can_void, can_tender, can_discount, can_manage_cash, can_clock, can_reports, "
                 "is_manager, security_level FROM roles ORDER BY id");
    int n = 0;
    while (n < max && s.row()) {
        InteropRoleInfo& r = out[n++];
        r.Id = s.i(0);
        put(r.Name, s.s(1));
        r.CanVoid = s.i(2); r.CanTender = s.i(3); r.CanDiscount = s.i(4); r.CanManageCash = s.i(5);
        r.CanClockInOut = s.i(6); r.CanViewReports = s.i(7); r.IsManager = s.i(8); r.SecurityLevel = s.i(9);
    }
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

// 1 = the current employee holds the right (names: can_void, can_tender, can_discount,
// can_manage_cash, can_clock_in_out, can_view_reports, is_manager, level:N); 0 = not.
API int pos_check_permission(const char* permission) {
    LOCK;
    if (!need_db()) return -1;
    InteropEmployeeInfo e;
    if (!load_employee(g_currentEmployee, e)) return fail(0, "Nobody is signed in.");
    return employee_has(e, str(permission)) ? 1 : 0;
}

API int pos_check_security_level(int level) {
    LOCK;
    if (!need_db()) return -1;
    InteropEmployeeInfo e;
    if (!load_employee(g_currentEmployee, e)) return fail(0, "Nobody is signed in.");
    return (e.IsManager || e.SecurityLevel >= level) ? 1 : 0;
}

// A PIN-verified, one-shot approval held for the next guarded call.
API int pos_authorize(const char* permission, int pin, const char* action, int ticketId, double amount, int* outApproverId) {
    LOCK;
    if (outApproverId) *outApproverId = 0;
    if (!need_db()) return -1;
    int id = find_by_pin(pin);
    InteropEmployeeInfo e;
    if (!id || !load_employee(id, e)) return fail(1, "That PIN is not recognised.");
    std::string perm = str(permission);
    if (!employee_has(e, perm))
        return fail(-1, std::string(e.FirstName) + " " + e.LastName + " cannot approve this (" + perm + ").");
    g_approval.held = true;
    g_approval.approver = id;
    g_approval.permission = perm;
    g_approval.action = str(action);
    g_approval.ticket = ticketId;
    g_approval.amount = amount;
    if (outApproverId) *outApproverId = id;
    return 0;
}

API int pos_approval_clear() {
    LOCK;
    g_approval = Approval();
    return 0;
}

API int pos_change_pin(int employeeId, int oldPin, int newPin) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT pin_hash, pin_salt, pin_iter FROM employees WHERE id=? AND active=1", {employeeId});
    if (!s.row()) return fail(1, "No such employee.");
    std::string h = pin_hash(oldPin, s.s(1), s.i(2));
    if (h.empty() || h != lower(s.s(0))) return fail(-1, "The current PIN is not correct.");
    return store_pin(employeeId, newPin);
}

// Manager override: a new PIN without the old one.
API int pos_reset_pin(int employeeId, int newPin) {
    LOCK;
    if (!need_db()) return -1;
    if (!approver_for("is_manager")) return fail(-1, "Only a manager can reset a PIN.");
    if (!scalar_int("SELECT count(*) FROM employees WHERE id=? AND active=1 AND builtin IS NULL", {employeeId}, 0))
        return fail(1, "No such employee.");
    return store_pin(employeeId, newPin);
}

API int pos_get_pin_changes(int since, InteropPinChange* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT COALESCE(e.bo_id, 0), p.hash, p.salt, p.iter, p.changed_at FROM pin_changes p "
                 "JOIN employees e ON e.id = p.employee WHERE p.changed_at > ? ORDER BY p.changed_at, p.id", {since});
    int n = 0;
    while (n < max && s.row()) {
        InteropPinChange& c = out[n++];
        c.BackofficeId = s.i(0);
        put(c.PinHash, s.s(1));
        put(c.PinSalt, s.s(2));
        c.PinIterations = s.i(3);
        c.ChangedAt = s.i(4);
    }
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

API int pos_get_employee_backoffice_id(int employeeId) {
    LOCK;
    if (!need_db()) return 0;
    return (int)scalar_int("SELECT bo_id FROM employees WHERE id=?", {employeeId}, 0);
}
