using System.Globalization;
using System.Text;
using System.Text.Json;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Services.Sync;

/// <summary>
/// Turns a cloud online order into a POS ticket.
///
/// A pizza line already encodes its category, size, crust and specialty in its PLU; each topping
/// carries the modcode that is resolved to the local row for that price event.
///
/// The order's totals were computed off-site, while this till prices against its own schedules,
/// so the till's total is compared with the estimate and a disagreement is reported as drift.
/// </summary>
public sealed class InboundOrderBuilder(PosEngine engine)
{
    /// <param name="Detail">An error, or a note about price drift.</param>
    public sealed record Outcome(string OrderId, string Status, int TicketId, string Detail,
        /// <summary>
        /// True when the till's own total disagrees with the estimate: the price schedules drifted
        /// off the POS, and the recorded sale will not match what the channel collected.
        /// </summary>
        bool PriceDrift)
    {
        /// <summary>
        /// A zero ticket id goes out as null, since a failed or unbuilt order has no ticket.
        /// </summary>
        public object ToEvent() => new
        {
            orderId = OrderId,
            status = Status,
            ticketId = TicketId == 0 ? null : TicketId.ToString(),
            detail = Detail,
            priceDrift = PriceDrift,
        };
    }

    public Outcome Build(JsonElement order)
    {
        // Every outcome is keyed by this id, and a blank id cannot be matched against tickets
        // already on the till, so the order is rejected before anything is created.
        var orderId = Str(order, "order_id");
        if (orderId.Length == 0)
            return new Outcome("", "failed", 0, "order without order_id", false);

        // Already on the till: a restart replays nothing that has already been handled.
        var existing = engine.FindTicketByOnlineOrder(orderId);
        if (existing > 0)
            return new Outcome(orderId, "injected", existing, "already on the till", false);

        // Stays zero until a ticket exists, which tells the catch block whether there is anything
        // to void.
        var ticketId = 0;
        try
        {
            var channel = Str(order, "channel");
            var channelId = Str(order, "channel_display_id");
            var occasion = Int(order, "occasion");
            // A missing or non-positive occasion falls back to 10.
            if (occasion <= 0) occasion = 10;

            var fulfilment = order.TryGetProperty("fulfilment", out var f) ? f : default;
            var scheduled = fulfilment.ValueKind == JsonValueKind.Object && Bool(fulfilment, "scheduled");
            var requestedAt = Time(fulfilment, "requested_at");

            InteropTicketInfo? ticket;
            if (scheduled && requestedAt.HasValue)
            {
                // The engine takes date and time as packed integers in local time, so 2:05:09 PM
                // on 7 March 2025 becomes 20250307 and 140509.
                var local = requestedAt.Value.ToLocalTime();
                ticket = engine.CreateFutureOrder(occasion,
                    local.Year * 10000 + local.Month * 100 + local.Day,
                    local.Hour * 10000 + local.Minute * 100 + local.Second, 0);
            }
            else
            {
                ticket = engine.CreateTicket(occasion);
            }
            if (ticket is null)
                throw new InvalidOperationException("create ticket: " + engine.GetLastError());
            ticketId = ticket.Value.TicketId;

            // The online order id is stamped before any line is added, so the already-on-the-till
            // check will find this ticket even if a later step fails.
            if (!engine.SetTicketOnline(ticketId, channel, channelId, orderId))
                throw new InvalidOperationException("stamp online order: " + engine.GetLastError());

            AttachCustomer(ticketId, order, fulfilment);

            // An order with no lines throws, and the ticket already created is voided in the catch
            // block.
            if (!order.TryGetProperty("lines", out var lines)
                || lines.ValueKind != JsonValueKind.Array
                || lines.GetArrayLength() == 0)
                throw new InvalidOperationException("order has no lines");

            foreach (var line in lines.EnumerateArray())
                AddLine(ticketId, line);

            // Everything the fulfilment screen shows that is not a line or a customer goes in as
            // a ticket comment, which is the POS's general-purpose note.
            var sb = new StringBuilder();
            sb.Append(ChannelLabel(channel));
            if (channelId.Length > 0) sb.Append(' ').Append(channelId);
            var fType = fulfilment.ValueKind == JsonValueKind.Object ? Str(fulfilment, "type") : "";
            if (fType.Length > 0) sb.Append(" - ").Append(fType.Replace('_', ' '));
            // The time is always printed in local time and invariant culture, for example "7:30
            // PM", so the note does not depend on the till's language.
            if (requestedAt.HasValue)
                sb.Append(" - ").Append(requestedAt.Value.ToLocalTime().ToString("h:mm tt",
                    CultureInfo.InvariantCulture));
            var cust = order.TryGetProperty("customer", out var c) ? c : default;
            if (cust.ValueKind == JsonValueKind.Object)
            {
                var name = Str(cust, "name");
                if (name.Length > 0) sb.Append(" - ").Append(name);
            }
            engine.AddComment(ticketId, 0, sb.ToString());

            var instructions = Str(order, "instructions");
            if (instructions.Length > 0) engine.AddComment(ticketId, 0, instructions);

            // A channel that remits the tax itself leaves the ticket tax-exempt here, or the
            // tax would be paid twice.
            var totals = order.TryGetProperty("totals", out var t) ? t : default;
            if (totals.ValueKind == JsonValueKind.Object
                && Str(totals, "tax_remitted_by") == "channel")
            {
                // The ticket is read again because lines and comments have changed it since it was
                // created; after the update it is repriced so the total drops the tax.
                var tk = engine.GetTicket(ticketId)
                    ?? throw new InvalidOperationException("reread ticket");
                tk.TaxExempt = 1;
                if (!engine.UpdateTicket(ticketId, tk))
                    throw new InvalidOperationException("tax exempt: " + engine.GetLastError());
                engine.PriceTicket(ticketId);
            }

            // This read comes after any repricing, so the total used for drift and for the tender
            // is the one the till will record.
            var ticketInfo = engine.GetTicket(ticketId)
                ?? throw new InvalidOperationException("reread ticket");

            // Compared without the tip: the till's total carries no tip.
            var drift = false;
            if (totals.ValueKind == JsonValueKind.Object)
            {
                // A payout estimate of 25.00 with a 3.00 tip gives an expected 22.00; a till total
                // of 22.01 or more, or 21.99 or less, counts as drift.
                var expected = Money(totals, "merchant_payout_estimate") - Money(totals, "tip");
                drift = Math.Abs(ticketInfo.Total - expected) >= 0.01;
            }

            // A prepaid order records its tender against the channel's pay type.
            if (Bool(order, "tender_prepaid"))
            {
                var pay = Int(order, "pay_type_number");
                if (pay > 0)
                {
                    // The tender covers the till's own total plus the tip, not the channel's
                    // figures, so the tender matches the ticket even when the prices drifted.
                    var tip = totals.ValueKind == JsonValueKind.Object ? Money(totals, "tip") : 0;
                    if (engine.AddOnlinePayment(ticketId, pay, ticketInfo.Total + tip, tip) is null)
                        throw new InvalidOperationException("tender: " + engine.GetLastError());
                }
            }

            // The ticket goes to the kitchen only after lines, tax and tender are settled.
            if (Bool(order, "send_to_kitchen"))
                engine.SendToKitchen(ticketId);

            return new Outcome(orderId, "injected", ticketId, drift ? "price drift" : "", drift);
        }
        catch (Exception e)
        {
            // A half-built ticket left open would sit on the open list posing as a real order.
            if (ticketId > 0)
            {
                // The failure report must still be returned, so an error from the void itself is
                // swallowed.
                try { engine.VoidTicket(ticketId, 1, "online order failed: " + Truncate(e.Message)); }
                catch { /* the failure report still matters more */ }
            }
            // A failed order always reports ticket 0, even when a ticket was created and voided.
            return new Outcome(orderId, "failed", 0, Truncate(e.Message), false);
        }
    }

