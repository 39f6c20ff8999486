// reports.cpp — stand-in for the native PosInterop engine: the day's reports (payments by
// pay type, sales by price-level group and by hour), the dashboard and recent payments.
//
// Figures are those of eod.cpp's day_figures: a day's tickets by ticket date, voided ones
// left out; sales are net of discounts and deductions, before tax. date 0 = business date.
#include "engine.h"

using namespace pos;

API int pos_get_payment_breakdown(int date, InteropPaymentBreakdownInfo* out, int max, int* outCount) {
    LOCK;
    if (!date && g_db) date = business_date();
    return read_list(out, max, outCount,
                     "SELECT p.pay_type, COALESCE(pt.descr, 'Pay type ' || p.pay_type), COALESCE(sum(p.is_refund=0),0), "
                     "sum(CASE WHEN p.is_refund=0 THEN p.amount-p.tips-p.adjustment-p.change ELSE -abs(p.amount) END) "
                     "FROM payments p JOIN tickets t ON t.id=p.ticket LEFT JOIN pay_types pt ON pt.pay_type=p.pay_type "
                     "WHERE t.date=? AND t.voided=0 GROUP BY p.pay_type ORDER BY p.pay_type", {date},
                     [](const Stmt& s, InteropPaymentBreakdownInfo& b) {
                         b.PayType = s.i(0); put(b.Description, s.s(1)); b.Count = s.i(2); b.Total = r2(s.d(3));
                     });
}

// Per menu item price-level group; named by its deposit-sheet line (900 + group) when there is one.
API int pos_get_sales_by_group(int date, InteropSalesByGroupInfo* out, int max, int* outCount) {
    LOCK;
    if (!date && g_db) date = business_date();
    return read_list(out, max, outCount,
                     "SELECT COALESCE(m.plgrp,0) g, COALESCE((SELECT COALESCE(descr, cash_name) FROM cash_formula "
                     "WHERE cash_line=900+COALESCE(m.plgrp,0)), 'Group ' || COALESCE(m.plgrp,0)), sum(i.qty), "
                     "sum(i.subtotal-i.discounts-COALESCE(i.deductions,0)) "
                     "FROM items i JOIN tickets t ON t.id=i.ticket LEFT JOIN menu_items m ON m.item_no=i.item_no "
                     "WHERE t.date=? AND t.voided=0 AND i.voided=0 GROUP BY g ORDER BY g", {date},
                     [](const Stmt& s, InteropSalesByGroupInfo& g) {
                         g.Plgrp = s.i(0); put(g.Description, s.s(1)); g.ItemCount = (int)s.d(2); g.TotalSales = r2(s.d(3));
                     });
}

API int pos_get_sales_by_hour(int date, InteropSalesByHourInfo* out, int max, int* outCount) {
    LOCK;
    if (!date && g_db) date = business_date();
    return read_list(out, max, outCount,
                     "SELECT t.time/10000 h, count(*), sum(t.subtotal-t.discounts-t.deductions) FROM tickets t WHERE t.date=?1 "
                     "AND t.voided=0 AND EXISTS(SELECT 1 FROM items i WHERE i.ticket=t.id) GROUP BY h ORDER BY h", {date},
                     [](const Stmt& s, InteropSalesByHourInfo& h) {
                         h.Hour = s.i(0); h.TicketCount = s.i(1); h.TotalSales = r2(s.d(2));
                     });
}

API int pos_get_dashboard_summary(int date, InteropDashboardSummary* out) {
    LOCK;
    if (out) std::memset(out, 0, sizeof *out);
    if (!need_db()) return -1;
    if (!date) date = business_date();
    DayFigures f = day_figures(date);
    if (out) {
        out->TotalTickets = f.tickets; out->PaidTickets = f.paid; out->VoidedTickets = f.voided; out->OpenTickets = f.open;
        out->TotalSales = f.net; out->TotalPayments = f.payments; out->TotalTips = f.tips; out->TotalChange = f.change;
        out->PaymentCount = f.paymentCount;
        out->MenuItemCount = (int)scalar_int("SELECT count(*) FROM menu_items", {}, 0);
        out->BusinessDate = date;
    }
    return 0;
}

// Newest first, refunds included.
API int pos_get_recent_payments(InteropPaymentInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT id, ticket, pay_type, payer, employee, at, is_refund, COALESCE(refund_of,0), amount, tips, adjustment, "
                     "change, label, COALESCE(refund_reason,'') FROM payments ORDER BY id DESC", {},
                     [](const Stmt& s, InteropPaymentInfo& p) {
                         p.PaymentId = s.i(0); p.TicketId = s.i(1); p.PayType = s.i(2); p.Payer = s.i(3); p.EmployeeId = s.i(4);
                         p.TenderTime = s.i(5); p.IsRefund = s.i(6); p.RefundOf = s.i(7);
                         p.Amount = s.d(8); p.Tips = s.d(9); p.Adjustment = s.d(10); p.ChangeGiven = s.d(11);
                         put(p.Label, s.s(12)); put(p.RefundReason, s.s(13));
                     });
}
