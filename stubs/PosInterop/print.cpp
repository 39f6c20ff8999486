// print.cpp — stand-in for the native PosInterop engine: which printer serves a
// purpose, sending ready bytes to it, and the receipt, kitchen ticket and tip slip as lines.
//
// Printers are registered with a transport and a connection; purposes are a fixed list.
// Routing (printer_routes, one row a register and purpose: printer = its assignment,
// override = this station's override): this register's override, then this register's
// assignment, then the store default (register 0); inactive printers are skipped.
// Transports: none (accepted, discarded), network / tcp_raw ("host[:port]", port 9100
// by default), serial / text (the connection is a device or file path, appended to).
// Formatted lines go into 128-byte slots, ASCII; receipt 40 columns, kitchen 32.
#include "engine.h"

#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

#include <cerrno>

using namespace pos;

static void fill_printer(const Stmt& s, InteropPrinterInfo& p) {
    std::memset(&p, 0, sizeof p);
    p.PrinterId = s.i(0);
    put(p.Name, s.s(1));
    put(p.Transport, s.s(2));
    put(p.Connection, s.s(3));
    p.OwnerRegister = s.i(4);
    p.Active = s.i(5);
}

static int find_printer(int registerNumber, const std::string& purpose, InteropPrinterInfo& p) {
    Stmt s(g_db, "SELECT p.id, p.name, p.transport, p.connection, p.owner_register, p.active FROM ("
                 "SELECT override AS pid, 0 AS rank FROM printer_routes WHERE register=?1 AND purpose=?2 UNION ALL "
                 "SELECT printer, 1 FROM printer_routes WHERE register=?1 AND purpose=?2 UNION ALL "
                 "SELECT printer, 2 FROM printer_routes WHERE register=0 AND purpose=?2) c "
                 "JOIN printers p ON p.id=c.pid WHERE p.active<>0 ORDER BY c.rank LIMIT 1", {registerNumber, purpose});
    if (!s.row()) return s.ok ? fail(1, "No printer is set up for " + purpose + ".") : -1;
    fill_printer(s, p);
    return 0;
}

API int pos_get_printer_for_purpose(int registerNumber, const char* purposeCode, InteropPrinterInfo* out) {
    LOCK;
    if (!need_db()) return -1;
    InteropPrinterInfo p;
    if (int rc = find_printer(registerNumber, trim(str(purposeCode)), p)) return rc;
    if (out) *out = p;
    return 0;
}

static bool send_tcp(const std::string& conn, const unsigned char* data, int len, std::string& err) {
    std::string host = conn, port = "9100";
    size_t colon = conn.rfind(':');
    if (colon != std::string::npos && conn.find(':') == colon) { host = conn.substr(0, colon); port = conn.substr(colon + 1); }
    addrinfo hints{}, *res = nullptr;
    hints.ai_socktype = SOCK_STREAM;
    if (int rc = getaddrinfo(host.c_str(), port.c_str(), &hints, &res)) { err = gai_strerror(rc); return false; }
    bool ok = false;
    for (addrinfo* a = res; a && !ok; a = a->ai_next) {
        int fd = socket(a->ai_family, a->ai_socktype | SOCK_NONBLOCK, a->ai_protocol);
        if (fd < 0) continue;
        pollfd pf{fd, POLLOUT, 0};
        int soerr = 0;
        socklen_t sl = sizeof soerr;
        if ((connect(fd, a->ai_addr, a->ai_addrlen) == 0 || errno == EINPROGRESS) && poll(&pf, 1, 3000) == 1 &&
            getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &sl) == 0 && soerr == 0) {
            int sent = 0;
            while (sent < len) {
                ssize_t n = send(fd, data + sent, (size_t)(len - sent), MSG_NOSIGNAL);
                if (n < 0 && errno == EAGAIN && poll(&pf, 1, 3000) == 1) continue;
                if (n <= 0) break;
                sent += (int)n;
            }
            ok = sent == len;
        }
        if (!ok) err = std::strerror(soerr ? soerr : errno ? errno : ETIMEDOUT);
        close(fd);
    }
    freeaddrinfo(res);
    return ok;
}

