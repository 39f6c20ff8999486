// catalog.cpp — stand-in for the native PosInterop engine: the catalog batch
// (pos_catalog_*) and the menu reads the order screen uses.
//
// Catalog rows are buffered in memory between pos_catalog_begin and
// pos_catalog_commit (other callers keep using the connection meanwhile) and
// applied in one transaction at commit. A selected section replaces its table;
// roles and employees are upserted by back-office id so local ids stay stable
// (employees missing from the batch are deactivated); tables keep their server
// assignment; "settings" rows upsert config keys. catalog_version is written at commit.
#include "engine.h"

#include <set>

using namespace pos;

namespace {

enum Sec { MENU_HEADERS, MENUS, MENU_ITEMS, TAXES, PAY_TYPES, OCCASIONS, CASH_FORMULA, OCC_GLINES,
           VOID_REASONS, ROLES, EMPLOYEES, ROOMS, SETTINGS, NSEC };
const char* kSecNames[NSEC] = {"menu_headers", "menus", "menu_items", "taxes", "pay_types", "occasions",
                               "cash_formula", "occasion_glines", "void_reasons", "roles", "employees",
                               "rooms", "settings"};
// Run at commit for each selected section, before its rows go in.
const char* kWipe[NSEC] = {"DELETE FROM menu_headers", "DELETE FROM menu_buttons", "DELETE FROM menu_items",
                           "DELETE FROM taxes", "DELETE FROM pay_types", "DELETE FROM occasions",
                           "DELETE FROM cash_formula", "DELETE FROM occasion_glines", "DELETE FROM void_reasons",
                           nullptr, "UPDATE employees SET active=0 WHERE builtin IS NULL", "DELETE FROM rooms",
                           nullptr};

struct Row { const char* sql; Vals v; };
struct Batch {
    bool open = false;
    std::string version;
    bool sel[NSEC] = {};
    std::vector<Row> rows;
    std::set<long long> roles;
    std::set<std::string> rooms, tables;
};
Batch g_batch;

int stage(Sec s, const char* sql, Vals v) {
    if (!g_batch.open) return fail(-1, "No catalog batch is open.");
    g_batch.sel[s] = true;
    g_batch.rows.push_back({sql, std::move(v)});
    return 0;
}

}  // namespace

void pos::reset_catalog_batch() { g_batch = Batch(); }

API int pos_catalog_begin(const char* version) {
    LOCK;
    if (!need_db()) return -1;
    if (g_batch.open) return fail(-1, "Another catalog batch is already open.");
    g_batch = Batch();
    g_batch.open = true;
    g_batch.version = str(version);
    return 0;
}

API int pos_catalog_section(const char* name) {
    LOCK;
    if (!g_batch.open) return fail(-1, "No catalog batch is open.");
    std::string n = str(name);
    for (int s = 0; s < NSEC; s++)
        if (n == kSecNames[s]) { g_batch.sel[s] = true; return 0; }
    return fail(-1, "Unknown catalog section \"" + n + "\".");
}

API int pos_catalog_menu_header(int menuNo, const char* desc, const char* menuType, int security, int minItems,
                                int maxItems, int nextMenu, int startTime, int endTime, int dftSize, int dftBase,
                                int dftProd, int dftClass, int dftTopp, int bcolor, int fcolor, const char* image,
                                int securityType) {
    LOCK;
    return stage(MENU_HEADERS,
                 "INSERT OR REPLACE INTO menu_headers(menu_no, descr, menu_type, security, min_items, max_items, next_menu, "
                 "start_time, end_time, dft_size, dft_base, dft_prod, dft_class, dft_topp, bcolor, fcolor, image, security_type) "
                 "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                 {menuNo, desc, menuType, security, minItems, maxItems, nextMenu, startTime, endTime, dftSize, dftBase,
                  dftProd, dftClass, dftTopp, bcolor, fcolor, image, securityType});
}