    private void AddLine(int ticketId, JsonElement line)
    {
        var pluText = Str(line, "plu");
        var plu = Plu.Parse(pluText);
        var quantity = line.TryGetProperty("quantity", out var q) && q.ValueKind == JsonValueKind.Number
            ? q.GetDouble() : 1;
        // A missing, zero or negative quantity counts as one.
        if (quantity <= 0) quantity = 1;
        var instructions = Str(line, "instructions");
        var modifiers = line.TryGetProperty("modifiers", out var m) && m.ValueKind == JsonValueKind.Array
            ? m.EnumerateArray().ToList() : new List<JsonElement>();

        switch (plu.Kind)
        {
            // Cloud modifiers on a plain item or combo have no price event here, so they go on as
            // comments under the item.
            case "mi" or "cmb":
            {
                var item = engine.AddItemModified(ticketId, plu.Parts[0], quantity, 0, 0)
                    ?? throw new InvalidOperationException(pluText + ": " + engine.GetLastError());
                foreach (var mod in modifiers)
                    AddCloudModifierAsComment(ticketId, item.ItemId, mod);
                if (instructions.Length > 0) engine.AddComment(ticketId, item.ItemId, instructions);
                break;
            }
            case "pz":
            {
                // The line's quantity counts pizzas; each is built as its own base line.
                var count = (int)Math.Round(quantity);
                for (var i = 0; i < count; i++)
                    BuildPizza(ticketId, pluText, plu, modifiers, instructions);
                break;
            }
            // Toppings and free-text modifiers cannot stand alone, and an unknown kind would
            // already have failed in Plu.Parse.
            default:
                throw new InvalidOperationException(pluText + ": cannot be a line on its own");
        }
    }