// Sends ready bytes over the printer's transport.
static int send_to(const InteropPrinterInfo& p, const unsigned char* data, int len) {
    std::string transport = lower(trim(p.Transport)), conn = trim(p.Connection), err;
    if (transport == "none") return 0;
    if (transport == "network" || transport == "tcp_raw") {
        if (!send_tcp(conn, data, len, err)) return fail(-1, std::string(p.Name) + " (" + conn + "): " + err);
        return 0;
    }
    if (transport == "serial" || transport == "text") {
        int fd = open(conn.c_str(), O_WRONLY | O_APPEND | O_NOCTTY | (transport == "text" ? O_CREAT : 0), 0644);
        bool ok = fd >= 0 && write(fd, data, (size_t)len) == len;
        if (!ok) err = std::strerror(errno);
        if (fd >= 0) close(fd);
        return ok ? 0 : fail(-1, std::string(p.Name) + " (" + conn + "): " + err);
    }
    return fail(-1, std::string(p.Name) + ": the \"" + transport + "\" transport is not available on this system.");
}

API int pos_print_for_purpose(int registerNumber, const char* purposeCode, const unsigned char* data, int len) {
    LOCK;
    if (!need_db()) return -1;
    if (!data || len <= 0) return fail(-1, "Nothing to print.");
    InteropPrinterInfo p;
    if (int rc = find_printer(registerNumber, trim(str(purposeCode)), p)) return rc;
    return send_to(p, data, len);
}

// =====================================================================================
// The printer registry and routing
// =====================================================================================

static const char* kPrinterSelect = "SELECT id, name, transport, connection, owner_register, active FROM printers ";

API int pos_list_printers(InteropPrinterInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, (std::string(kPrinterSelect) + "ORDER BY name, id").c_str(), {}, fill_printer);
}

static int check_printer(const std::string& name, const std::string& transport, const std::string& connection, int ownerRegister) {
    if (name.empty()) return fail(-1, "A printer needs a name.");
    if (transport.empty()) return fail(-1, "A printer needs a transport.");
    if (transport != "none" && connection.empty()) return fail(-1, "A printer needs a connection.");
    if (ownerRegister < 0 || ownerRegister > 120) return fail(-1, "The owner register is 0 to 120.");
    return 0;
}

API int pos_add_printer(const char* name, const char* transport, const char* connection, int ownerRegister, int* outPrinterId) {
    LOCK;
    if (outPrinterId) *outPrinterId = 0;
    if (!need_db()) return -1;
    std::string n = trim(str(name)), t = lower(trim(str(transport))), c = trim(str(connection));
    if (int rc = check_printer(n, t, c, ownerRegister)) return rc;
    if (!exec("INSERT INTO printers(name, transport, connection, owner_register, active) VALUES(?,?,?,?,1)", {n, t, c, ownerRegister}))
        return -1;
    if (outPrinterId) *outPrinterId = (int)sqlite3_last_insert_rowid(g_db);
    return 0;
}

API int pos_update_printer(int printerId, const char* name, const char* transport, const char* connection, int ownerRegister) {
    LOCK;
    if (!need_db()) return -1;
    std::string n = trim(str(name)), t = lower(trim(str(transport))), c = trim(str(connection));
    if (int rc = check_printer(n, t, c, ownerRegister)) return rc;
    if (!exec("UPDATE printers SET name=?, transport=?, connection=?, owner_register=? WHERE id=?", {n, t, c, ownerRegister, printerId}))
        return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Printer " + std::to_string(printerId) + " was not found.");
}

// Refused while an assignment or override still names it.
API int pos_delete_printer(int printerId) {
    LOCK;
    if (!need_db()) return -1;
    std::string uses = scalar_text("SELECT group_concat(d, ', ') FROM (SELECT DISTINCT COALESCE(pp.descr, r.purpose) AS d FROM "
                                   "printer_routes r LEFT JOIN printer_purposes pp ON pp.code=r.purpose WHERE r.printer=?1 OR r.override=?1)",
                                   {printerId}, "");
    if (!uses.empty()) return fail(-1, "Still in use for " + uses);
    if (!exec("DELETE FROM printers WHERE id=?", {printerId})) return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Printer " + std::to_string(printerId) + " was not found.");
}

API int pos_set_printer_active(int printerId, int active) {
    LOCK;
    if (!need_db()) return -1;
    if (!exec("UPDATE printers SET active=? WHERE id=?", {active ? 1 : 0, printerId})) return -1;
    return sqlite3_changes(g_db) ? 0 : fail(1, "Printer " + std::to_string(printerId) + " was not found.");
}

API int pos_list_printer_purposes(InteropPrinterPurpose* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount, "SELECT id, code, descr FROM printer_purposes ORDER BY id", {},
                     [](const Stmt& s, InteropPrinterPurpose& p) { p.PurposeId = s.i(0); put(p.Code, s.s(1)); put(p.Description, s.s(2)); });
}

