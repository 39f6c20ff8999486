// garmeto.cpp — stand-in for the native PosInterop engine: the GarmeTo deposit sheet. Its
// lines are the catalog's cash_formula rows; a day's keyed amounts are kept in cash_sheet.
//
// A line with a cash_calc is calculated: its value is the formula evaluated against the day.
// A formula is terms joined by + and -; a term is a number, L<line> (another line's value),
// or one of the day's figures: GROSS, NET, TAX, DISC, DED, ADJ, TIPS, PAYMENTS, CHANGE,
// TICKETS, VOIDS, CASH (cash sales), REFUNDS (cash refunds), FLOAT, PAIDIN, PAIDOUT, DEPOSITS,
// EXPECTED, COUNTED, OVERSHORT, PAY<n> (payments of pay type n), OCC<n> (sales of occasion n),
// GRP<n> (sales of price-level group n). Any other line reads its stored amount.
// cashDate is the yyyymmdd date as a double.
#include "engine.h"

#include <algorithm>
#include <cctype>
#include <map>

using namespace pos;

namespace {

struct Line { int line, type, seq, parent; std::string code, descr, calc; bool maint, total; };

bool yes(const std::string& flag) {
    std::string f = lower(trim(flag));
    return f == "y" || f == "yes" || f == "t" || f == "true" || f == "1";
}

struct Sheet {
    int date;
    DayFigures f;
    InteropDrawerExpected drawer;
    std::map<int, Line> lines;
    std::map<int, double> memo;

    explicit Sheet(int d) : date(d), f(day_figures(d)) {
        drawer_expected(d, 0, drawer);
        Stmt s(g_db, "SELECT cash_line, COALESCE(type,0), COALESCE(seq,0), COALESCE(parent,0), COALESCE(cash_code,''), "
                     "COALESCE(NULLIF(descr,''), cash_name, ''), COALESCE(trim(cash_calc),''), COALESCE(maint,''), "
                     "COALESCE(totals,'') FROM cash_formula");
        while (s.row())
            lines[s.i(0)] = {s.i(0), s.i(1), s.i(2), s.i(3), s.s(4), s.s(5), s.s(6), yes(s.s(7)), yes(s.s(8))};
    }

    double stored(int line) {
        return r2((double)scalar_int("SELECT round(COALESCE(sum(amount),0)*100) FROM cash_sheet WHERE date=? AND cash_line=? AND seq=0",
                                     {date, line}, 0) / 100.0);
    }

    double sum(const char* sql, int n) {
        Stmt s(g_db, sql, {date, n});
        return s.row() ? r2(s.d(0)) : 0;
    }

    double figure(const std::string& name, int n) {
        if (name == "GROSS") return f.gross;
        if (name == "NET") return f.net;
        if (name == "TAX") return f.tax;
        if (name == "DISC") return f.discounts;
        if (name == "DED") return f.deductions;
        if (name == "ADJ") return f.adjustments;
        if (name == "TIPS") return f.tips;
        if (name == "PAYMENTS") return f.payments;
        if (name == "CHANGE") return f.change;
        if (name == "TICKETS") return f.tickets;
        if (name == "VOIDS") return f.voided;
        if (name == "CASH") return drawer.CashSales;
        if (name == "REFUNDS") return drawer.CashRefunds;
        if (name == "FLOAT") return drawer.OpeningFloat;
        if (name == "PAIDIN") return drawer.PaidIn;
        if (name == "PAIDOUT") return drawer.PaidOut;
        if (name == "DEPOSITS") return drawer.Deposits;
        if (name == "EXPECTED") return drawer.Expected;
        if (name == "COUNTED") return drawer.Counted;
        if (name == "OVERSHORT") return drawer.OverShort;
        if (name == "L") return value(n);
        if (name == "PAY")
            return sum("SELECT sum(CASE WHEN p.is_refund=0 THEN p.amount-p.tips-p.adjustment-p.change ELSE -abs(p.amount) END) "
                       "FROM payments p JOIN tickets t ON t.id=p.ticket WHERE t.date=? AND t.voided=0 AND p.pay_type=?", n);
        if (name == "OCC")
            return sum("SELECT sum(subtotal-discounts-deductions) FROM tickets WHERE date=? AND voided=0 AND occasion=?", n);
        if (name == "GRP")
            return sum("SELECT sum(i.subtotal-i.discounts-COALESCE(i.deductions,0)) FROM items i JOIN tickets t ON t.id=i.ticket "
                       "LEFT JOIN menu_items m ON m.item_no=i.item_no WHERE t.date=? AND t.voided=0 AND i.voided=0 "
                       "AND COALESCE(m.plgrp,0)=?", n);
        return 0;
    }