API int pos_catalog_menu_button(int menuNo, const char* caption, const char* image, int bcolor, int fcolor,
                                const char* action, const char* actionType, const char* menuAction, int nextMenu,
                                int posType, int buttonType, int security, int securityType, int show, int xleft,
                                int ytop, int width, int height) {
    LOCK;
    return stage(MENUS,
                 "INSERT INTO menu_buttons(menu_no, caption, image, bcolor, fcolor, action, action_type, menu_action, next_menu, "
                 "pos_type, button_type, security, security_type, show, x, y, w, h) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                 {menuNo, caption, image, bcolor, fcolor, action, actionType, menuAction, nextMenu, posType, buttonType,
                  security, securityType, show, xleft, ytop, width, height});
}

API int pos_catalog_menu_item(int itemNo, const char* itmDesc, const char* tktDesc, const char* recDesc, double price,
                              int sizeNo, int baseNo, int prodNo, int classNo, int toppNo, int allowDisc, int cookTime,
                              int plgrp, int tax, int sortOrder, const char* barcode) {
    LOCK;
    return stage(MENU_ITEMS,
                 "INSERT OR REPLACE INTO menu_items(item_no, descr, tkt_descr, rec_descr, price, size_no, base_no, prod_no, "
                 "class_no, topp_no, allow_disc, cook_time, plgrp, tax, sort_order, barcode) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                 {itemNo, itmDesc, tktDesc, recDesc, price, sizeNo, baseNo, prodNo, classNo, toppNo, allowDisc, cookTime,
                  plgrp, tax, sortOrder, barcode});
}

API int pos_catalog_tax(int id, const char* description, double rate) {
    LOCK;
    return stage(TAXES, "INSERT OR REPLACE INTO taxes(id, descr, rate) VALUES(?,?,?)", {id, description, rate});
}

API int pos_catalog_pay_type(int payType, const char* description, int askForTips, const char* payKey, int acceptCard,
                             int gline) {
    LOCK;
    return stage(PAY_TYPES,
                 "INSERT OR REPLACE INTO pay_types(pay_type, descr, ask_tips, pay_key, accept_card, gline) VALUES(?,?,?,?,?,?)",
                 {payType, description, askForTips, payKey, acceptCard, gline});
}

API int pos_catalog_occasion(int occasion, const char* description, int show, const char* signField, int package) {
    LOCK;
    return stage(OCCASIONS,
                 "INSERT OR REPLACE INTO occasions(occasion, descr, show, sign_field, package) VALUES(?,?,?,?,?)",
                 {occasion, description, show, signField, package});
}

API int pos_catalog_void_reason(int reason, const char* description, int show) {
    LOCK;
    return stage(VOID_REASONS, "INSERT OR REPLACE INTO void_reasons(code, descr, show) VALUES(?,?,?)",
                 {reason, description, show});
}

API int pos_catalog_cash_formula(const char* cashcd, int cashline, const char* cashname, const char* description,
                                 const char* cashcalc, int type, int csseq, int parent, const char* totals,
                                 const char* maint, const char* detail, const char* posovr, int glmaj, int glmin,
                                 int glsub) {
    LOCK;
    return stage(CASH_FORMULA,
                 "INSERT OR REPLACE INTO cash_formula(cash_code, cash_line, cash_name, descr, cash_calc, type, seq, parent, "
                 "totals, maint, detail, posovr, glmaj, glmin, glsub) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                 {cashcd, cashline, cashname, description, cashcalc, type, csseq, parent, totals, maint, detail, posovr,
                  glmaj, glmin, glsub});
}

API int pos_catalog_occasion_gline(int occasion, int meal_time, const char* cash_code, int cash_line, int type) {
    LOCK;
    return stage(OCC_GLINES,
                 "INSERT INTO occasion_glines(occasion, meal_time, cash_code, cash_line, type) VALUES(?,?,?,?,?)",
                 {occasion, meal_time, cash_code, cash_line, type});
}

API int pos_catalog_role(int backofficeId, const char* name, int canVoid, int canTender, int canDiscount,
                         int canManageCash, int canClockInOut, int canViewReports, int isManager, int securityLevel) {
    LOCK;
    int rc = stage(ROLES,
                   "INSERT INTO roles(bo_id, name, can_void, can_tender, can_discount, can_manage_cash, can_clock, can_reports, "
                   "is_manager, security_level) VALUES(?,?,?,?,?,?,?,?,?,?) ON CONFLICT(bo_id) DO UPDATE SET "
                   "name=excluded.name, can_void=excluded.can_void, can_tender=excluded.can_tender, "
                   "can_discount=excluded.can_discount, can_manage_cash=excluded.can_manage_cash, "
                   "can_clock=excluded.can_clock, can_reports=excluded.can_reports, is_manager=excluded.is_manager, "
                   "security_level=excluded.security_level",
                   {backofficeId, name, canVoid, canTender, canDiscount, canManageCash, canClockInOut, canViewReports,
                    isManager, securityLevel});
    if (rc == 0) g_batch.roles.insert(backofficeId);
    return rc;
}

