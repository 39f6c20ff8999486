/*
 * Turns one ticket from the POS engine into a plain receipt model that a layout can print.
 * BuildReceipt reads the ticket, items, payments, comments, discounts, pay types, occasions,
 * employees and config values from the engine and copies them into the receipt classes. The static
 * helpers clean up config text and turn the packed date and time integers into display strings.
 * Items are reordered by seat only when more than one seat is in use, and child items follow their
 * parent's seat.
 */
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services;

/// <summary>A line item on the printed receipt.</summary>
public class ReceiptItem
{
    public string Description { get; set; } = "";
    public double Quantity { get; set; }
    public double Amount { get; set; }
    public bool IsVoided { get; set; }
    public bool IsSubItem { get; set; }
    public int SeatNumber { get; set; }
}

public class ReceiptDiscount
{
    public string Description { get; set; } = "";
    public double Amount { get; set; }
}

public class ReceiptPayment
{
    public string TypeName { get; set; } = "";
    public double Amount { get; set; }
}

/// <summary>Everything a receipt layout needs to print.</summary>
public class ReceiptData
{
    public string StoreName { get; set; } = "";
    public string StorePhone { get; set; } = "";
    public List<string> AddressLines { get; set; } = new();
    public List<string> HeaderLines { get; set; } = new();
    public List<string> FooterLines { get; set; } = new();
    public string EmployeeName { get; set; } = "";
    public string TableNumber { get; set; } = "";
    public string OccasionName { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public int TicketNumber { get; set; }
    public int GuestCount { get; set; }
    /// <summary>
    /// Recomputed from Items on every read. It counts distinct seats among top-level, non-voided
    /// items, so seats 1, 1 and 2 give two distinct seats and therefore true.
    /// </summary>
    public bool MultiSeat => Items.Where(i => !i.IsSubItem && !i.IsVoided)
                                  .Select(i => i.SeatNumber).Distinct().Count() > 1;
    public List<ReceiptItem> Items { get; set; } = new();
    public List<ReceiptDiscount> Discounts { get; set; } = new();
    public List<ReceiptPayment> Payments { get; set; } = new();
    public double SubTotal { get; set; }
    public double Tax { get; set; }
    public double Total { get; set; }
    public double Tips { get; set; }
    public double ChangeDue { get; set; }
    public List<string> Comments { get; set; } = new();
    public bool IsVoided { get; set; }
}

/// <summary>
/// Builds receipt data for a ticket from the POS engine.
/// </summary>
public class ReceiptService
{
    private readonly PosEngine _engine;

    public ReceiptService(PosEngine engine)
    {
        _engine = engine;
    }

