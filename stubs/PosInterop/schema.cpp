// schema.cpp — stand-in for the native PosInterop engine: the till database's
// tables. A new file is created at kSchemaVersion; PRAGMA user_version records it.
#include "engine.h"

namespace pos {

// Version 1: the whole schema. Later versions append a migration step below.
static const char* kSchemaV1 = R"SQL(
-- settings / identity / state
CREATE TABLE IF NOT EXISTS config(key TEXT PRIMARY KEY, value TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS state(key TEXT PRIMARY KEY, value TEXT NOT NULL DEFAULT '');   -- engine-internal: register_number, business_date
CREATE TABLE IF NOT EXISTS identity(id INTEGER PRIMARY KEY CHECK(id=1), tenant_id INT, tenant_name TEXT, store_id INT, store_number TEXT);
CREATE TABLE IF NOT EXISTS ticket_series(register INT PRIMARY KEY, base INT, block INT, next INT);
-- catalog (replaced per section by pos_catalog_*)
CREATE TABLE IF NOT EXISTS menu_headers(menu_no INT PRIMARY KEY, descr TEXT, menu_type TEXT, security INT, security_type INT, min_items INT, max_items INT,
  next_menu INT, start_time INT, end_time INT, dft_size INT, dft_base INT, dft_prod INT, dft_class INT, dft_topp INT, bcolor INT, fcolor INT, image TEXT);
CREATE TABLE IF NOT EXISTS menu_buttons(id INTEGER PRIMARY KEY, menu_no INT, caption TEXT, image TEXT, bcolor INT, fcolor INT, action TEXT, action_type TEXT,
  menu_action TEXT, next_menu INT, pos_type INT, button_type INT, security INT, security_type INT, show INT, x INT, y INT, w INT, h INT);
CREATE INDEX IF NOT EXISTS menu_buttons_menu ON menu_buttons(menu_no);
CREATE TABLE IF NOT EXISTS menu_items(item_no INT PRIMARY KEY, descr TEXT, tkt_descr TEXT, rec_descr TEXT, price REAL, size_no INT, base_no INT, prod_no INT,
  class_no INT, topp_no INT, allow_disc INT, cook_time INT, plgrp INT, tax INT, sort_order INT, barcode TEXT, is_topping_price INT DEFAULT 0);
CREATE TABLE IF NOT EXISTS taxes(id INT PRIMARY KEY, descr TEXT, rate REAL);
CREATE TABLE IF NOT EXISTS pay_types(pay_type INT PRIMARY KEY, descr TEXT, ask_tips INT, pay_key TEXT, accept_card INT, gline INT);
CREATE TABLE IF NOT EXISTS occasions(occasion INT PRIMARY KEY, descr TEXT, show INT, sign_field TEXT, package INT);
CREATE TABLE IF NOT EXISTS occasion_glines(occasion INT, meal_time INT, cash_code TEXT, cash_line INT, type INT);
CREATE TABLE IF NOT EXISTS void_reasons(code INT PRIMARY KEY, descr TEXT, show INT);
CREATE TABLE IF NOT EXISTS cash_formula(cash_line INT PRIMARY KEY, cash_code TEXT, cash_name TEXT, descr TEXT, cash_calc TEXT, type INT, seq INT, parent INT,
  totals TEXT, maint TEXT, detail TEXT, posovr TEXT, glmaj INT, glmin INT, glsub INT);
CREATE TABLE IF NOT EXISTS roles(id INTEGER PRIMARY KEY, bo_id INT UNIQUE, name TEXT, can_void INT, can_tender INT, can_discount INT, can_manage_cash INT,
  can_clock INT, can_reports INT, is_manager INT, security_level INT);
CREATE TABLE IF NOT EXISTS employees(id INTEGER PRIMARY KEY, bo_id INT UNIQUE, number TEXT, first TEXT, last TEXT, role_bo_id INT,
  pin_hash TEXT, pin_salt TEXT, pin_iter INT, active INT DEFAULT 1, builtin TEXT UNIQUE);          -- builtin='self_checkout'
CREATE TABLE IF NOT EXISTS rooms(name TEXT PRIMARY KEY, bcolor INT, fcolor INT, sort INT);
CREATE TABLE IF NOT EXISTS tables_(room TEXT, name TEXT PRIMARY KEY, bcolor INT, fcolor INT, l INT, t INT, r INT, b INT, has_seats INT, server_emp INT, server_at INT);
-- engine-owned reference data (not in the catalog feed)
CREATE TABLE IF NOT EXISTS modifiers(modifier INT PRIMARY KEY, factor REAL, side_code INT, short TEXT);
CREATE TABLE IF NOT EXISTS deductions(id INTEGER PRIMARY KEY, descr TEXT, user_selectable INT, coupon_code INT);
CREATE TABLE IF NOT EXISTS printer_purposes(id INTEGER PRIMARY KEY, code TEXT UNIQUE, descr TEXT);
-- tickets
CREATE TABLE IF NOT EXISTS tickets(id INT PRIMARY KEY, number INT, register INT, date INT, time INT, stamp INT, employee INT, guests INT, occasion INT,
  table_no TEXT, customer_id INT, saved INT, paid INT, voided INT, sent INT, tax_exempt INT, delivery_time INT, parked INT, park_label TEXT,
  subtotal REAL, tax REAL, total REAL, discounts REAL, deductions REAL, pay_adj REAL,
  future INT, future_date INT, future_time INT, future_extra INT, future_note TEXT, future_processed INT, entered_date INT, entered_time INT,
  online_source TEXT, online_ref TEXT, online_order TEXT UNIQUE);
CREATE TABLE IF NOT EXISTS items(id INTEGER PRIMARY KEY, ticket INT, seq INT, item_no INT, parent INT, qty REAL, modifier INT, gross REAL, subtotal REAL,
  tax REAL, discounts REAL, deductions REAL, voided INT, seat INT, payer INT, course INT, sent INT, sent_at INT, bumped INT, descr TEXT,
  UNIQUE(ticket, seq));
CREATE TABLE IF NOT EXISTS comments(id INTEGER PRIMARY KEY, ticket INT, item INT, seq INT, text TEXT);
CREATE TABLE IF NOT EXISTS applied_discounts(id INTEGER PRIMARY KEY, ticket INT, seq INT, deduction INT, amount REAL, payer INT, employee INT, at INT, descr TEXT);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY, ticket INT, pay_type INT, payer INT, employee INT, at INT, amount REAL, tips REAL, adjustment REAL,
  change REAL, label TEXT, online INT, is_refund INT, refund_of INT, refund_reason TEXT, tip_entered INT);
CREATE TABLE IF NOT EXISTS card_records(payment INT PRIMARY KEY, ticket INT, amount REAL, processor TEXT, brand TEXT, type TEXT, last4 TEXT, entry TEXT,
  auth TEXT, ref TEXT, emv_aid TEXT, emv_tvr TEXT, emv_tsi TEXT, terminal TEXT, batch TEXT, trans TEXT, token TEXT, voided INT, void_ref TEXT);
CREATE TABLE IF NOT EXISTS void_details(id INTEGER PRIMARY KEY, ticket INT, item_seq INT, reason INT, reason_descr TEXT, open_emp INT, auth_emp INT, comment TEXT, at INT);
CREATE TABLE IF NOT EXISTS tabs(id INTEGER PRIMARY KEY, ticket INT UNIQUE, name TEXT, status INT, opened_at INT, opened_by INT, closed_at INT, closed_by INT,
  hold_amount REAL, has_hold INT, payment_id INT, processor TEXT, brand TEXT, type TEXT, last4 TEXT, entry TEXT, auth TEXT, ref TEXT,
  terminal TEXT, batch TEXT, trans TEXT, token TEXT, note TEXT);
CREATE TABLE IF NOT EXISTS customers(id INTEGER PRIMARY KEY, name TEXT, phone TEXT, addr1 TEXT, addr2 TEXT, city TEXT, state TEXT, zip TEXT,
  directions TEXT, special TEXT, tax_exempt INT, no_checks INT);
-- cash / EOD / deposit sheet
CREATE TABLE IF NOT EXISTS drawer_events(id INTEGER PRIMARY KEY, register INT, action INT, amount REAL, employee INT, date INT, time INT);
CREATE TABLE IF NOT EXISTS deposits(date INT, detail_no INT, register INT, amount REAL, employee INT, time INT, descr TEXT, voided INT, PRIMARY KEY(date, detail_no));
CREATE TABLE IF NOT EXISTS drawer_counts(date INT, register INT, counted REAL, change_fund REAL, employee INT, at INT, PRIMARY KEY(date, register));
CREATE TABLE IF NOT EXISTS cash_log(id INTEGER PRIMARY KEY, date INT, event TEXT, amount REAL, descr TEXT, employee INT, stamp INT);
CREATE TABLE IF NOT EXISTS cash_sheet(date INT, cash_line INT, seq INT, parent INT, cash_code TEXT, amount REAL, detail_no INT, descr TEXT, PRIMARY KEY(date, cash_line, seq));
CREATE TABLE IF NOT EXISTS closed_days(date INT PRIMARY KEY, closed_by INT, closed_at INT, sales REAL, payments REAL, tickets INT, unlocked INT);
-- people / time
CREATE TABLE IF NOT EXISTS punches(id INTEGER PRIMARY KEY, employee INT, job INT, date INT, time_in INT, time_out INT, tips REAL, in_stamp INT, out_stamp INT);
CREATE TABLE IF NOT EXISTS punch_changes(id INTEGER PRIMARY KEY, punch INT, employee INT, date INT, type TEXT, old_in INT, old_out INT, old_tips REAL,
  new_in INT, new_out INT, new_tips REAL, changed_by INT, changed_at INT);
CREATE TABLE IF NOT EXISTS pin_changes(id INTEGER PRIMARY KEY, employee INT, hash TEXT, salt TEXT, iter INT, changed_at INT);
-- kitchen / printers / barcodes
CREATE TABLE IF NOT EXISTS kms_stations(id INTEGER PRIMARY KEY, name TEXT, active INT);
CREATE TABLE IF NOT EXISTS kms_station_classes(station INT, class_no INT, PRIMARY KEY(station, class_no));
CREATE TABLE IF NOT EXISTS kitchen_orders(ticket INT PRIMARY KEY, sent_at INT, bumped INT, bumped_at INT);
CREATE TABLE IF NOT EXISTS printers(id INTEGER PRIMARY KEY, name TEXT, transport TEXT, connection TEXT, owner_register INT, active INT);
CREATE TABLE IF NOT EXISTS printer_routes(register INT, purpose TEXT, printer INT, override INT, PRIMARY KEY(register, purpose));
CREATE TABLE IF NOT EXISTS barcode_outbox(item_no INT PRIMARY KEY, barcode TEXT, target TEXT, refused INT, attempts INT, last_error TEXT, queued_at INT);
)SQL";