// A PIN changed on this till and not yet confirmed by the back office keeps its local hash.
API int pos_catalog_employee(int backofficeId, const char* employeeNumber, const char* firstName, const char* lastName,
                             int roleBackofficeId, const char* pinHash, const char* pinSalt, int pinIterations) {
    LOCK;
#define PIN_PENDING "EXISTS(SELECT 1 FROM pin_changes p WHERE p.employee=employees.id AND p.changed_at > " \
                    "CAST(COALESCE((SELECT value FROM config WHERE key=?9),'0') AS INTEGER))"
    return stage(EMPLOYEES,
                 "INSERT INTO employees(bo_id, number, first, last, role_bo_id, pin_hash, pin_salt, pin_iter, active) "
                 "VALUES(?1,?2,?3,?4,?5,?6,?7,?8,1) ON CONFLICT(bo_id) DO UPDATE SET number=excluded.number, "
                 "first=excluded.first, last=excluded.last, role_bo_id=excluded.role_bo_id, active=1, "
                 "pin_hash=CASE WHEN " PIN_PENDING " THEN pin_hash ELSE excluded.pin_hash END, "
                 "pin_salt=CASE WHEN " PIN_PENDING " THEN pin_salt ELSE excluded.pin_salt END, "
                 "pin_iter=CASE WHEN " PIN_PENDING " THEN pin_iter ELSE excluded.pin_iter END",
                 {backofficeId, employeeNumber, firstName, lastName, roleBackofficeId, pinHash, pinSalt, pinIterations,
                  "pin_pushed_at"});
#undef PIN_PENDING
}

API int pos_catalog_room(const char* name, int bcolor, int fcolor) {
    LOCK;
    std::string n = str(name);
    if (n.empty()) return fail(-1, "A room needs a name.");
    int rc = stage(ROOMS, "INSERT OR REPLACE INTO rooms(name, bcolor, fcolor, sort) VALUES(?,?,?,?)",
                   {n, bcolor, fcolor, (int)g_batch.rooms.size()});
    if (rc == 0) g_batch.rooms.insert(n);
    return rc;
}

API int pos_catalog_table(const char* room, const char* name, int bcolor, int fcolor, int left, int top, int right,
                          int bottom, int hasSeats) {
    LOCK;
    std::string r = str(room), n = str(name);
    if (g_batch.open && !g_batch.rooms.count(r))
        return fail(-1, "Table \"" + n + "\": room \"" + r + "\" was not sent earlier in this batch.");
    if (n.empty()) return fail(-1, "A table needs a name.");
    int rc = stage(ROOMS,
                   "INSERT INTO tables_(room, name, bcolor, fcolor, l, t, r, b, has_seats) VALUES(?,?,?,?,?,?,?,?,?) "
                   "ON CONFLICT(name) DO UPDATE SET room=excluded.room, bcolor=excluded.bcolor, fcolor=excluded.fcolor, "
                   "l=excluded.l, t=excluded.t, r=excluded.r, b=excluded.b, has_seats=excluded.has_seats",
                   {r, n, bcolor, fcolor, left, top, right, bottom, hasSeats});
    if (rc == 0) g_batch.tables.insert(n);
    return rc;
}

API int pos_catalog_config(const char* key, const char* value) {
    LOCK;
    if (!key || !*key) return fail(-1, "A setting needs a key.");
    return stage(SETTINGS,
                 "INSERT INTO config(key, value) VALUES(?,?) ON CONFLICT(key) DO UPDATE SET value=excluded.value",
                 {key, value});
}

