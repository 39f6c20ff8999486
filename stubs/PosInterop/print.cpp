// print.cpp — stand-in for the native PosInterop engine: which printer serves a
// purpose, sending ready bytes to it, and the receipt, kitchen ticket and tip slip as lines.
//
// Routing (printer_routes): this register's override, then this register's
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

static int find_printer(int registerNumber, const std::string& purpose, InteropPrinterInfo& p) {
    Stmt s(g_db, "SELECT p.id, p.name, p.transport, p.connection, p.owner_register, p.active FROM printer_routes r "
                 "JOIN printers p ON p.id=r.printer WHERE r.purpose=? AND r.register IN (?, 0) AND p.active<>0 "
                 "ORDER BY r.register=0, r.override DESC LIMIT 1", {purpose, registerNumber});
    if (!s.row()) return s.ok ? fail(1, "No printer is set up for " + purpose + ".") : -1;
    std::memset(&p, 0, sizeof p);
    p.PrinterId = s.i(0);
    put(p.Name, s.s(1));
    put(p.Transport, s.s(2));
    put(p.Connection, s.s(3));
    p.OwnerRegister = s.i(4);
    p.Active = s.i(5);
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

API int pos_print_for_purpose(int registerNumber, const char* purposeCode, const unsigned char* data, int len) {
    LOCK;
    if (!need_db()) return -1;
    if (!data || len <= 0) return fail(-1, "Nothing to print.");
    InteropPrinterInfo p;
    if (int rc = find_printer(registerNumber, trim(str(purposeCode)), p)) return rc;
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

// The kitchen's copy: live lines (only those not yet sent when unsentOnly), add-ons indented, with their notes.
API int pos_format_kitchen_ticket(int ticketId, int unsentOnly, unsigned char* out, int maxLines, int* outCount) {
    LOCK;
    InteropTicketInfo t;
    if (int rc = start(ticketId, out, maxLines, outCount, t)) return rc;
    Lines L{out, maxLines};
    std::string occ = scalar_text("SELECT descr FROM occasions WHERE occasion=?", {t.Occasion}, "");
    L.add("\x03#" + std::to_string(t.TicketNumber) + " " + occ);
    if (t.TableNumber[0]) L.add("Table " + std::string(t.TableNumber));
    L.add(fmt_date(t.DateCreated) + " " + fmt_time(hhmmss_local(now_unix())));
    L.add(std::string(32, '-'));
    int lines = 0;
    {
        Stmt s(g_db, "SELECT i.id, i.qty, i.descr, i.parent, i.seat, i.course FROM items i WHERE i.ticket=? AND i.voided=0 "
                     "AND (?=0 OR i.sent=0) ORDER BY COALESCE(NULLIF(i.parent,0), i.id), i.parent<>0, i.seq",
               {ticketId, unsentOnly ? 1 : 0});
        while (s.row()) {
            lines++;
            std::string d = (s.i(3) > 0 ? "   " : "") + qty_text(s.d(1)) + " " + s.s(2);
            if (s.i(3) == 0 && s.i(4) > 1) d += " [seat " + std::to_string(s.i(4)) + "]";
            if (s.i(3) == 0 && s.i(5) > 0) d += " [course " + std::to_string(s.i(5)) + "]";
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