    private void BuildPizza(int ticketId, string pluText, Plu plu,
        List<JsonElement> modifiers, string instructions)
    {
        int cat = plu.Parts[0], size = plu.Parts[1], crust = plu.Parts[2],
            specialty = plu.Parts[3], modcode = plu.Parts[4];

        // The crust row named in the PLU is the base line, and every child and comment below hangs
        // from its item id.
        var crustItem = engine.AddItemModified(ticketId, specialty, 1, 0, 0)
            ?? throw new InvalidOperationException(pluText + ": crust: " + engine.GetLastError());
        var itemId = crustItem.ItemId;

        // A named specialty is a real menu item, so it travels as a child and prices that row.
        if (modcode > 0)
        {
            var named = engine.ResolveItem(cat, crust, size, modcode, out _)
                ?? throw new InvalidOperationException($"{pluText}: specialty {modcode}: "
                    + engine.GetLastError());
            // The specialty goes on as a child of the crust line, with side 0.
            if (engine.AddItemModified(ticketId, named, 1, 0, itemId) is null)
                throw new InvalidOperationException($"{pluText}: specialty {modcode}: "
                    + engine.GetLastError());
        }

        foreach (var mod in modifiers)
        {
            var modPluText = Str(mod, "plu");
            var modPlu = Plu.Parse(modPluText);

            // A free-text modifier is kept as a comment on the pizza and is never priced.
            if (modPlu.Kind == "mo")   // free text: a name with no price event
            {
                AddCloudModifierAsComment(ticketId, itemId, mod);
                continue;
            }
            if (modPlu.Kind != "tp")
                throw new InvalidOperationException(modPluText + ": cannot be a topping");

            // A topping must share its pizza's category and size; its third number is resolved
            // to the local row and its fourth is the side.
            if (modPlu.Parts[0] != cat || modPlu.Parts[1] != size)
                throw new InvalidOperationException(modPluText + ": not sized for " + pluText);

            var cloudMod = modPlu.Parts[2];
            var side = modPlu.Parts[3];
            var portions = mod.TryGetProperty("quantity", out var mq)
                && mq.ValueKind == JsonValueKind.Number ? mq.GetDouble() : 1;

            var child = engine.ResolveItem(cat, crust, size, cloudMod, out _)
                ?? throw new InvalidOperationException(modPluText + ": " + engine.GetLastError());

            // The topping's quantity counts portions, not pizzas, and falls back to one when it is
            // missing or not positive.
            if (engine.AddItemModified(ticketId, child, portions <= 0 ? 1 : portions, side, itemId) is null)
                throw new InvalidOperationException(modPluText + ": " + engine.GetLastError());
        }

        if (instructions.Length > 0) engine.AddComment(ticketId, itemId, instructions);
    }

    private void AddCloudModifierAsComment(int ticketId, int itemId, JsonElement mod)
    {
        var name = Str(mod, "name");
        if (name.Length > 0) engine.AddComment(ticketId, itemId, name);
    }