// One column of a route: printer 0 clears it; a row with neither is dropped.
static int set_route(int registerNumber, const char* purposeCode, int printerId, const char* column) {
    if (!need_db()) return -1;
    std::string code = trim(str(purposeCode));
    if (registerNumber < 0) return fail(-1, "A register number is 0 or more.");
    if (!scalar_int("SELECT count(*) FROM printer_purposes WHERE code=?", {code}, 0))
        return fail(1, "\"" + code + "\" is not a print purpose.");
    if (printerId > 0 && !scalar_int("SELECT count(*) FROM printers WHERE id=?", {printerId}, 0))
        return fail(1, "Printer " + std::to_string(printerId) + " was not found.");
    std::string col = column;
    Tx tx;
    if (!exec("INSERT OR IGNORE INTO printer_routes(register, purpose, printer, override) VALUES(?, ?, 0, 0)", {registerNumber, code}) ||
        !exec(("UPDATE printer_routes SET " + col + "=? WHERE register=? AND purpose=?").c_str(),
              {printerId > 0 ? printerId : 0, registerNumber, code}) ||
        !exec("DELETE FROM printer_routes WHERE printer=0 AND override=0") || !tx.commit())
        return -1;
    return 0;
}

// register 0 = the store default.
API int pos_assign_printer(int registerNumber, const char* purposeCode, int printerId) {
    LOCK;
    return set_route(registerNumber, purposeCode, printerId, "printer");
}

API int pos_override_printer(int registerNumber, const char* purposeCode, int printerId) {
    LOCK;
    return set_route(registerNumber, purposeCode, printerId, "override");
}

API int pos_get_printer_assignment(int registerNumber, const char* purposeCode, int* outPrinterId, int* outOverrideId) {
    LOCK;
    if (outPrinterId) *outPrinterId = 0;
    if (outOverrideId) *outOverrideId = 0;
    if (!need_db()) return -1;
    Stmt s(g_db, "SELECT printer, override FROM printer_routes WHERE register=? AND purpose=?", {registerNumber, trim(str(purposeCode))});
    if (s.row()) {
        if (outPrinterId) *outPrinterId = s.i(0);
        if (outOverrideId) *outOverrideId = s.i(1);
    }
    return s.ok ? 0 : -1;
}

// A short self-test page (ESC/POS: initialise, text, feed, cut), on or off.
API int pos_test_printer(int printerId) {
    LOCK;
    if (!need_db()) return -1;
    Stmt s(g_db, (std::string(kPrinterSelect) + "WHERE id=?").c_str(), {printerId});
    if (!s.row()) return s.ok ? fail(1, "Printer " + std::to_string(printerId) + " was not found.") : -1;
    InteropPrinterInfo p;
    fill_printer(s, p);
    long long now = now_unix();
    char when[32];
    std::snprintf(when, sizeof when, "%08d %06d", today_local(now), hhmmss_local(now));
    static const char head[] = "\x1b@\x1b" "a\x01\x1b!\x30TEST PRINT\x1b!\x00\n";   // initialise, centre, big; normal
    std::string page = std::string(head, sizeof head - 1) + p.Name + "\n" + p.Transport + " " + p.Connection + "\n" + when +
                       "\n\n\n\n\x1dV\x01";
    return send_to(p, reinterpret_cast<const unsigned char*>(page.data()), (int)page.size());
}

// =====================================================================================
// Receipt and kitchen ticket lines
// =====================================================================================

namespace {

struct Lines {
    unsigned char* out;
    int max, n = 0;
    void add(const std::string& s) {
        if (n >= max) return;
        std::string a;
        for (unsigned char c : s) a += (c >= 0x20 && c < 0x7f) || c == 2 || c == 3 ? (char)c : '?';
        put(reinterpret_cast<char*>(out + (size_t)n * 128), 128, a);
        n++;
    }
    // Text on the left, amount on the right, in width columns.
    void money(const std::string& left, double v, int width = 40) {
        char amt[32];
        std::snprintf(amt, sizeof amt, "%.2f", v);
        std::string l = left.substr(0, width - std::strlen(amt) - 1);
        add(l + std::string(width - l.size() - std::strlen(amt), ' ') + amt);
    }
};

std::string fmt_time(int hhmmss) {
    char b[16];
    std::snprintf(b, sizeof b, "%02d:%02d", hhmmss / 10000, (hhmmss / 100) % 100);
    return b;
}
std::string fmt_date(int d) {
    char b[16];
    std::snprintf(b, sizeof b, "%02d/%02d/%04d", (d / 100) % 100, d % 100, d / 10000);
    return b;
}
std::string qty_text(double q) {
    char b[16];
    std::snprintf(b, sizeof b, q == (long long)q ? "%.0f" : "%.2f", q);
    return b;
}

int start(int ticketId, unsigned char* out, int maxLines, int* outCount, InteropTicketInfo& t) {
    if (outCount) *outCount = 0;
    if (out && maxLines > 0) std::memset(out, 0, (size_t)maxLines * 128);
    if (!need_db()) return -1;
    if (!out || maxLines <= 0) return fail(-1, "No line buffer.");
    if (!load_ticket(ticketId, t)) return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    return 0;
}

}  // namespace

