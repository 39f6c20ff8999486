// engine.h — internals of the stand-in for the native PosInterop engine
// (libPosInterop): one SQLite connection, one global recursive mutex taken at
// every exported call, last-error text, and small helpers for bound statements.
#pragma once

#include "pos_interop.h"

#include <sqlite3.h>

#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <mutex>
#include <string>
#include <vector>

#define API extern "C" POS_EXPORT
// Every exported call starts with LOCK.
#define LOCK std::lock_guard<std::recursive_mutex> _pos_guard(pos::g_mu)

namespace pos {

extern std::recursive_mutex g_mu;
extern sqlite3* g_db;          // the open till database, or null
extern std::string g_dbPath;

constexpr int kSchemaVersion = 3;   // PRAGMA user_version this build creates and expects

// ---- last error ---------------------------------------------------------
// Set on every failure, read by pos_get_last_error. Not cleared by other calls
// (pages read it after a failure, possibly from another thread).
int fail(int rc, const std::string& msg);   // sets the text, returns rc
int db_fail(int rc, const std::string& what); // appends sqlite3_errmsg(g_db)
void clear_err();
bool need_db();                              // false (and error set) when no db is open

// ---- bound values -------------------------------------------------------
struct Val {
    enum T { NUL, INT, DBL, TXT } t = NUL;
    long long i = 0;
    double d = 0;
    std::string s;
    Val() = default;
    Val(int v) : t(INT), i(v) {}
    Val(long v) : t(INT), i(v) {}
    Val(long long v) : t(INT), i(v) {}
    Val(double v) : t(DBL), d(v) {}
    Val(const char* v) : t(TXT), s(v ? v : "") {}   // a NULL string is stored as ""
    Val(const std::string& v) : t(TXT), s(v) {}
};
using Vals = std::vector<Val>;

// A prepared statement with its values bound (sqlite3_bind_*), finalized on scope exit.
struct Stmt {
    sqlite3_stmt* st = nullptr;
    bool ok = false;
    Stmt(sqlite3* db, const char* sql, const Vals& args = {});
    ~Stmt();
    Stmt(const Stmt&) = delete;
    Stmt& operator=(const Stmt&) = delete;
    bool row();                    // steps; true while a row is available
    bool done();                   // steps to the end; true on SQLITE_DONE
    int i(int c) const { return sqlite3_column_int(st, c); }
    long long i64(int c) const { return sqlite3_column_int64(st, c); }
    double d(int c) const { return sqlite3_column_double(st, c); }
    bool null(int c) const { return sqlite3_column_type(st, c) == SQLITE_NULL; }
    std::string s(int c) const {
        const unsigned char* p = sqlite3_column_text(st, c);
        return p ? std::string(reinterpret_cast<const char*>(p)) : std::string();
    }
};

bool exec(const char* sql, const Vals& args = {});                // on g_db; error set on failure
bool exec_on(sqlite3* db, const char* sql, const Vals& args = {});
long long scalar_int(const char* sql, const Vals& args, long long dflt);
std::string scalar_text(const char* sql, const Vals& args, const std::string& dflt);

// ---- strings out ---------------------------------------------------------
// Copies into char[n], NUL-terminated, cut at a UTF-8 character boundary.
void put(char* dst, size_t n, const std::string& s);
template <size_t N> inline void put(char (&dst)[N], const std::string& s) { put(dst, N, s); }
std::string str(const char* p);    // NULL -> ""
std::string trim(const std::string& s);
std::string lower(std::string s);

// ---- settings ------------------------------------------------------------
std::string config_get(const std::string& key, const std::string& dflt = "");
bool config_set(const std::string& key, const std::string& value);
int config_int(const std::string& key, int dflt);
std::string state_get(const std::string& key, const std::string& dflt = "");
bool state_set(const std::string& key, const std::string& value);

// Machine config (file at the config path; works before the db opens).
bool machine_read(const std::string& name, bool secret, std::string& out);  // false = absent/error
bool machine_write(const std::string& name, bool secret, const std::string& value);
bool machine_remove(const std::string& name, bool& existed);

// ---- dates ---------------------------------------------------------------
long long now_unix();
int today_local(long long unixTime);    // yyyymmdd of a unix time, local zone
int hhmmss_local(long long unixTime);
int business_date();                    // current business date (yyyymmdd)
int register_number();                  // 0 when unset
bool day_closed(int date);

// ---- session (in memory) --------------------------------------------------
extern int g_currentEmployee;           // local id, 0 = nobody
struct Approval { bool held = false; int approver = 0; std::string permission, action; int ticket = 0; double amount = 0; };
extern Approval g_approval;
bool load_employee(int id, InteropEmployeeInfo& e);
bool employee_has(const InteropEmployeeInfo& e, const std::string& permission);
// The employee approving a guarded action: the current one if they hold the
// right, else the holder of a matching one-shot approval; 0 = nobody.
int approver_for(const std::string& permission);
void reset_session();                   // on (re)initialize
int find_by_pin(int pin, int except = 0);  // active employee with that PIN, 0 if none
void reset_catalog_batch();

// ---- crypto (OpenSSL libcrypto) ----------------------------------------
std::string pbkdf2_hex(const std::string& password, const std::vector<unsigned char>& salt, int iterations);
bool hex_decode(const std::string& hex, std::vector<unsigned char>& out);
std::string hex_encode(const unsigned char* p, size_t n);
bool random_bytes(unsigned char* p, size_t n);

// ---- schema ----------------------------------------------------------------
bool apply_schema(sqlite3* db, std::string& err);   // creates/migrates to kSchemaVersion

// Zero a caller array before filling, so unused ByValTStr slots decode as "".
template <class T> inline void zero(T* p, int n) { if (p && n > 0) std::memset(p, 0, sizeof(T) * (size_t)n); }

// A list call: zero the caller's array, run sql, fill one element per row (at most max).
template <class T, class F>
int read_list(T* out, int max, int* outCount, const char* sql, const Vals& args, F fill) {
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    if (!out && max > 0) return fail(-1, "No output array.");
    Stmt s(g_db, sql, args);
    int n = 0;
    while (n < max && s.row()) fill(s, out[n++]);
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

// A nestable transaction (SAVEPOINT); rolled back unless commit() is called.
struct Tx {
    bool open;
    Tx() : open(exec("SAVEPOINT tx")) {}
    ~Tx() { if (open) { sqlite3_exec(g_db, "ROLLBACK TO tx", nullptr, nullptr, nullptr); exec("RELEASE tx"); } }
    bool commit() { bool ok = open && exec("RELEASE tx"); if (ok) open = false; return ok; }
};

// ---- tickets (tickets.cpp) --------------------------------------------------
double r2(double v);                                  // to cents, half away from zero
double percent_rate(double rate);                     // tax rate: > 1 means percent
bool reprice(int ticketId);                           // items, totals, paid flag
bool load_ticket(int ticketId, InteropTicketInfo& t); // false when there is no such ticket
int open_ticket(int ticketId);                        // 0 when the ticket takes changes, else rc with error set
int add_payment_row(int ticketId, int payType, double amount, double tips, double adjustment, const std::string& label,
                    int payer, bool online, InteropPaymentInfo* out);   // 0 or rc with error set
int hhmmss_minutes_diff(int from, int to);            // minutes between two HHmmss, across midnight

// ---- cash, end of day, reports, deposit sheet (drawer.cpp, eod.cpp, garmeto.cpp) ----
// A day's figures from its tickets (by ticket date; voided tickets left out, a ticket
// counts once it holds an item). Payments are what they paid of the tickets (tips,
// adjustments and change aside), less refunds.
struct DayFigures {
    int tickets = 0, paid = 0, voided = 0, open = 0, paymentCount = 0;
    double gross = 0, tax = 0, discounts = 0, deductions = 0, adjustments = 0, net = 0, payments = 0, tips = 0, change = 0;
};
DayFigures day_figures(int date);                                        // eod.cpp
bool drawer_expected(int date, int registerId, InteropDrawerExpected& e); // drawer.cpp; register 0 = the store
int refresh_cash_sheet(int date);                                        // garmeto.cpp; 0 or rc with error set
// ---- kitchen (kitchen.cpp) -------------------------------------------------------
// The condition on items (alias i) that a send of `course` takes: unsent live lines of
// every course (-1), those not held (-2), or of one course (N). Its values go onto args.
std::string kitchen_pick(int course, Vals& args);
// Marks what a send of `course` takes as sent and queues the ticket for the kitchen screen.
int kitchen_send(int ticketId, int course, int* fired);

}  // namespace pos