    private void AttachCustomer(int ticketId, JsonElement order, JsonElement fulfilment)
    {
        if (!order.TryGetProperty("customer", out var c) || c.ValueKind != JsonValueKind.Object) return;
        var phone = Str(c, "phone");
        var name = Str(c, "name");
        if (phone.Length == 0 && name.Length == 0) return;

        var customerId = 0;
        // An existing customer with the same phone is reused, so repeat orders do not pile up
        // duplicate records.
        if (phone.Length > 0)
        {
            var existing = engine.GetCustomerByPhone(phone);
            if (existing.HasValue) customerId = existing.Value.CustomerId;
        }
        if (customerId == 0)
        {
            var info = new InteropCustomerInfo
            {
                Name = name, Phone = phone, Address1 = "", Address2 = "", City = "", State = "",
                Zip = "", Directions = "", Special = "",
            };
            // The address is copied only when the merchant delivers the order; when a courier from
            // the channel delivers, the till does not need it.
            if (fulfilment.ValueKind == JsonValueKind.Object
                && Str(fulfilment, "courier") == "merchant"
                && fulfilment.TryGetProperty("delivery_address", out var a)
                && a.ValueKind == JsonValueKind.Object)
            {
                info.Address1 = Str(a, "line1");
                info.Address2 = Str(a, "line2");
                info.City = Str(a, "city");
                info.State = Str(a, "state");
                info.Zip = Str(a, "zip");
                info.Directions = Str(a, "notes");
            }
            // If the customer cannot be added, the ticket goes on without one rather than failing.
            customerId = engine.AddCustomer(info) ?? 0;
        }
        if (customerId > 0) engine.AssignCustomerToTicket(ticketId, customerId);
    }

    /// <summary>
    /// A missing key, a non-object or a non-string value gives an empty string, so callers test
    /// only the length.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";

    /// <summary>
    /// GetInt32 throws on a fraction or a value too large for an int, and the order then fails in
    /// Build.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    private static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String
                && v.GetString() == "true"));

    private static double Money(JsonElement e, string name)
    {
        // Money may come as a number or as an invariant-culture string; anything else counts as
        // zero.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        return v.ValueKind switch
        {
            JsonValueKind.String => double.TryParse(v.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d) ? d : 0,
            JsonValueKind.Number => v.GetDouble(),
            _ => 0,
        };
    }

    private static DateTimeOffset? Time(JsonElement e, string name)
    {
        var s = Str(e, name);
        // A time with no offset is taken as UTC.
        return s.Length > 0 && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d : null;
    }

    private static string ChannelLabel(string channel) => channel switch
    {
        "doordash" => "DoorDash",
        "ubereats" => "Uber Eats",
        "grubhub" => "Grubhub",
        "slice" => "Slice",
        "garmeto" or "" => "Online",
        _ => char.ToUpperInvariant(channel[0]) + channel[1..],
    };

    /// <summary>
    /// Keeps error text within 300 characters for both the void reason and the outcome.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 300 ? s : s[..300];

    /// <summary>
    /// A parsed PLU: its kind and the numbers that follow it.
    /// </summary>
    public readonly record struct Plu(string Kind, int[] Parts)
    {
        /// <summary>
        /// How many numbers follow each kind; "pz:1:2:3:4:5" has five and "tp:1:2:3:4" has four.
        /// </summary>
        static readonly Dictionary<string, int> Arity = new()
        {
            ["mi"] = 1, ["mo"] = 1, ["cmb"] = 1, ["pz"] = 5, ["tp"] = 4,
        };

        public static Plu Parse(string text)
        {
            var parts = (text ?? "").Split(':');
            // Any count other than the arity is rejected, so Parts can be indexed up to arity
            // minus one without checks.
            if (parts.Length < 2 || !Arity.TryGetValue(parts[0], out var arity) || parts.Length - 1 != arity)
                throw new InvalidOperationException("bad PLU " + text);

            var numbers = new int[arity];
            for (var i = 0; i < arity; i++)
            {
                // NumberStyles.None rejects signs and whitespace, so every part is a non-negative
                // integer.
                if (!int.TryParse(parts[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    throw new InvalidOperationException("bad PLU " + text);
            }

            // A modcode no menu has would let the till sell the item for a phantom amount.
            if (parts[0] == "tp" && !Modcodes.Contains(numbers[3]))
                throw new InvalidOperationException($"bad PLU {text}: unknown topping modcode {numbers[3]}");
            // Build adds the part at index 3 as the crust line, so a pizza PLU must name a
            // positive row there.
            if (parts[0] == "pz" && numbers[3] <= 0)
                throw new InvalidOperationException("bad PLU " + text + ": a pizza names a real crust row");

            return new Plu(parts[0], numbers);
        }

        /// <summary>
        /// The legal topping modcodes: 0, then the paid events.
        /// </summary>
        static readonly HashSet<int> Modcodes = new() { 0, 400, 410, 420, 440, 460, 480 };
    }
}