API int pos_format_receipt(int ticketId, unsigned char* out, int maxLines, int* outCount) {
    LOCK;
    InteropTicketInfo t;
    if (int rc = start(ticketId, out, maxLines, outCount, t)) return rc;
    Lines L{out, maxLines};
    std::string name = trim(config_get("receipt_name"));
    if (name.empty()) name = trim(config_get("store_name"));
    if (name.empty()) name = trim(scalar_text("SELECT tenant_name FROM identity WHERE id=1", {}, ""));
    if (!name.empty()) L.add("\x02" + name);
    for (const char* k : {"receipt_address_1", "receipt_address_2", "receipt_city_line", "receipt_phone", "receipt_header"})
        if (!trim(config_get(k)).empty()) L.add(trim(config_get(k)));
    L.add("Ticket #" + std::to_string(t.TicketNumber) + "  " + fmt_date(t.DateCreated) + " " + fmt_time(t.TimeCreated));
    std::string occ = scalar_text("SELECT descr FROM occasions WHERE occasion=?", {t.Occasion}, "");
    L.add(occ + (t.TableNumber[0] ? "  Table " + std::string(t.TableNumber) : std::string()) + (t.Voided ? "  VOIDED" : ""));
    L.add(std::string(40, '-'));
    {
        Stmt s(g_db, "SELECT qty, COALESCE(NULLIF(trim(m.rec_descr),''), i.descr), i.subtotal, i.parent, i.voided FROM items i "
                     "LEFT JOIN menu_items m ON m.item_no=i.item_no WHERE i.ticket=? ORDER BY i.seq", {ticketId});
        while (s.row()) {
            std::string d = (s.i(3) > 0 ? "   " : "") + qty_text(s.d(0)) + " " + s.s(1) + (s.i(4) ? " (void)" : "");
            if (s.i(4)) L.add(d); else L.money(d, s.d(2));
        }
    }
    L.add(std::string(40, '-'));
    L.money("Subtotal", t.SubTotal);
    {
        Stmt s(g_db, "SELECT descr, amount FROM applied_discounts WHERE ticket=? ORDER BY seq", {ticketId});
        while (s.row()) L.money(s.s(0), -s.d(1));
    }
    L.money("Tax", t.Tax);
    L.money("TOTAL", t.Total);
    {
        Stmt s(g_db, "SELECT COALESCE(pt.descr, 'Payment'), p.amount, p.tips, p.change, p.is_refund FROM payments p "
                     "LEFT JOIN pay_types pt ON pt.pay_type=p.pay_type WHERE p.ticket=? ORDER BY p.id", {ticketId});
        while (s.row()) {
            L.money((s.i(4) ? "Refund " : "") + s.s(0), s.d(1));
            if (s.d(2) > 0) L.money("  incl. tip", s.d(2));
            if (s.d(3) > 0) L.money("Change", s.d(3));
        }
    }
    if (t.BalanceDue > 0 && !t.Voided) L.money("Balance due", t.BalanceDue);
    std::string footer = trim(config_get("receipt_footer"));
    L.add("");
    L.add(footer.empty() ? "Thank you!" : footer);
    if (outCount) *outCount = L.n;
    return 0;
}