// Version 2: when a ticket was parked, and the engine's own reference rows that no
// catalog section feeds: pizza modifiers (factor on the menu price, side code) and one
// open, user-selectable discount.
static const char* kSchemaV2 = R"SQL(
ALTER TABLE tickets ADD COLUMN parked_at INT;
INSERT OR IGNORE INTO modifiers(modifier, factor, side_code, short) VALUES
  (1, 0.5, 1, 'LEFT'), (2, 0.5, 2, 'RIGHT'), (3, 2, 0, 'EXTRA'), (4, 1, 0, 'LIGHT'), (5, 0, 0, 'NO');
INSERT OR IGNORE INTO deductions(id, descr, user_selectable, coupon_code) VALUES (1, 'Discount', 1, 0);
)SQL";

// Version 3: the print purposes the app routes (not fed by the catalog).
static const char* kSchemaV3 = R"SQL(
INSERT OR IGNORE INTO printer_purposes(id, code, descr) VALUES
  (1, 'receipt', 'Receipts'), (2, 'kitchen', 'Kitchen tickets'), (3, 'merchant_copy', 'Merchant copy (tip slips)');
)SQL";

// migrations[v-1] brings a file from version v-1 to v.
static const char* kMigrations[] = { kSchemaV1, kSchemaV2, kSchemaV3 };
static_assert(sizeof(kMigrations) / sizeof(kMigrations[0]) == kSchemaVersion, "one migration per schema version");

