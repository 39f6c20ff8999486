// settings.cpp — stand-in for the native PosInterop engine: DB config keys,
// quote times, business date, register number, ticket series, identity.
#include "engine.h"

using namespace pos;

namespace pos {

// The business date: the calendar date of (now - day_roll_hour), but never earlier
// than a floor the engine keeps in state (an end-of-day close moves it forward;
// pos_set_business_date sets or clears it).
int business_date() {
    int roll = config_int("day_roll_hour", 4);
    if (roll < 0 || roll > 23) roll = 4;
    int byClock = today_local(now_unix() - (long long)roll * 3600);
    int floor = std::atoi(state_get("business_date", "0").c_str());
    return floor > byClock ? floor : byClock;
}

int register_number() { return std::atoi(state_get("register_number", "0").c_str()); }

bool day_closed(int date) {
    return scalar_int("SELECT count(*) FROM closed_days WHERE date=? AND COALESCE(unlocked,0)=0", {date}, 0) > 0;
}

}  // namespace pos

// =====================================================================================
// Config (DB settings)
// =====================================================================================

API int pos_get_config(const char* key, unsigned char* outValue, int maxLen) {
    LOCK;
    if (outValue && maxLen > 0) outValue[0] = 0;
    if (!need_db()) return -1;
    if (!key || !*key) return fail(-1, "A config key is needed.");
    Stmt s(g_db, "SELECT value FROM config WHERE key=?", {key});
    if (!s.row()) return 1;   // missing key reads as ""
    if (outValue && maxLen > 0) put(reinterpret_cast<char*>(outValue), (size_t)maxLen, s.s(0));
    return 0;
}

API int pos_set_config(const char* key, const char* value) {
    LOCK;
    if (!need_db()) return -1;
    if (!key || !*key) return fail(-1, "A config key is needed.");
    return config_set(key, str(value)) ? 0 : -1;
}