    // A formula's value; an unknown word counts as 0, and so does a line met again while it is worked out.
    double eval(const std::string& calc) {
        double total = 0;
        int sign = 1;
        size_t i = 0;
        while (i < calc.size()) {
            char c = calc[i];
            if (std::isspace((unsigned char)c)) { i++; continue; }
            if (c == '+' || c == '-') { sign = c == '-' ? -1 : 1; i++; continue; }
            std::string word, num;
            while (i < calc.size() && std::isalpha((unsigned char)calc[i])) word += (char)std::toupper((unsigned char)calc[i++]);
            while (i < calc.size() && (std::isdigit((unsigned char)calc[i]) || calc[i] == '.')) num += calc[i++];
            if (word.empty() && num.empty()) { i++; continue; }
            double v = word.empty() ? std::atof(num.c_str()) : figure(word, std::atoi(num.c_str()));
            total += sign * v;
            sign = 1;
        }
        return r2(total);
    }

    double value(int line) {
        auto m = memo.find(line);
        if (m != memo.end()) return m->second;
        auto l = lines.find(line);
        double v = l == lines.end() || l->second.calc.empty() ? stored(line) : (memo[line] = 0, eval(l->second.calc));
        return memo[line] = v;
    }
};

}  // namespace

namespace pos {

// Stores each calculated line's value for the day (the manual lines keep their entries).
int refresh_cash_sheet(int date) {
    Sheet sh(date);
    Tx tx;
    for (auto& [no, l] : sh.lines)
        if (!l.calc.empty() &&
            !exec("INSERT INTO cash_sheet(date, cash_line, seq, parent, cash_code, amount, detail_no, descr) VALUES(?,?,0,?,?,?,0,?) "
                  "ON CONFLICT(date, cash_line, seq) DO UPDATE SET amount=excluded.amount",
                  {date, no, l.parent, l.code, sh.value(no), l.descr}))
            return -1;
    return tx.commit() ? 0 : -1;
}

}  // namespace pos

API int pos_refresh_garmeto_from_sales(double cashDate) {
    LOCK;
    if (!need_db()) return -1;
    return refresh_cash_sheet((int)cashDate);
}

// One row per sheet line (sequence 0), with any keyed detail rows (sequence > 0) after it.
API int pos_get_garmeto_computed(double cashDate, InteropGarmeToComputedInfo* out, int max, int* outCount) {
    LOCK;
    if (outCount) *outCount = 0;
    zero(out, max);
    if (!need_db()) return -1;
    int date = (int)cashDate, n = 0;
    Sheet sh(date);
    std::vector<const Line*> order;
    for (auto& [no, l] : sh.lines) order.push_back(&l);
    std::stable_sort(order.begin(), order.end(),
                     [](const Line* a, const Line* b) { return a->type != b->type ? a->type < b->type : a->seq < b->seq; });
    auto fill = [&](const Line* l, int seq, double stored, double computed, bool calc) {
        InteropGarmeToComputedInfo& c = out[n++];
        c.CashDate = date; c.CashLine = l->line; c.Type = l->type; c.Parent = l->parent; c.Sequence = seq;
        c.StoredValue = stored; c.ComputedValue = computed;
        c.IsCalculated = c.FormulaFlag = calc ? 1 : 0;
        c.IsMaintainable = l->maint; c.IsTotal = l->total;
        put(c.CashCode, l->code); put(c.Description, l->descr);
    };
    for (const Line* l : order) {
        if (n >= max) break;
        double stored = sh.stored(l->line);
        fill(l, 0, stored, l->calc.empty() ? stored : sh.value(l->line), !l->calc.empty());
        Stmt s(g_db, "SELECT seq, amount FROM cash_sheet WHERE date=? AND cash_line=? AND seq>0 ORDER BY seq", {date, l->line});
        while (n < max && s.row()) fill(l, s.i(0), s.d(1), s.d(1), false);
    }
    if (outCount) *outCount = n;
    return 0;
}

API int pos_get_garmeto_entries(double cashDate, InteropGarmeToEntryInfo* out, int max, int* outCount) {
    LOCK;
    return read_list(out, max, outCount,
                     "SELECT date, cash_line, parent, amount, detail_no, seq, cash_code, descr FROM cash_sheet WHERE date=? "
                     "ORDER BY cash_line, seq", {(int)cashDate},
                     [](const Stmt& s, InteropGarmeToEntryInfo& e) {
                         e.CashDate = s.i(0); e.CashLine = s.i(1); e.Parent = s.i(2); e.DetailAmount = s.d(3); e.DetailNo = s.i(4);
                         e.Sequence = s.i(5); put(e.CashCode, s.s(6)); put(e.Description, s.s(7));
                     });
}

// Keys one amount: the line's own row (sequence 0) or one of its detail rows.
API int pos_save_garmeto_entry(double cashDate, double cashLine, const char* cashCode, double amount, double parent,
                               double sequence) {
    LOCK;
    if (!need_db()) return -1;
    int date = (int)cashDate, line = (int)cashLine;
    std::string descr = scalar_text("SELECT COALESCE(NULLIF(descr,''), cash_name, '') FROM cash_formula WHERE cash_line=?", {line}, "");
    return exec("INSERT INTO cash_sheet(date, cash_line, seq, parent, cash_code, amount, detail_no, descr) VALUES(?,?,?,?,?,?,?,?) "
                "ON CONFLICT(date, cash_line, seq) DO UPDATE SET amount=excluded.amount",
                {date, line, (int)sequence, (int)parent, str(cashCode), r2(amount), (int)sequence, descr})
               ? 0 : -1;
}