    /// <summary>
    /// Returns null when the engine finds no ticket for the id. Otherwise every list on the result
    /// is filled, and any of them may be empty.
    /// </summary>
    public ReceiptData? BuildReceipt(int ticketId)
    {
        InteropTicketInfo? found = _engine.GetTicket(ticketId);
        if (found is null) return null;
        var t = found.Value;

        var items = _engine.GetTicketItems(ticketId);
        var payments = _engine.GetTicketPayments(ticketId);
        var comments = _engine.GetTicketComments(ticketId);
        var payTypes = _engine.GetPayTypes();
        var occasions = _engine.GetOccasions();

        var r = new ReceiptData
        {
            TicketNumber = t.TicketNumber,
            TableNumber = t.TableNumber ?? "",
            OccasionName = occasions.FirstOrDefault(o => o.OccasionId == t.Occasion).Description ?? "",
            Date = FormatDate(t.DateCreated),
            Time = FormatTime(t.TimeCreated),
            SubTotal = t.SubTotal,
            Tax = t.Tax,
            Total = t.Total,
            IsVoided = t.IsVoided,
            Tips = payments.Sum(p => p.Tips),
            ChangeDue = Math.Max(0, payments.Sum(p => p.Amount) - t.Total),
        };

        // A non-blank receipt_name takes priority, and store_name is used only when receipt_name
        // is blank.
        r.StoreName = FirstNonEmpty(_engine.GetConfig("receipt_name"), _engine.GetConfig("store_name"));
        r.StorePhone = _engine.GetConfig("receipt_phone");
        foreach (var key in new[] { "receipt_address_1", "receipt_address_2", "receipt_city_line" })
        {
            var v = _engine.GetConfig(key);
            if (!string.IsNullOrWhiteSpace(v)) r.AddressLines.Add(v);
        }
        r.HeaderLines = Lines(_engine.GetConfig("receipt_header"), 3);
        r.FooterLines = Lines(_engine.GetConfig("receipt_footer"), 4);
        // Falls back to a default footer when the footer config has no non-blank lines.
        if (r.FooterLines.Count == 0) r.FooterLines.Add("Thank you!");

        r.GuestCount = t.GuestCount;
        var employee = _engine.GetEmployees().FirstOrDefault(e => e.Id == t.Employee);
        // The name is set only when a returned employee's Id equals the ticket's employee id and
        // that id is positive. It is the first name plus the last initial, so "Sam" and "Lee" give
        // "Sam L.", and a missing last name leaves just the first name.
        if (employee.Id == t.Employee && t.Employee > 0)
            r.EmployeeName = $"{employee.FirstName} {(string.IsNullOrEmpty(employee.LastName) ? "" : employee.LastName.Substring(0, 1) + ".")}".Trim();

        // Child items inherit their parent's seat.
        var seatOf = new Dictionary<int, int>();
        // Maps each item id to its own seat so that children can look up their parent. A repeated
        // id keeps the seat of the last such item.
        foreach (var i in items) seatOf[i.ItemId] = i.SeatNumber;
        // Uses the parent's seat when the item has a positive parent id found in the map, and its
        // own seat otherwise.
        int SeatOf(InteropItemInfo i) =>
            i.ItemParent > 0 && seatOf.TryGetValue(i.ItemParent, out int s) ? s : i.SeatNumber;

        // Applies the same test as ReceiptData.MultiSeat, but to the raw engine items.
        bool multiSeat = items.Where(i => i.Voided == 0 && i.ItemParent <= 0).Select(i => i.SeatNumber).Distinct().Count() > 1;
        // OrderBy is stable, so items are grouped by effective seat and then by Sequence. With a
        // single seat, the engine's order is kept.
        var sorted = multiSeat ? items.OrderBy(SeatOf).ThenBy(i => i.Sequence).ToList() : items;
        foreach (var i in sorted)
        {
            r.Items.Add(new ReceiptItem
            {
                Description = string.IsNullOrEmpty(i.Description) ? $"Item #{i.ItemNumber}" : i.Description,
                Quantity = i.Quantity,
                Amount = i.SubTotal,
                IsVoided = i.Voided != 0,
                IsSubItem = i.ItemParent > 0,
                SeatNumber = SeatOf(i),
            });
        }

        foreach (var d in _engine.GetAppliedDiscounts(ticketId))
        {
            r.Discounts.Add(new ReceiptDiscount { Description = d.Description ?? "Discount", Amount = d.Amount });
        }

        foreach (var p in payments)
        {
            // Unknown pay types print as "Type" followed by the number.
            string typeName = payTypes.FirstOrDefault(pt => pt.PayType == p.PayType).Description ?? $"Type {p.PayType}";
            r.Payments.Add(new ReceiptPayment { TypeName = typeName, Amount = p.Amount });
        }

        foreach (var c in comments)
        {
            if (!string.IsNullOrWhiteSpace(c.Text)) r.Comments.Add(c.Text);
        }

        return r;
    }

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

    /// <summary>
    /// Removes carriage returns, splits on newlines, drops blank lines and keeps at most the given
    /// count, so "A\r\n\r\nB" becomes "A" and "B".
    /// </summary>
    private static List<string> Lines(string? text, int most) =>
        (text ?? "").Replace("\r", "").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).Take(most).ToList();

    private static string FormatDate(int date)
    {
        if (date <= 0) return "";
        // Reads the integer as yyyymmdd. An invalid month or day makes DateTime throw, and the raw
        // number is printed instead.
        int y = date / 10000, m = (date / 100) % 100, d = date % 100;
        try
        {
            var dt = new DateTime(y, m, d);
            return dt.ToString("MM/dd/yyyy");
        }
        catch { return date.ToString(); }
    }

    private static string FormatTime(int time)
    {
        if (time <= 0) return "";
        // Reads the integer as hhmmss and ignores the seconds, so 134500 becomes "1:45 PM" under a
        // culture that uses AM/PM. An out-of-range hour or minute falls back to the raw number.
        int h = time / 10000, m = (time / 100) % 100;
        try
        {
            var dt = new DateTime(2000, 1, 1, h, m, 0);
            return dt.ToString("h:mm tt");
        }
        catch { return time.ToString(); }
    }
}