API int pos_catalog_commit() {
    LOCK;
    if (!g_batch.open) return fail(-1, "No catalog batch is open.");
    if (!need_db()) { reset_catalog_batch(); return -1; }
    Batch b = std::move(g_batch);
    reset_catalog_batch();
    if (!exec("BEGIN IMMEDIATE")) return -1;
    bool ok = true;
    for (int s = 0; ok && s < NSEC; s++)
        if (b.sel[s] && kWipe[s]) ok = exec(kWipe[s]);
    for (size_t k = 0; ok && k < b.rows.size(); k++) ok = exec(b.rows[k].sql, b.rows[k].v);
    if (ok && b.sel[ROLES]) {   // roles no longer sent are dropped
        std::vector<long long> gone;
        {
            Stmt q(g_db, "SELECT bo_id FROM roles");
            while (q.row()) if (!b.roles.count(q.i64(0))) gone.push_back(q.i64(0));
            ok = q.ok;
        }
        for (long long id : gone) if (ok) ok = exec("DELETE FROM roles WHERE bo_id=?", {id});
    }
    if (ok && b.sel[ROOMS]) {   // tables no longer sent are dropped
        std::vector<std::string> gone;
        {
            Stmt q(g_db, "SELECT name FROM tables_");
            while (q.row()) if (!b.tables.count(q.s(0))) gone.push_back(q.s(0));
            ok = q.ok;
        }
        for (const std::string& n : gone) if (ok) ok = exec("DELETE FROM tables_ WHERE name=?", {n});
    }
    if (ok) ok = config_set("catalog_version", b.version);
    if (ok) ok = exec("COMMIT");
    if (!ok) {
        std::string why = "Catalog not applied: " + std::string(sqlite3_errmsg(g_db));
        sqlite3_exec(g_db, "ROLLBACK", nullptr, nullptr, nullptr);
        return fail(-1, why);
    }
    return 0;
}

API int pos_catalog_abort() {
    LOCK;
    reset_catalog_batch();
    return 0;
}

// =====================================================================================
// Menu reads
// =====================================================================================

static const char* kButtonSelect =
    "SELECT b.id, b.menu_no, b.caption, b.image, b.action_type, b.menu_action, b.action, b.next_menu, b.bcolor, "
    "b.fcolor, b.security, b.security_type, b.pos_type, b.button_type, b.show, b.x, b.y, b.w, b.h, COALESCE(i.price, 0) "
    "FROM menu_buttons b LEFT JOIN menu_items i ON upper(trim(b.action_type))='I' "
    "AND i.item_no = CAST(trim(b.menu_action) AS INTEGER) "
    "WHERE b.menu_no=? AND b.show<>0 ORDER BY b.y, b.x, b.id";

static void fill_button(const Stmt& s, InteropMenuInfo& m) {
    m.Id = s.i(0);
    m.MenuNo = s.i(1);
    put(m.Caption, s.s(2));
    put(m.Image, s.s(3));
    put(m.ActionType, s.s(4));
    put(m.MenuAction, s.s(5));
    put(m.Action, s.s(6));
    m.NextMenu = s.i(7);
    m.BgColor = s.i(8);
    m.FgColor = s.i(9);
    m.Security = s.i(10);
    m.SecurityType = s.i(11);
    m.PosType = s.i(12);
    m.ButtonType = s.i(13);
    m.Show = s.i(14);
    m.XLeft = s.i(15);
    m.Ytop = s.i(16);
    m.Width = s.i(17);
    m.Height = s.i(18);
    m.Price = s.d(19);
}

// A whole menu as one entry: a link (type M) to it, captioned with its header.
static void fill_menu_link(int menuNo, InteropMenuInfo& m) {
    std::memset(&m, 0, sizeof m);
    m.MenuNo = menuNo;
    m.NextMenu = menuNo;
    put(m.ActionType, "M");
    put(m.MenuAction, std::to_string(menuNo));
    m.Show = 1;
    Stmt h(g_db, "SELECT descr, bcolor, fcolor FROM menu_headers WHERE menu_no=?", {menuNo});
    std::string caption;
    if (h.row()) {
        caption = trim(h.s(0));
        m.BgColor = h.i(1);
        m.FgColor = h.i(2);
    }
    put(m.Caption, caption.empty() ? "Menu " + std::to_string(menuNo) : caption);
}

static bool menu_has_buttons(int menuNo) {
    return scalar_int("SELECT count(*) FROM menu_buttons WHERE menu_no=? AND show<>0", {menuNo}, 0) > 0;
}