// The kitchen's copy: the live lines `pick` takes (values in args after the ticket), add-ons
// indented, with their notes; a course's copy says which course it is.
static int kitchen_lines(int ticketId, const std::string& pick, Vals args, int course, unsigned char* out, int maxLines,
                         int* outCount) {
    InteropTicketInfo t;
    if (int rc = start(ticketId, out, maxLines, outCount, t)) return rc;
    Lines L{out, maxLines};
    std::string occ = scalar_text("SELECT descr FROM occasions WHERE occasion=?", {t.Occasion}, "");
    L.add("\x03#" + std::to_string(t.TicketNumber) + " " + occ);
    if (course > 0) L.add("\x02" "COURSE " + std::to_string(course));
    if (t.TableNumber[0]) L.add("Table " + std::string(t.TableNumber));
    L.add(fmt_date(t.DateCreated) + " " + fmt_time(hhmmss_local(now_unix())));
    L.add(std::string(32, '-'));
    int lines = 0;
    {
        args.insert(args.begin(), ticketId);
        Stmt s(g_db, ("SELECT i.id, i.qty, i.descr, i.parent, i.seat, i.course FROM items i WHERE i.ticket=? AND i.voided=0 "
                      "AND " + pick + " ORDER BY COALESCE(NULLIF(i.parent,0), i.id), i.parent<>0, i.seq").c_str(), args);
        while (s.row()) {
            lines++;
            std::string d = (s.i(3) > 0 ? "   " : "") + qty_text(s.d(1)) + " " + s.s(2);
            if (s.i(3) == 0 && s.i(4) > 1) d += " [seat " + std::to_string(s.i(4)) + "]";
            if (s.i(3) == 0 && s.i(5) > 0 && course <= 0) d += " [course " + std::to_string(s.i(5)) + "]";
            L.add(d);
            Stmt c(g_db, "SELECT text FROM comments WHERE item=? ORDER BY seq", {s.i(0)});
            while (c.row()) L.add("     * " + c.s(0));
        }
    }
    {
        Stmt c(g_db, "SELECT text FROM comments WHERE ticket=? AND item=0 ORDER BY seq", {ticketId});
        while (c.row()) L.add("* " + c.s(0));
    }
    if (lines == 0) return fail(1, "Nothing to send to the kitchen.");
    if (outCount) *outCount = L.n;
    return 0;
}

// unsentOnly: only the lines not yet sent.
API int pos_format_kitchen_ticket(int ticketId, int unsentOnly, unsigned char* out, int maxLines, int* outCount) {
    LOCK;
    return kitchen_lines(ticketId, unsentOnly ? "i.sent=0" : "1", {}, 0, out, maxLines, outCount);
}

// What a send of `course` takes (kitchen_pick: -1 all unsent, -2 those due, N that course).
API int pos_format_kitchen_ticket_course(int ticketId, int course, unsigned char* out, int maxLines, int* outCount) {
    LOCK;
    Vals args;
    std::string pick = "i.sent=0 AND " + kitchen_pick(course, args);
    return kitchen_lines(ticketId, pick, args, course, out, maxLines, outCount);
}

// The slip a card guest writes the tip on: paymentId 0 = the ticket's latest card payment.
API int pos_format_tip_slip(int ticketId, int paymentId, unsigned char* out, int maxLines, int* outCount) {
    LOCK;
    InteropTicketInfo t;
    if (int rc = start(ticketId, out, maxLines, outCount, t)) return rc;
    Stmt p(g_db, "SELECT p.amount - p.tips, p.tips, COALESCE(c.brand,''), COALESCE(c.last4,''), "
                 "COALESCE(c.auth,''), COALESCE(pt.descr,''), p.at FROM payments p LEFT JOIN card_records c ON c.payment=p.id "
                 "LEFT JOIN pay_types pt ON pt.pay_type=p.pay_type WHERE p.ticket=? AND p.is_refund=0 AND (p.id=? OR "
                 "(?=0 AND (c.payment IS NOT NULL OR pt.accept_card<>0))) ORDER BY p.id DESC LIMIT 1",
           {ticketId, paymentId, paymentId});
    if (!p.row()) return p.ok ? fail(1, "Ticket " + std::to_string(ticketId) + " has no card payment for a tip slip.") : -1;
    Lines L{out, maxLines};
    std::string name = trim(config_get("receipt_name"));
    if (name.empty()) name = trim(scalar_text("SELECT tenant_name FROM identity WHERE id=1", {}, ""));
    if (!name.empty()) L.add("\x02" + name);
    L.add("\x02TIP SLIP - MERCHANT COPY");
    L.add("Ticket #" + std::to_string(t.TicketNumber) + "  " + fmt_date(t.DateCreated) + " " + fmt_time(hhmmss_local(p.i64(6))));
    std::string card = trim(p.s(2).empty() ? p.s(5) : p.s(2)) + (p.s(3).empty() ? "" : " ****" + p.s(3));
    L.add(card);
    if (!p.s(4).empty()) L.add("Auth " + p.s(4));
    L.add("");
    L.money("Amount", p.d(0));
    if (p.d(1) > 0) { L.money("Tip", p.d(1)); L.money("TOTAL", p.d(0) + p.d(1)); }
    else { L.add("Tip       ______________"); L.add(""); L.add("Total     ______________"); }
    L.add("");
    L.add("x_____________________________");
    L.add("Signature");
    if (outCount) *outCount = L.n;
    return 0;
}
