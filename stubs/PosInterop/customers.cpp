// customers.cpp — stand-in for the native PosInterop engine: the customer file, its
// search by name or phone, a customer's orders, and a customer put on a ticket.
//
// A phone is matched on its digits alone. A customer's orders are the tickets that
// carry its id and are not voided; what it spent is the total of those that are paid.
#include "engine.h"

#include <cctype>

using namespace pos;

// The phone column with its usual punctuation taken out, to compare digits with digits.
#define PHONE_DIGITS "replace(replace(replace(replace(replace(replace(COALESCE(c.phone,''),'-',''),' ',''),'(',''),')',''),'.',''),'+','')"

static const char* kCustomerSelect =
    "SELECT c.id, c.name, c.phone, c.addr1, c.addr2, c.city, c.state, c.zip, c.directions, c.special, "
    "COALESCE(c.tax_exempt,0), COALESCE(c.no_checks,0), "
    "(SELECT COUNT(*) FROM tickets t WHERE t.customer_id=c.id AND COALESCE(t.voided,0)=0), "
    "(SELECT COALESCE(sum(t.total),0) FROM tickets t WHERE t.customer_id=c.id AND COALESCE(t.voided,0)=0 AND t.paid<>0) "
    "FROM customers c ";

static void fill_customer(const Stmt& s, InteropCustomerInfo& c) {
    std::memset(&c, 0, sizeof c);
    c.CustomerId = s.i(0);
    put(c.Name, s.s(1)); put(c.Phone, s.s(2)); put(c.Address1, s.s(3)); put(c.Address2, s.s(4)); put(c.City, s.s(5));
    put(c.State, s.s(6)); put(c.Zip, s.s(7)); put(c.Directions, s.s(8)); put(c.Special, s.s(9));
    c.TaxExempt = s.i(10); c.NoChecks = s.i(11); c.OrderCount = s.i(12); c.TotalSpent = r2(s.d(13));
}

static std::string digits(const std::string& s) {
    std::string d;
    for (char ch : s) if (std::isdigit((unsigned char)ch)) d += ch;
    return d;
}

// 0 = found (filled), 1 = no such customer.
static int get_one(const char* where, const Vals& args, InteropCustomerInfo* out) {
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    Stmt s(g_db, (std::string(kCustomerSelect) + where).c_str(), args);
    if (!s.row()) return s.ok ? fail(1, "No such customer.") : -1;
    if (out) fill_customer(s, *out);
    return 0;
}

API int pos_get_customer(int customerId, InteropCustomerInfo* out) {
    LOCK;
    return get_one("WHERE c.id=?", {customerId}, out);
}

API int pos_get_customer_by_phone(const char* phone, InteropCustomerInfo* out) {
    LOCK;
    std::string d = digits(str(phone));
    if (d.empty()) { if (out) std::memset(out, 0, sizeof *out); return fail(1, "No phone number given."); }
    return get_one("WHERE " PHONE_DIGITS "=? ORDER BY c.id LIMIT 1", {d}, out);
}

// A blank query lists everyone, by name.
API int pos_search_customers(const char* query, InteropCustomerInfo* out, int max, int* outCount) {
    LOCK;
    std::string q = trim(str(query)), d = digits(q);
    return read_list(out, max, outCount,
        (std::string(kCustomerSelect) +
         "WHERE ?='' OR c.name LIKE '%' || ? || '%' OR c.phone LIKE '%' || ? || '%' OR (?<>'' AND " PHONE_DIGITS
         " LIKE '%' || ? || '%') ORDER BY c.name COLLATE NOCASE, c.id").c_str(),
        {q, q, q, d, d}, fill_customer);
}

static Vals customer_values(const InteropCustomerInfo& c) {
    auto t = [](const char* p, size_t n) { return trim(std::string(p, strnlen(p, n))); };
    return {t(c.Name, sizeof c.Name), t(c.Phone, sizeof c.Phone), t(c.Address1, sizeof c.Address1),
            t(c.Address2, sizeof c.Address2), t(c.City, sizeof c.City), t(c.State, sizeof c.State), t(c.Zip, sizeof c.Zip),
            t(c.Directions, sizeof c.Directions), t(c.Special, sizeof c.Special), c.TaxExempt ? 1 : 0, c.NoChecks ? 1 : 0};
}

static int check_customer(const InteropCustomerInfo* info) {
    if (!info) return fail(-1, "No customer given.");
    if (trim(std::string(info->Name, strnlen(info->Name, sizeof info->Name))).empty()) return fail(-1, "Name is required");
    return 0;
}

API int pos_add_customer(const InteropCustomerInfo* info, int* outCustomerId) {
    LOCK;
    if (outCustomerId) *outCustomerId = 0;
    if (!need_db()) return -1;
    if (int rc = check_customer(info)) return rc;
    if (!exec("INSERT INTO customers(name, phone, addr1, addr2, city, state, zip, directions, special, tax_exempt, no_checks) "
              "VALUES(?,?,?,?,?,?,?,?,?,?,?)", customer_values(*info)))
        return -1;
    if (outCustomerId) *outCustomerId = (int)sqlite3_last_insert_rowid(g_db);
    return 0;
}

API int pos_update_customer(int customerId, const InteropCustomerInfo* info) {
    LOCK;
    if (!need_db()) return -1;
    if (int rc = check_customer(info)) return rc;
    if (!scalar_int("SELECT COUNT(*) FROM customers WHERE id=?", {customerId}, 0)) return fail(1, "No such customer.");
    Vals v = customer_values(*info);
    v.push_back(customerId);
    return exec("UPDATE customers SET name=?, phone=?, addr1=?, addr2=?, city=?, state=?, zip=?, directions=?, special=?, "
                "tax_exempt=?, no_checks=? WHERE id=?", v) ? 0 : -1;
}

// Newest first.
API int pos_get_customer_orders(int customerId, InteropCustomerOrderInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
        "SELECT id, number, date, time, COALESCE(paid,0), COALESCE(total,0) FROM tickets "
        "WHERE customer_id=? AND COALESCE(voided,0)=0 ORDER BY date DESC, time DESC, id DESC",
        {customerId}, [](const Stmt& s, InteropCustomerOrderInfo& o) {
            o.TicketId = s.i(0); o.TicketNumber = s.i(1); o.DateCreated = s.i(2); o.TimeCreated = s.i(3);
            o.Paid = s.i(4); o.Total = s.d(5);
        });
}

API int pos_assign_customer_to_ticket(int ticketId, int customerId) {
    LOCK;
    if (!need_db()) return -1;
    if (!scalar_int("SELECT COUNT(*) FROM customers WHERE id=?", {customerId}, 0)) return fail(1, "No such customer.");
    if (!scalar_int("SELECT COUNT(*) FROM tickets WHERE id=?", {ticketId}, 0))
        return fail(1, "Ticket " + std::to_string(ticketId) + " was not found.");
    return exec("UPDATE tickets SET customer_id=? WHERE id=?", {customerId, ticketId}) ? 0 : -1;
}