// The top of the tree: config root_menu when it has buttons, else the lowest-numbered
// menu with buttons other than the functions menu. POS_NOT_FOUND when there is no menu.
API int pos_get_root_menu(InteropMenuInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    int root = config_int("root_menu", 0);
    if (root <= 0 || !menu_has_buttons(root))
        root = (int)scalar_int("SELECT min(menu_no) FROM menu_buttons WHERE show<>0 AND menu_no<>?",
                               {config_int("functions_menu", 10000)}, -1);
    if (root < 0) return fail(1, "There is no menu yet.");
    if (out) fill_menu_link(root, *out);
    return 0;
}

// Menus no other menu's button leads to, lowest number first.
API int pos_get_parent_menus(InteropMenuInfo* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    std::vector<int> menus;
    {
        Stmt s(g_db, "SELECT DISTINCT b.menu_no FROM menu_buttons b WHERE b.show<>0 AND NOT EXISTS("
                     "SELECT 1 FROM menu_buttons o WHERE o.menu_no<>b.menu_no AND upper(trim(o.action_type)) IN ('M','P','S') "
                     "AND trim(o.menu_action)=CAST(b.menu_no AS TEXT)) ORDER BY b.menu_no");
        while ((int)menus.size() < max && s.row()) menus.push_back(s.i(0));
        if (!s.ok) return -1;
    }
    for (size_t k = 0; k < menus.size(); k++) fill_menu_link(menus[k], out[k]);
    if (outCount) *outCount = (int)menus.size();
    return 0;
}

// 1 = found, 0 = no header for that menu.
API int pos_get_menu_header(int menuNo, InteropMenuHeader* out) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT menu_no, descr, menu_type, security, security_type, min_items, max_items, next_menu, start_time, "
                 "end_time, dft_size, dft_base, dft_prod, dft_class, dft_topp, bcolor, fcolor, "
                 "EXISTS(SELECT 1 FROM menu_buttons b WHERE b.menu_no=h.menu_no AND b.show<>0 AND upper(trim(b.action_type))='E') "
                 "FROM menu_headers h WHERE menu_no=?", {menuNo});
    if (!s.row()) return s.ok ? 0 : -1;
    if (!out) return 1;
    std::memset(out, 0, sizeof *out);
    out->MenuNo = s.i(0);
    put(out->Description, s.s(1));
    put(out->MenuType, s.s(2));
    out->Security = s.i(3);
    out->SecurityType = s.i(4);
    out->MinItems = s.i(5);
    out->MaxItems = s.i(6);
    out->NextMenu = s.i(7);
    out->StartTime = s.i(8);
    out->EndTime = s.i(9);
    out->DefaultSize = s.i(10);
    out->DefaultBase = s.i(11);
    out->DefaultProd = s.i(12);
    out->DefaultClass = s.i(13);
    out->DefaultTopp = s.i(14);
    out->BgColor = s.i(15);
    out->FgColor = s.i(16);
    out->PizzaMenu = s.i(17);   // a menu with an E (end pizza) button builds a pizza
    return 1;
}

API int pos_get_menu_buttons(int menuNo, InteropMenuInfo* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    Stmt s(g_db, kButtonSelect, {menuNo});
    int n = 0;
    while (n < max && s.row()) fill_button(s, out[n++]);
    if (!s.ok) return -1;
    if (outCount) *outCount = n;
    return 0;
}

static void fill_menu_item(const Stmt& s, InteropMenuItemInfo& m) {
    std::memset(&m, 0, sizeof m);
    m.ItemNo = s.i(0);
    put(m.Description, s.s(1));
    put(m.TicketDescription, s.s(2));
    put(m.ReceiptDescription, s.s(3));
    m.Price = s.d(4);
    m.ClassNo = s.i(5);
    m.SizeNo = s.i(6);
    m.BaseNo = s.i(7);
    m.ProductNo = s.i(8);
    m.SortOrder = s.i(9);
    m.Tax = s.i(10);
}

