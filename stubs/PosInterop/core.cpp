// core.cpp — stand-in for the native PosInterop engine: shared state, helpers,
// last error, the machine-config file, and the lifecycle calls (initialize,
// key, describe/check, schema versions, db config).
#include "engine.h"

#include <openssl/evp.h>
#include <openssl/rand.h>

#include <sys/stat.h>
#include <ctime>
#include <cstdio>

namespace pos {

std::recursive_mutex g_mu;
sqlite3* g_db = nullptr;
std::string g_dbPath;

static std::string g_err;
static std::string g_configPath;         // pos_set_config_path
static std::vector<unsigned char> g_key; // pos_set_db_key (kept; this build has no cipher)
static std::string g_backendAtInit = "sqlite";
static sqlite3* g_mdb = nullptr;         // machine-config connection
static std::string g_mdbPath;

// ---- errors ----------------------------------------------------------------
int fail(int rc, const std::string& msg) { g_err = msg; return rc; }
int db_fail(int rc, const std::string& what) {
    return fail(rc, what + (g_db ? std::string(": ") + sqlite3_errmsg(g_db) : std::string()));
}
void clear_err() { g_err.clear(); }
bool need_db() {
    if (g_db) return true;
    fail(-1, "The database is not open.");
    return false;
}

// ---- statements --------------------------------------------------------------
Stmt::Stmt(sqlite3* db, const char* sql, const Vals& args) {
    if (!db || sqlite3_prepare_v2(db, sql, -1, &st, nullptr) != SQLITE_OK) {
        if (db) g_err = std::string("SQL: ") + sqlite3_errmsg(db);
        return;
    }
    int n = 1;
    for (const Val& v : args) {
        int rc = SQLITE_OK;
        switch (v.t) {
            case Val::NUL: rc = sqlite3_bind_null(st, n); break;
            case Val::INT: rc = sqlite3_bind_int64(st, n, v.i); break;
            case Val::DBL: rc = sqlite3_bind_double(st, n, v.d); break;
            case Val::TXT: rc = sqlite3_bind_text(st, n, v.s.data(), (int)v.s.size(), SQLITE_TRANSIENT); break;
        }
        if (rc != SQLITE_OK) { g_err = std::string("SQL bind: ") + sqlite3_errmsg(db); return; }
        n++;
    }
    ok = true;
}
Stmt::~Stmt() { if (st) sqlite3_finalize(st); }
bool Stmt::row() {
    if (!ok) return false;
    int rc = sqlite3_step(st);
    if (rc == SQLITE_ROW) return true;
    if (rc != SQLITE_DONE) { g_err = std::string("SQL: ") + sqlite3_errmsg(sqlite3_db_handle(st)); ok = false; }
    return false;
}
bool Stmt::done() {
    if (!ok) return false;
    int rc;
    while ((rc = sqlite3_step(st)) == SQLITE_ROW) {}
    if (rc != SQLITE_DONE) { g_err = std::string("SQL: ") + sqlite3_errmsg(sqlite3_db_handle(st)); ok = false; }
    return rc == SQLITE_DONE;
}

bool exec_on(sqlite3* db, const char* sql, const Vals& args) {
    Stmt s(db, sql, args);
    return s.done();
}
bool exec(const char* sql, const Vals& args) { return need_db() && exec_on(g_db, sql, args); }

long long scalar_int(const char* sql, const Vals& args, long long dflt) {
    if (!g_db) return dflt;
    Stmt s(g_db, sql, args);
    return s.row() && !s.null(0) ? s.i64(0) : dflt;
}
std::string scalar_text(const char* sql, const Vals& args, const std::string& dflt) {
    if (!g_db) return dflt;
    Stmt s(g_db, sql, args);
    return s.row() && !s.null(0) ? s.s(0) : dflt;
}

// ---- strings -------------------------------------------------------------------
void put(char* dst, size_t n, const std::string& s) {
    if (!dst || n == 0) return;
    size_t len = s.size() < n - 1 ? s.size() : n - 1;
    // Do not cut a multi-byte UTF-8 character in half.
    if (len < s.size())
        while (len > 0 && (static_cast<unsigned char>(s[len]) & 0xC0) == 0x80) len--;
    std::memcpy(dst, s.data(), len);
    dst[len] = '\0';
}
std::string str(const char* p) { return p ? std::string(p) : std::string(); }
std::string trim(const std::string& s) {
    size_t a = s.find_first_not_of(" \t\r\n"), b = s.find_last_not_of(" \t\r\n");
    return a == std::string::npos ? std::string() : s.substr(a, b - a + 1);
}
std::string lower(std::string s) {
    for (char& c : s) if (c >= 'A' && c <= 'Z') c = char(c - 'A' + 'a');
    return s;
}

// ---- settings --------------------------------------------------------------------
std::string config_get(const std::string& key, const std::string& dflt) {
    return scalar_text("SELECT value FROM config WHERE key=?", {key}, dflt);
}
bool config_set(const std::string& key, const std::string& value) {
    return exec("INSERT INTO config(key, value) VALUES(?, ?) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                {key, value});
}
int config_int(const std::string& key, int dflt) {
    std::string v = trim(config_get(key));
    if (v.empty()) return dflt;
    char* end = nullptr;
    long n = std::strtol(v.c_str(), &end, 10);
    return (end && *end == '\0') ? (int)n : dflt;
}
std::string state_get(const std::string& key, const std::string& dflt) {
    return scalar_text("SELECT value FROM state WHERE key=?", {key}, dflt);
}
bool state_set(const std::string& key, const std::string& value) {
    return exec("INSERT INTO state(key, value) VALUES(?, ?) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                {key, value});
}

// ---- dates ------------------------------------------------------------------------
long long now_unix() { return (long long)std::time(nullptr); }
int today_local(long long t) {
    std::time_t tt = (std::time_t)t;
    std::tm tm{};
    localtime_r(&tt, &tm);
    return (tm.tm_year + 1900) * 10000 + (tm.tm_mon + 1) * 100 + tm.tm_mday;
}
int hhmmss_local(long long t) {
    std::time_t tt = (std::time_t)t;
    std::tm tm{};
    localtime_r(&tt, &tm);
    return tm.tm_hour * 10000 + tm.tm_min * 100 + tm.tm_sec;
}

// ---- crypto helpers ------------------------------------------------------------------
std::string hex_encode(const unsigned char* p, size_t n) {
    static const char* d = "0123456789abcdef";
    std::string s;
    s.reserve(n * 2);
    for (size_t k = 0; k < n; k++) { s += d[p[k] >> 4]; s += d[p[k] & 15]; }
    return s;
}
bool hex_decode(const std::string& hex, std::vector<unsigned char>& out) {
    auto nib = [](char c) -> int {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return -1;
    };
    if (hex.size() % 2) return false;
    out.clear();
    for (size_t k = 0; k < hex.size(); k += 2) {
        int a = nib(hex[k]), b = nib(hex[k + 1]);
        if (a < 0 || b < 0) return false;
        out.push_back((unsigned char)(a * 16 + b));
    }
    return true;
}
std::string pbkdf2_hex(const std::string& password, const std::vector<unsigned char>& salt, int iterations) {
    unsigned char out[32];
    if (iterations <= 0 ||
        PKCS5_PBKDF2_HMAC(password.data(), (int)password.size(), salt.data(), (int)salt.size(), iterations,
                          EVP_sha256(), sizeof out, out) != 1)
        return std::string();
    return hex_encode(out, sizeof out);
}
bool random_bytes(unsigned char* p, size_t n) { return RAND_bytes(p, (int)n) == 1; }

// ---- machine config (a small SQLite file at the config path) ------------------------------
static std::string machine_path() {
    std::string p = g_configPath;
    if (p.empty()) {   // no config path given: beside the database
        if (g_dbPath.empty()) return std::string();
        size_t slash = g_dbPath.find_last_of('/');
        p = slash == std::string::npos ? std::string(".") : g_dbPath.substr(0, slash);
        return p + "/machine-config.db";
    }
    struct stat sb{};
    if (stat(p.c_str(), &sb) == 0 && S_ISDIR(sb.st_mode)) return p + "/machine-config.db";
    return p;
}
static sqlite3* machine_db() {
    std::string path = machine_path();
    if (path.empty()) { fail(-1, "No config path has been set."); return nullptr; }
    if (g_mdb && path == g_mdbPath) return g_mdb;
    if (g_mdb) { sqlite3_close_v2(g_mdb); g_mdb = nullptr; }
    sqlite3* db = nullptr;
    if (sqlite3_open_v2(path.c_str(), &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, nullptr) != SQLITE_OK ||
        !exec_on(db, "CREATE TABLE IF NOT EXISTS machine(name TEXT NOT NULL, secret INT NOT NULL, value TEXT NOT NULL, "
                     "PRIMARY KEY(name, secret))")) {
        fail(-1, "Machine config " + path + ": " + (db ? sqlite3_errmsg(db) : "cannot open"));
        if (db) sqlite3_close_v2(db);
        return nullptr;
    }
    sqlite3_busy_timeout(db, 5000);
    g_mdb = db;
    g_mdbPath = path;
    return g_mdb;
}
bool machine_read(const std::string& name, bool secret, std::string& out) {
    sqlite3* db = machine_db();
    if (!db) return false;
    Stmt s(db, "SELECT value FROM machine WHERE name=? AND secret=?", {name, secret ? 1 : 0});
    if (!s.row()) return false;
    out = s.s(0);
    return true;
}
bool machine_write(const std::string& name, bool secret, const std::string& value) {
    sqlite3* db = machine_db();
    return db && exec_on(db,
        "INSERT INTO machine(name, secret, value) VALUES(?, ?, ?) ON CONFLICT(name, secret) DO UPDATE SET value=excluded.value",
        {name, secret ? 1 : 0, value});
}
bool machine_remove(const std::string& name, bool& existed) {
    sqlite3* db = machine_db();
    if (!db || !exec_on(db, "DELETE FROM machine WHERE name=?", {name})) return false;
    existed = sqlite3_changes(db) > 0;
    return true;
}

}  // namespace pos

using namespace pos;

// =====================================================================================
// Machine config
// =====================================================================================

static int machine_get(const char* name, unsigned char* out, int size, bool secret) {
    if (out && size > 0) out[0] = 0;
    if (!name || !*name) return fail(-1, "A machine setting needs a name.");
    std::string v;
    if (!machine_read(name, secret, v)) return 0;   // absent reads as empty (length 0)
    if (out && size > 0) put(reinterpret_cast<char*>(out), (size_t)size, v);
    return (int)v.size();                           // the value's length, as with outSize 0
}
static int machine_set(const char* name, const char* value, bool secret) {
    if (!name || !*name) return fail(-1, "A machine setting needs a name.");
    std::string v = str(value);
    if (v.size() > 16383) return fail(-1, "A machine setting is limited to 16383 bytes.");
    return machine_write(name, secret, v) ? 0 : -1;
}

API int pos_set_config_path(const char* path) {
    LOCK;
    g_configPath = str(path);
    return 0;
}
API int pos_machine_get(const char* name, unsigned char* outBuf, int outSize) {
    LOCK;
    return machine_get(name, outBuf, outSize, false);
}
API int pos_machine_set(const char* name, const char* value) {
    LOCK;
    return machine_set(name, value, false);
}
API int pos_machine_get_secret(const char* name, unsigned char* outBuf, int outSize) {
    LOCK;
    return machine_get(name, outBuf, outSize, true);
}
API int pos_machine_set_secret(const char* name, const char* secret) {
    LOCK;
    return machine_set(name, secret, true);
}
API int pos_machine_delete(const char* name) {
    LOCK;
    if (!name || !*name) return fail(-1, "A machine setting needs a name.");
    bool existed = false;
    if (!machine_remove(name, existed)) return -1;
    return existed ? 0 : fail(1, std::string("No machine setting named ") + name + ".");
}

// =====================================================================================
// Lifecycle
// =====================================================================================

static bool file_exists(const std::string& p, long long* size = nullptr) {
    struct stat sb{};
    if (stat(p.c_str(), &sb) != 0) return false;
    if (size) *size = (long long)sb.st_size;
    return true;
}
// 1 = starts with the plain SQLite header, 0 = does not, -1 = unreadable/missing.
static int plain_sqlite_header(const std::string& p) {
    FILE* f = std::fopen(p.c_str(), "rb");
    if (!f) return -1;
    char head[16] = {0};
    size_t n = std::fread(head, 1, 16, f);
    std::fclose(f);
    return n == 16 && std::memcmp(head, "SQLite format 3", 16) == 0 ? 1 : 0;
}

API int pos_set_db_key(const unsigned char* key, int len) {
    LOCK;
    if (!g_key.empty()) std::memset(g_key.data(), 0, g_key.size());
    g_key.assign(key && len > 0 ? key : nullptr, key && len > 0 ? key + len : nullptr);
    return 0;
}

API int pos_db_is_encrypted() {
    LOCK;
    if (g_dbPath.empty() || !file_exists(g_dbPath)) return POS_NOT_FOUND;   // no local db
    return plain_sqlite_header(g_dbPath) == 1 ? 0 : 1;
}

API int pos_encrypt_database(const char* dbPath) {
    LOCK;
    (void)dbPath;
    return fail(-1, "Database encryption is not supported by this engine build; the database stays plain.");
}

API int pos_initialize(const char* dbPath) {
    LOCK;
    if (g_db) { sqlite3_close_v2(g_db); g_db = nullptr; }
    reset_session();
    reset_catalog_batch();
    std::string path = str(dbPath);
    if (path.empty()) return fail(-1, "No database path was given.");
    g_dbPath = path;

    long long size = 0;
    if (file_exists(path, &size) && size > 0 && plain_sqlite_header(path) == 0)
        return fail(-3, "The database file " + path + " cannot be read with this PC's key.");

    sqlite3* db = nullptr;
    int rc = sqlite3_open_v2(path.c_str(), &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, nullptr);
    if (rc != SQLITE_OK) {
        std::string m = db ? sqlite3_errmsg(db) : "cannot open";
        if (db) sqlite3_close_v2(db);
        return fail(-1, "Cannot open " + path + ": " + m);
    }
    sqlite3_busy_timeout(db, 5000);
    std::string err;
    {
        Stmt wal(db, "PRAGMA journal_mode=WAL");
        if (!wal.row()) err = sqlite3_errmsg(db);
    }
    if (err.empty()) apply_schema(db, err);
    if (!err.empty()) {
        int code = sqlite3_errcode(db) == SQLITE_NOTADB ? -3 : -1;
        sqlite3_close_v2(db);
        return fail(code, "Cannot open " + path + ": " + err);
    }
    g_db = db;
    std::string backend;
    g_backendAtInit = machine_read("db_backend", false, backend) && !trim(backend).empty() ? lower(trim(backend)) : "sqlite";
    clear_err();
    return 0;
}

API int pos_get_last_error(unsigned char* outBuf, int bufSize) {
    LOCK;
    if (outBuf && bufSize > 0) put(reinterpret_cast<char*>(outBuf), (size_t)bufSize, g_err);
    return 0;
}

API int pos_get_schema_version() {
    LOCK;
    if (!need_db()) return -1;
    return (int)scalar_int("PRAGMA user_version", {}, -1);
}

API int pos_get_expected_schema_version() {
    LOCK;
    return kSchemaVersion;
}

// ---- database configuration: kept in machine config (legacy_db_* keys) -----------------

API int pos_get_db_config(InteropDbConfig* out) {
    LOCK;
    if (!out) return fail(-1, "No output struct.");
    std::string backend, host, port, name, user, pass;
    machine_read("db_backend", false, backend);
    machine_read("legacy_db_host", false, host);
    machine_read("legacy_db_port", false, port);
    machine_read("legacy_db_name", false, name);
    machine_read("legacy_db_user", false, user);
    machine_read("legacy_db_pass", true, pass);
    std::memset(out, 0, sizeof *out);
    put(out->Backend, trim(backend).empty() ? std::string("sqlite") : backend);
    put(out->Host, host);
    out->Port = std::atoi(port.c_str());
    put(out->Database, name);
    put(out->User, user);
    out->HasPassword = pass.empty() ? 0 : 1;
    return 0;
}

API int pos_set_db_config(const InteropDbConfig* cfg) {
    LOCK;
    if (!cfg) return fail(-1, "No config struct.");
    auto field = [](const char* p, size_t n) { return trim(std::string(p, strnlen(p, n))); };
    std::string backend = lower(field(cfg->Backend, sizeof cfg->Backend));
    if (backend.empty()) backend = "sqlite";
    if (backend != "sqlite" && backend != "postgres")
        return fail(-1, "Unknown database backend \"" + backend + "\" (sqlite or postgres).");
    bool ok = machine_write("db_backend", false, backend) &&
              machine_write("legacy_db_host", false, field(cfg->Host, sizeof cfg->Host)) &&
              machine_write("legacy_db_port", false, cfg->Port > 0 ? std::to_string(cfg->Port) : std::string()) &&
              machine_write("legacy_db_name", false, field(cfg->Database, sizeof cfg->Database)) &&
              machine_write("legacy_db_user", false, field(cfg->User, sizeof cfg->User));
    return ok ? 0 : -1;
}

API int pos_set_db_password(const char* password) {
    LOCK;
    std::string p = str(password);
    if (p.empty()) {
        bool existed;
        return machine_remove("legacy_db_pass", existed) ? 0 : -1;
    }
    return machine_write("legacy_db_pass", true, p) ? 0 : -1;
}

// Checks the database this process opened at start.
API int pos_check_database() {
    LOCK;
    if (!need_db()) return -1;
    if (g_backendAtInit != "sqlite") {
        std::string host, port, name;
        machine_read("legacy_db_host", false, host);
        machine_read("legacy_db_port", false, port);
        machine_read("legacy_db_name", false, name);
        return fail(-1, "The " + g_backendAtInit + " database at " + (host.empty() ? "(no host)" : host) +
                            (port.empty() ? "" : ":" + port) + "/" + name +
                            " cannot be reached: this engine works only on its local SQLite file.");
    }
    std::string r = scalar_text("PRAGMA quick_check", {}, "");
    return r == "ok" ? 0 : fail(-1, "quick_check: " + (r.empty() ? std::string(sqlite3_errmsg(g_db)) : r));
}

API int pos_describe_database(unsigned char* outBuf, int bufSize) {
    LOCK;
    if (outBuf && bufSize > 0) outBuf[0] = 0;
    if (!need_db()) return -1;
    std::string esc;
    for (char c : g_dbPath) {
        if (c == '"' || c == '\\') esc += '\\';
        esc += c;
    }
    std::string s = "{\"flavor\":\"sqlite\",\"path\":\"" + esc + "\"}";
    if (outBuf && bufSize > 0) put(reinterpret_cast<char*>(outBuf), (size_t)bufSize, s);
    return 0;
}
