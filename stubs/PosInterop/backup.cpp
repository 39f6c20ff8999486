// backup.cpp — stand-in for the native PosInterop engine: passphrase-protected
// backup export and import.
//
// Backup file: "POSBAK01" | uint32 LE PBKDF2 iterations | 16-byte salt |
// 12-byte nonce | AES-256-GCM ciphertext of the SQLite file | 16-byte tag.
// Key = PBKDF2-HMAC-SHA256(passphrase UTF-8, salt, iterations, 32 bytes); the
// 40-byte header is the GCM additional data. A plain SQLite file is accepted on
// import as-is.
#include "engine.h"

#include <openssl/evp.h>

#include <cstdio>
#include <unistd.h>

using namespace pos;

static const unsigned char kMagic[8] = {'P', 'O', 'S', 'B', 'A', 'K', '0', '1'};
constexpr int kIterations = 200000;
constexpr size_t kHeader = 8 + 4 + 16 + 12, kTag = 16;

static bool read_file(const std::string& p, std::vector<unsigned char>& out) {
    FILE* f = std::fopen(p.c_str(), "rb");
    if (!f) return false;
    out.clear();
    unsigned char buf[65536];
    size_t n;
    while ((n = std::fread(buf, 1, sizeof buf, f)) > 0) out.insert(out.end(), buf, buf + n);
    bool ok = !std::ferror(f);
    std::fclose(f);
    return ok;
}
static bool write_file(const std::string& p, const unsigned char* data, size_t n) {
    FILE* f = std::fopen(p.c_str(), "wb");
    if (!f) return false;
    bool ok = std::fwrite(data, 1, n, f) == n && std::fflush(f) == 0 && fsync(fileno(f)) == 0;
    return std::fclose(f) == 0 && ok;
}
static void remove_db_files(const std::string& p) {
    for (const char* s : {"", "-journal", "-wal", "-shm"}) unlink((p + s).c_str());
}

// Copies a live database into a new self-contained file (rollback journal, no WAL).
static bool copy_db(sqlite3* src, const std::string& dest, std::string& err) {
    remove_db_files(dest);
    sqlite3* d = nullptr;
    if (sqlite3_open_v2(dest.c_str(), &d, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, nullptr) != SQLITE_OK) {
        err = d ? sqlite3_errmsg(d) : "cannot create " + dest;
        if (d) sqlite3_close_v2(d);
        return false;
    }
    sqlite3_backup* b = sqlite3_backup_init(d, "main", src, "main");
    bool ok = b && sqlite3_backup_step(b, -1) == SQLITE_DONE;
    if (b) sqlite3_backup_finish(b);
    if (ok) {
        Stmt j(d, "PRAGMA journal_mode=DELETE");
        ok = j.row();
    }
    if (!ok) err = sqlite3_errmsg(d);
    sqlite3_close_v2(d);
    if (!ok) remove_db_files(dest);
    return ok;
}

static bool derive_key(const unsigned char* pass, const unsigned char* salt, int iter, unsigned char key[32]) {
    return PKCS5_PBKDF2_HMAC(reinterpret_cast<const char*>(pass), (int)std::strlen(reinterpret_cast<const char*>(pass)),
                             salt, 16, iter, EVP_sha256(), 32, key) == 1;
}

// AES-256-GCM over data; encrypt=false verifies the tag and returns false on mismatch.
static bool gcm(bool encrypt, const unsigned char key[32], const unsigned char* iv, const unsigned char* aad,
                size_t aadLen, const unsigned char* in, size_t inLen, unsigned char* out, unsigned char* tag) {
    EVP_CIPHER_CTX* c = EVP_CIPHER_CTX_new();
    int len = 0, fin = 0;
    bool ok = c && EVP_CipherInit_ex(c, EVP_aes_256_gcm(), nullptr, nullptr, nullptr, encrypt ? 1 : 0) == 1 &&
              EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_IVLEN, 12, nullptr) == 1 &&
              EVP_CipherInit_ex(c, nullptr, nullptr, key, iv, encrypt ? 1 : 0) == 1 &&
              EVP_CipherUpdate(c, nullptr, &len, aad, (int)aadLen) == 1 &&
              (inLen == 0 || EVP_CipherUpdate(c, out, &len, in, (int)inLen) == 1) &&
              (encrypt || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_SET_TAG, (int)kTag, tag) == 1) &&
              EVP_CipherFinal_ex(c, out + (inLen ? len : 0), &fin) == 1 &&
              (!encrypt || EVP_CIPHER_CTX_ctrl(c, EVP_CTRL_GCM_GET_TAG, (int)kTag, tag) == 1);
    if (c) EVP_CIPHER_CTX_free(c);
    return ok;
}