API int pos_get_menu_item(int itemNo, InteropMenuItemInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT item_no, descr, tkt_descr, rec_descr, price, class_no, size_no, base_no, prod_no, sort_order, tax "
                 "FROM menu_items WHERE item_no=?", {itemNo});
    if (!s.row()) return s.ok ? fail(1, "Item #" + std::to_string(itemNo) + " is not on the menu.") : -1;
    if (out) fill_menu_item(s, *out);
    return 0;
}

// The menu item with this class (0 = any class), base, size and product; the first by
// sort order when several match. POS_NOT_FOUND when none does.
static int resolve(int classNo, int baseNo, int sizeNo, int prodNo, int* outItem, int* outCount) {
    if (outItem) *outItem = 0;
    if (outCount) *outCount = 0;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT item_no, count(*) OVER () FROM menu_items WHERE (class_no=?1 OR ?1=0) AND base_no=?2 AND size_no=?3 "
                 "AND prod_no=?4 ORDER BY sort_order, item_no LIMIT 1", {classNo, baseNo, sizeNo, prodNo});
    if (!s.row())
        return s.ok ? fail(1, "No menu item has size " + std::to_string(sizeNo) + ", base " + std::to_string(baseNo) +
                                  (classNo ? ", class " + std::to_string(classNo) : std::string()) +
                                  " and product " + std::to_string(prodNo) + ".")
                    : -1;
    if (outItem) *outItem = s.i(0);
    if (outCount) *outCount = s.i(1);
    return 0;
}

API int pos_resolve_item(int classNo, int baseNo, int sizeNo, int prodNo, int* outItemNumber, int* outMatchCount) {
    LOCK;
    return resolve(classNo, baseNo, sizeNo, prodNo, outItemNumber, outMatchCount);
}

// The crust: the item of that size and base with no product.
API int pos_resolve_pizza_base(int classNo, int baseNo, int sizeNo, int* outItemNumber, int* outMatchCount) {
    LOCK;
    return resolve(classNo, baseNo, sizeNo, 0, outItemNumber, outMatchCount);
}

// Modifier 0 is none (factor 1); the others come from the modifiers table.
API int pos_get_modifier(int modifier, double* outFactor, int* outSideCode, char* outShort, int shortSize) {
    LOCK;
    if (outFactor) *outFactor = 1;
    if (outSideCode) *outSideCode = 0;
    if (outShort && shortSize > 0) outShort[0] = 0;
    if (!need_db()) return -1;
    if (modifier == 0) return 0;
    Stmt s(g_db, "SELECT factor, side_code, short FROM modifiers WHERE modifier=?", {modifier});
    if (!s.row()) return s.ok ? fail(1, "Modifier " + std::to_string(modifier) + " is not known.") : -1;
    if (outFactor) *outFactor = s.d(0);
    if (outSideCode) *outSideCode = s.i(1);
    if (outShort && shortSize > 0) put(outShort, (size_t)shortSize, s.s(2));
    return 0;
}

// A topping: flagged as a topping price, numbered as a topping, or a product on a size and
// base that has a crust of its own.
API int pos_item_is_pizza_topping(int itemNo, int* outIsTopping) {
    LOCK;
    if (outIsTopping) *outIsTopping = 0;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT COALESCE(i.is_topping_price,0)<>0 OR COALESCE(i.topp_no,0)>0 OR (i.prod_no>0 AND EXISTS("
                 "SELECT 1 FROM menu_items c WHERE c.prod_no=0 AND c.size_no=i.size_no AND c.base_no=i.base_no AND "
                 "c.class_no IS i.class_no AND i.size_no>0 AND i.base_no>0)) FROM menu_items i WHERE i.item_no=?", {itemNo});
    if (!s.row()) return s.ok ? fail(1, "Item #" + std::to_string(itemNo) + " is not on the menu.") : -1;
    if (outIsTopping) *outIsTopping = s.i(0);
    return 0;
}

API int pos_find_item_by_barcode(const char* barcode, int* outItemNumber, int* outMatchCount) {
    LOCK;
    if (outItemNumber) *outItemNumber = 0;
    if (outMatchCount) *outMatchCount = 0;
    if (!need_db()) return -1;
    std::string code = trim(str(barcode));
    if (code.empty()) return fail(-1, "No barcode.");
    Stmt s(g_db, "SELECT item_no, count(*) OVER () FROM menu_items WHERE trim(barcode)=? ORDER BY sort_order, item_no LIMIT 1",
           {code});
    if (!s.row()) return s.ok ? fail(1, "Barcode " + code + " is not on the menu.") : -1;
    if (outItemNumber) *outItemNumber = s.i(0);
    if (outMatchCount) *outMatchCount = s.i(1);
    return 0;
}

API int pos_get_occasions(InteropOccasionInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT occasion, descr, show FROM occasions WHERE show<>0 ORDER BY occasion", {},
                     [](const Stmt& s, InteropOccasionInfo& o) {
                         o.OccasionId = s.i(0); put(o.Description, s.s(1)); o.Show = s.i(2);
                     });
}