API int pos_get_config_entries(InteropConfigEntry* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT key, value, description FROM config ORDER BY key");
    int n = 0;
    while (n < max && s.row()) {
        put(out[n].Key, s.s(0));
        put(out[n].Value, s.s(1));
        put(out[n].Description, s.s(2));
        n++;
    }
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

// Quote times, in minutes, kept as config keys.
API int pos_get_cook_time() {
    LOCK;
    if (!need_db()) return -1;
    return config_int("cook_time", 20);
}
API int pos_get_delivery_time() {
    LOCK;
    if (!need_db()) return -1;
    return config_int("delivery_time", 45);
}
API int pos_set_cook_time(int minutes) {
    LOCK;
    if (!need_db()) return -1;
    if (minutes <= 0) return fail(-1, "A cook time must be at least one minute.");
    return config_set("cook_time", std::to_string(minutes)) ? 0 : -1;
}
API int pos_set_delivery_time(int minutes) {
    LOCK;
    if (!need_db()) return -1;
    if (minutes <= 0) return fail(-1, "A delivery time must be at least one minute.");
    return config_set("delivery_time", std::to_string(minutes)) ? 0 : -1;
}
// The delivery time for an occasion whose name mentions delivery, the cook time otherwise.
API int pos_get_quote_time(int occasion) {
    LOCK;
    if (!need_db()) return -1;
    std::string d = lower(scalar_text("SELECT descr FROM occasions WHERE occasion=?", {occasion}, ""));
    return d.find("deliver") != std::string::npos ? config_int("delivery_time", 45) : config_int("cook_time", 20);
}

// =====================================================================================
// Business date
// =====================================================================================

API int pos_get_business_date(int* outDate) {
    LOCK;
    if (outDate) *outDate = 0;
    if (!need_db()) return -1;
    if (outDate) *outDate = business_date();
    return 0;
}

// 0 clears the floor and returns to the clock's date.
API int pos_set_business_date(int date) {
    LOCK;
    if (!need_db()) return -1;
    if (date == 0) return exec("DELETE FROM state WHERE key=?", {"business_date"}) ? 0 : -1;
    int m = (date / 100) % 100, d = date % 100;
    if (date < 19000101 || m < 1 || m > 12 || d < 1 || d > 31) return fail(-1, "A business date is yyyymmdd.");
    return state_set("business_date", std::to_string(date)) ? 0 : -1;
}

// =====================================================================================
// Register, ticket series, identity
// =====================================================================================

API int pos_get_register_number() {
    LOCK;
    if (!need_db()) return 0;
    return register_number();
}

API int pos_set_register_number(int registerNumber) {
    LOCK;
    if (!need_db()) return -1;
    if (registerNumber < 1 || registerNumber > 254) return fail(-1, "A register number must be between 1 and 254.");
    return state_set("register_number", std::to_string(registerNumber)) ? 0 : -1;
}

// A back-office install: machine key POS_TYPE 'B', or register 99.
API int pos_is_back_office() {
    LOCK;
    std::string type;
    if (machine_read("POS_TYPE", false, type) && !trim(type).empty() && (trim(type)[0] == 'B' || trim(type)[0] == 'b'))
        return 1;
    return g_db && register_number() == 99 ? 1 : 0;
}

// This register's ticket ids run from base to base+block-1, continuing from next.
API int pos_set_ticket_series(int seriesBase, int block, int next) {
    LOCK;
    if (!need_db()) return -1;
    if (block <= 0 || seriesBase < 0 || next < seriesBase || next >= seriesBase + block)
        return fail(-1, "A ticket series needs block > 0 and base <= next < base + block.");
    // Never hand out an id a ticket in the range already has.
    long long used = scalar_int("SELECT max(id) FROM tickets WHERE id BETWEEN ? AND ?", {seriesBase, seriesBase + block - 1}, 0);
    if (used >= next) next = (int)used + 1;
    if (next >= seriesBase + block) return fail(-1, "That ticket series is used up.");
    bool ok = exec("INSERT INTO ticket_series(register, base, block, next) VALUES(?, ?, ?, ?) "
                   "ON CONFLICT(register) DO UPDATE SET base=excluded.base, block=excluded.block, next=excluded.next",
                   {register_number(), seriesBase, block, next});
    return ok ? 0 : -1;
}

// The register that sold a ticket: the ticket's own row, else the series holding its id; 0 if none.
API int pos_get_ticket_register(int ticketId) {
    LOCK;
    if (!need_db()) return 0;
    long long r = scalar_int("SELECT register FROM tickets WHERE id=?", {ticketId}, -1);
    if (r >= 0) return (int)r;
    return (int)scalar_int("SELECT register FROM ticket_series WHERE ? >= base AND ? < base + block ORDER BY register LIMIT 1",
                           {ticketId, ticketId}, 0);
}

API int pos_get_identity(InteropPosIdentity* out) {
    LOCK;
    if (!out) return fail(-1, "No output struct.");
    if (!need_db()) return -1;
    std::memset(out, 0, sizeof *out);
    Stmt s(g_db, "SELECT tenant_id, tenant_name, store_id, store_number FROM identity WHERE id=1");
    if (s.row()) {
        out->TenantId = s.i(0);
        put(out->TenantName, s.s(1));
        out->StoreId = s.i(2);
        put(out->StoreNumber, s.s(3));
        out->Enrolled = 1;
    } else if (!s.ok) {
        return -1;
    }
    out->RegisterNumber = register_number();
    return 0;
}

API int pos_set_identity(int tenantId, const char* tenantName, int storeId, const char* storeNumber) {
    LOCK;
    if (!need_db()) return -1;
    bool ok = exec("INSERT INTO identity(id, tenant_id, tenant_name, store_id, store_number) VALUES(1, ?, ?, ?, ?) "
                   "ON CONFLICT(id) DO UPDATE SET tenant_id=excluded.tenant_id, tenant_name=excluded.tenant_name, "
                   "store_id=excluded.store_id, store_number=excluded.store_number",
                   {tenantId, str(tenantName), storeId, str(storeNumber)});
    return ok ? 0 : -1;
}