API int pos_export_database(const char* destPath, const unsigned char* passphraseUtf8) {
    LOCK;
    if (!g_db) return fail(1, "There is no open local database to export.");
    std::string dest = str(destPath);
    if (dest.empty()) return fail(-1, "No destination path was given.");
    std::string tmp = dest + ".part";
    std::string err;
    if (!copy_db(g_db, tmp, err)) return fail(-1, "Copying the database failed: " + err);
    bool plain = !passphraseUtf8 || !*passphraseUtf8;
    if (plain) {
        if (std::rename(tmp.c_str(), dest.c_str()) != 0) { remove_db_files(tmp); return fail(-1, "Cannot write " + dest); }
        return 0;
    }
    std::vector<unsigned char> db;
    bool readOk = read_file(tmp, db);
    remove_db_files(tmp);
    if (!readOk) return fail(-1, "Reading the database copy failed.");

    std::vector<unsigned char> file(kHeader + db.size() + kTag);
    unsigned char* h = file.data();
    std::memcpy(h, kMagic, 8);
    for (int k = 0; k < 4; k++) h[8 + k] = (unsigned char)((kIterations >> (8 * k)) & 0xff);
    unsigned char key[32];
    if (!random_bytes(h + 12, 16 + 12) || !derive_key(passphraseUtf8, h + 12, kIterations, key))
        return fail(-1, "Deriving the backup key failed.");
    bool ok = gcm(true, key, h + 28, h, kHeader, db.data(), db.size(), h + kHeader, h + kHeader + db.size());
    std::memset(key, 0, sizeof key);
    if (!ok) return fail(-1, "Encrypting the backup failed.");
    if (!write_file(dest, file.data(), file.size())) { unlink(dest.c_str()); return fail(-1, "Cannot write " + dest); }
    return 0;   // PosEngine treats only 0 as success
}

// Writes a complete, checked database to stagingPath; never touches the live one.
// 0 ok, -2 unreadable (wrong passphrase / not a till backup), -3 schema too new.
API int pos_import_database(const char* srcPath, const unsigned char* passphraseUtf8, const char* stagingPath) {
    LOCK;
    std::string src = str(srcPath), staging = str(stagingPath);
    if (src.empty() || staging.empty()) return fail(-1, "The import needs a source file and a staging path.");
    std::vector<unsigned char> data;
    if (!read_file(src, data)) return fail(-2, "Cannot read " + src + ".");
    remove_db_files(staging);

    if (data.size() >= 16 && std::memcmp(data.data(), "SQLite format 3", 16) == 0) {
        // An unencrypted SQLite file is taken as-is.
        sqlite3* s = nullptr;
        std::string err;
        bool ok = sqlite3_open_v2(src.c_str(), &s, SQLITE_OPEN_READONLY, nullptr) == SQLITE_OK && copy_db(s, staging, err);
        if (!ok && err.empty() && s) err = sqlite3_errmsg(s);
        if (s) sqlite3_close_v2(s);
        if (!ok) return fail(-2, "The file is not a readable database: " + err);
    } else if (data.size() >= kHeader + kTag && std::memcmp(data.data(), kMagic, 8) == 0) {
        if (!passphraseUtf8 || !*passphraseUtf8) return fail(-2, "This backup needs its passphrase.");
        const unsigned char* h = data.data();
        int iter = h[8] | (h[9] << 8) | (h[10] << 16) | (h[11] << 24);
        size_t n = data.size() - kHeader - kTag;
        std::vector<unsigned char> plain(n + 16);
        unsigned char key[32];
        if (iter <= 0 || !derive_key(passphraseUtf8, h + 12, iter, key)) return fail(-2, "The backup header is damaged.");
        bool ok = gcm(false, key, h + 28, h, kHeader, h + kHeader, n, plain.data(), const_cast<unsigned char*>(h + kHeader + n));
        std::memset(key, 0, sizeof key);
        if (!ok) return fail(-2, "That passphrase does not open this backup.");
        if (!write_file(staging, plain.data(), n)) { remove_db_files(staging); return fail(-1, "Cannot write " + staging); }
    } else {
        return fail(-2, "The file is neither a backup nor a database.");
    }

    // Read it back: a sound SQLite file, a till database, a schema this build can open.
    sqlite3* d = nullptr;
    int rc = 0;
    std::string why;
    if (sqlite3_open_v2(staging.c_str(), &d, SQLITE_OPEN_READWRITE, nullptr) != SQLITE_OK) {
        rc = -2; why = d ? sqlite3_errmsg(d) : "cannot open";
    } else {
        Stmt chk(d, "PRAGMA quick_check");
        std::string r = chk.row() ? chk.s(0) : std::string(sqlite3_errmsg(d));
        if (r != "ok") { rc = -2; why = "not a sound database (" + r + ")"; }
    }
    if (rc == 0) {
        Stmt v(d, "PRAGMA user_version");
        int ver = v.row() ? v.i(0) : 0;
        Stmt t(d, "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=?", {"config"});
        bool tillDb = t.row() && t.i(0) == 1;
        if (ver > kSchemaVersion) {
            rc = -3;
            why = "the backup's schema (version " + std::to_string(ver) + ") is newer than this build's (" +
                  std::to_string(kSchemaVersion) + ")";
        } else if (!tillDb) {
            rc = -2; why = "it is not a till database";
        }
    }
    if (rc == 0) {
        Stmt j(d, "PRAGMA journal_mode=DELETE");
        if (!j.row()) { rc = -1; why = sqlite3_errmsg(d); }
    }
    if (d) sqlite3_close_v2(d);
    if (rc != 0) {
        remove_db_files(staging);
        return fail(rc, "The backup cannot be restored: " + why + ".");
    }
    return 0;
}