API int pos_get_rooms(InteropRoomInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT r.name, r.bcolor, r.fcolor, (SELECT count(*) FROM tables_ t WHERE t.room=r.name) FROM rooms r "
                     "ORDER BY r.sort, r.name", {},
                     [](const Stmt& s, InteropRoomInfo& r) {
                         put(r.RoomName, s.s(0)); r.BackgroundColor = s.i(1); r.ForegroundColor = s.i(2); r.TableCount = s.i(3);
                     });
}

// =====================================================================================
// Menu items list, item barcodes and the barcode outbox (changes made on this till,
// waiting to go up to the back office; refused rows stay until dismissed)
// =====================================================================================

API int pos_get_all_menu_items(InteropMenuItemInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT item_no, descr, tkt_descr, rec_descr, price, class_no, size_no, base_no, prod_no, sort_order, tax "
                     "FROM menu_items ORDER BY item_no", {}, fill_menu_item);
}

API int pos_get_item_barcodes(InteropItemBarcode* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT item_no, trim(barcode) FROM menu_items WHERE trim(COALESCE(barcode,''))<>'' ORDER BY item_no", {},
                     [](const Stmt& s, InteropItemBarcode& b) { b.ItemNo = s.i(0); put(b.Barcode, s.s(1)); });
}

// An empty barcode clears the item's.
API int pos_set_item_barcode(int itemNo, const char* barcode) {
    LOCK;
    if (!need_db()) return -1;
    if (!exec("UPDATE menu_items SET barcode=? WHERE item_no=?", {trim(str(barcode)), itemNo})) return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Item #" + std::to_string(itemNo) + " is not on the menu.");
}

// One waiting change per item: a newer one replaces it.
API int pos_queue_item_barcode(int itemNo, const char* barcode) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT count(*) FROM menu_items WHERE item_no=?", {itemNo}, 0))
        return fail(1, "Item #" + std::to_string(itemNo) + " is not on the menu.");
    return exec("INSERT OR REPLACE INTO barcode_outbox(item_no, barcode, target, refused, attempts, last_error, queued_at) "
                "VALUES(?, ?, 'barcode_outbox', 0, 0, '', ?)", {itemNo, trim(str(barcode)), now_unix()}) ? 0 : -1;
}

API int pos_get_barcode_outbox(InteropBarcodeOutbox* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT item_no, refused, attempts, queued_at, target, barcode, last_error FROM barcode_outbox "
                     "ORDER BY queued_at, item_no", {},
                     [](const Stmt& s, InteropBarcodeOutbox& b) {
                         b.ItemNo = s.i(0); b.Refused = s.i(1); b.Attempts = s.i(2); b.QueuedAt = s.i(3);
                         put(b.Target, s.s(4)); put(b.Barcode, s.s(5)); put(b.LastError, s.s(6));
                     });
}

API int pos_clear_barcode_outbox(int itemNo) {
    LOCK;
    if (!need_db()) return -1;
    return exec("DELETE FROM barcode_outbox WHERE item_no=?", {itemNo}) ? 0 : -1;
}

// terminal 1: the back office refused it, so it is not tried again; 0: tried again next time.
API int pos_fail_barcode_outbox(int itemNo, const char* error, int terminal) {
    LOCK;
    if (!need_db()) return -1;
    if (!exec("UPDATE barcode_outbox SET attempts=attempts+1, last_error=?, refused=max(refused, ?) WHERE item_no=?",
              {trim(str(error)), terminal ? 1 : 0, itemNo}))
        return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Item #" + std::to_string(itemNo) + " has nothing waiting.");
}