bool apply_schema(sqlite3* db, std::string& err) {
    int have = 0;
    {
        Stmt q(db, "PRAGMA user_version");
        if (!q.ok || !q.row()) { err = sqlite3_errmsg(db); return false; }
        have = q.i(0);
    }
    if (have > kSchemaVersion) {
        err = "The database schema (version " + std::to_string(have) + ") is newer than this build expects (" +
              std::to_string(kSchemaVersion) + "). Update the app.";
        return false;
    }
    if (have == kSchemaVersion) return true;
    char* msg = nullptr;
    if (sqlite3_exec(db, "BEGIN IMMEDIATE", nullptr, nullptr, &msg) != SQLITE_OK) {
        err = msg ? msg : "begin failed";
        sqlite3_free(msg);
        return false;
    }
    for (int v = have; v < kSchemaVersion; v++) {
        if (sqlite3_exec(db, kMigrations[v], nullptr, nullptr, &msg) != SQLITE_OK) {
            err = std::string("schema: ") + (msg ? msg : "failed");
            sqlite3_free(msg);
            sqlite3_exec(db, "ROLLBACK", nullptr, nullptr, nullptr);
            return false;
        }
    }
    // PRAGMA takes no bound parameters; the value is this build's integer constant.
    std::string setv = "PRAGMA user_version=" + std::to_string(kSchemaVersion);
    if (sqlite3_exec(db, setv.c_str(), nullptr, nullptr, &msg) != SQLITE_OK ||
        sqlite3_exec(db, "COMMIT", nullptr, nullptr, &msg) != SQLITE_OK) {
        err = msg ? msg : "commit failed";
        sqlite3_free(msg);
        sqlite3_exec(db, "ROLLBACK", nullptr, nullptr, nullptr);
        return false;
    }
    return true;
}

}  // namespace pos
