/*
 * Builds the printable receipt markup by hand from the Receipt parameter. The sections are the
 * store header, order details, an optional void banner, comments, items grouped by seat,
 * discounts, totals, payments and the footer, separated by dashed divider divs. BuildRenderTree
 * emits every element with a fixed literal sequence number, so repeated loop rows share the
 * numbers of their code position. Money values are printed with two decimals and quantities with
 * up to two. The style block is added after the receipt on every render, even when Receipt is
 * null.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GarmeTo.POS.Services;

namespace GarmeTo.POS.Pages.Components;

public class ReceiptView : ComponentBase
{
    /// <summary>
    /// Raw markup for a dashed divider. It goes through AddMarkupContent, so it is inserted
    /// unescaped, unlike text passed to AddContent.
    /// </summary>
    private const string Separator = "<div class=\"receipt-separator\"></div>";

    /// <summary>
    /// CSS for the classes used below: a 300px monospace column, flex rows with label and amount
    /// pushed apart, single-line item descriptions cut with an ellipsis, indented sub-items, and
    /// struck-through faded voided items.
    /// </summary>
    private const string ReceiptStyles =
        "<style>\r\n" +
        "    .receipt-container {\r\n" +
        "        font-family: 'Courier New', monospace;\r\n" +
        "        font-size: 13px;\r\n" +
        "        width: 300px;\r\n" +
        "        margin: 0 auto;\r\n" +
        "        padding: 16px;\r\n" +
        "        background: white;\r\n" +
        "        color: #000;\r\n" +
        "    }\r\n" +
        "    .receipt-center { text-align: center; }\r\n" +
        "    .receipt-bold { font-weight: bold; }\r\n" +
        "    .receipt-lg { font-size: 15px; }\r\n" +
        "    .receipt-sm { font-size: 11px; color: #666; }\r\n" +
        "    .receipt-separator { border-top: 1px dashed #999; margin: 6px 0; }\r\n" +
        "    .receipt-row { display: flex; justify-content: space-between; line-height: 1.6; }\r\n" +
        "    .receipt-item { display: flex; justify-content: space-between; line-height: 1.5; }\r\n" +
        "    .receipt-item-desc { flex: 1; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }\r\n" +
        "    .receipt-item-amt { min-width: 60px; text-align: right; }\r\n" +
        "    .receipt-subitem { padding-left: 16px; font-size: 12px; }\r\n" +
        "    .receipt-seat { font-weight: 700; margin-top: 4px; }\r\n" +
        "    .receipt-voided { text-decoration: line-through; opacity: 0.5; }\r\n" +
        "    .receipt-comment { font-style: italic; font-size: 12px; color: #555; }\r\n" +
        "</style>";

    /// <summary>
    /// When null, nothing but the style block is rendered.
    /// </summary>
    [Parameter]
    public ReceiptData? Receipt { get; set; }

    /// <summary>
    /// Blazor diffs by sequence number, so each number belongs to one code position. A new element
    /// needs its own unused number, and every OpenElement must be matched by a CloseElement in
    /// nesting order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var receipt = Receipt;
        if (receipt != null)
        {
            // Outer container carrying the id receipt-print-area, with an inner "receipt" div;
            // both are closed at the very end of the method.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "receipt-container");
            builder.AddAttribute(2, "id", "receipt-print-area");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "receipt");

            // Store header
            if (!string.IsNullOrEmpty(receipt.StoreName))
            {
                // Store name is printed only when it is non-empty; otherwise the header starts
                // with the address lines.
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "receipt-center receipt-bold receipt-lg");
                builder.AddContent(7, receipt.StoreName);
                builder.CloseElement();
            }
            // Each address line becomes its own centered div, and an empty collection adds
            // nothing.
            foreach (var addressLine in receipt.AddressLines)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "receipt-center");
                builder.AddContent(10, addressLine);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(receipt.StorePhone))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "receipt-center");
                builder.AddContent(13, receipt.StorePhone);
                builder.CloseElement();
            }
            foreach (var headerLine in receipt.HeaderLines)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "receipt-center");
                builder.AddContent(16, headerLine);
                builder.CloseElement();
            }
            // The divider is followed by plain whitespace markup, which has no visible effect on
            // layout.
            builder.AddMarkupContent(17, Separator + "\r\n\r\n            ");

            // Order details
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "receipt-center receipt-bold receipt-lg");
            // Static text and the ticket number are separate HTML-encoded content nodes that
            // render side by side, e.g. "ORDER 42".
            builder.AddContent(20, "ORDER ");
            builder.AddContent(21, receipt.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "receipt-row");
            builder.OpenElement(25, "span");
            builder.AddContent(26, receipt.OccasionName);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                ");
            builder.OpenElement(28, "span");
            // Table text and guest text share one span. TableNumber "12" with GuestCount 3 gives
            // "Table 12 / 3 guests", with no table it gives "3 guests", and with zero guests it
            // gives just "Table 12".
            builder.AddContent(29, string.IsNullOrEmpty(receipt.TableNumber) ? "" : "Table " + receipt.TableNumber);
            builder.AddMarkupContent(30, "\r\n                    ");
            builder.AddContent(31, GuestText(receipt));
            builder.CloseElement();
            builder.CloseElement();

            // The server row appears only when EmployeeName is non-empty.
            if (!string.IsNullOrEmpty(receipt.EmployeeName))
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "receipt-row");
                builder.OpenElement(34, "span");
                builder.AddContent(35, "Server: ");
                builder.AddContent(36, receipt.EmployeeName);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "receipt-row");
            builder.OpenElement(39, "span");
            // Date and Time are printed exactly as supplied; no formatting happens here.
            builder.AddContent(40, receipt.Date);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n                ");
            builder.OpenElement(42, "span");
            builder.AddContent(43, receipt.Time);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n            " + Separator);

            // A voided receipt gets a bold banner and its own divider before the comments; the
            // items below are still listed.
            if (receipt.IsVoided)
            {
                builder.AddMarkupContent(45, "<div class=\"receipt-center receipt-bold receipt-lg\">*** VOIDED ***</div>\r\n                " + Separator);
            }

            // Comments
            if (receipt.Comments.Any())
            {
                foreach (var comment in receipt.Comments)
                {
                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "receipt-comment");
                    builder.AddContent(48, comment);
                    builder.CloseElement();
                }
                // This divider sits inside the Any check, so it appears only when there is at
                // least one comment.
                builder.AddMarkupContent(49, Separator);
            }

            // Items, grouped by seat when the order has several seats
            var currentSeat = 0;
            // currentSeat starts at 0, so an item on seat 0 gets no header. Headers appear only
            // for multi-seat receipts and only on main items, so sub-items stay under the seat of
            // the item before them. Seats 1,1,2 give "Seat 1" before the first item and "Seat 2"
            // before the third. Seats 1,2,1 print "Seat 1" twice because only a change from the
            // previous seat is checked.
            foreach (var item in receipt.Items)
            {
                if (receipt.MultiSeat && !item.IsSubItem && item.SeatNumber != currentSeat)
                {
                    currentSeat = item.SeatNumber;
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "receipt-seat");
                    builder.AddContent(52, "Seat ");
                    builder.AddContent(53, currentSeat);
                    builder.CloseElement();
                }

                // When neither flag is set, the class attribute still ends with two spaces; the
                // browser ignores them.
                var voidedClass = item.IsVoided ? "receipt-voided" : "";
                var subItemClass = item.IsSubItem ? "receipt-subitem" : "";
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", $"receipt-item {voidedClass} {subItemClass}");
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "receipt-item-desc");
                // The quantity prefix is skipped only when Quantity is exactly 1. "0.##" drops
                // trailing zeros: 2 gives "2x ", 1.5 gives "1.5x " and 0.333 gives "0.33x ". The
                // number uses the current culture's decimal separator.
                if (item.Quantity != 1d)
                {
                    builder.OpenElement(58, "span");
                    builder.AddContent(59, item.Quantity.ToString("0.##"));
                    builder.AddContent(60, "x ");
                    builder.CloseElement();
                }
                builder.AddContent(61, item.Description);
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                    ");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "receipt-item-amt");
                // Always two decimals, e.g. 4.5 prints "4.50".
                builder.AddContent(65, item.Amount.ToString("0.00"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // The divider after the item list is unconditional, so it shows even when there are no
            // items.
            builder.AddMarkupContent(66, Separator);

            // Discounts
            if (receipt.Discounts.Any())
            {
                foreach (var discount in receipt.Discounts)
                {
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "class", "receipt-row");
                    builder.OpenElement(69, "span");
                    builder.AddContent(70, discount.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\r\n                        ");
                    builder.OpenElement(72, "span");
                    // The minus sign is a literal placed before the formatted Amount, so an Amount
                    // of 5 shows as "-5.00".
                    builder.AddContent(73, "-");
                    builder.AddContent(74, discount.Amount.ToString("0.00"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(75, Separator);
            }

            // Totals
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "receipt-row");
            // The labels are fixed markup spans; only the values are content nodes.
            builder.AddMarkupContent(78, "<span>Sub Total</span>\r\n                ");
            builder.OpenElement(79, "span");
            builder.AddContent(80, receipt.SubTotal.ToString("0.00"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\r\n            ");

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "receipt-row");
            builder.AddMarkupContent(84, "<span>Tax</span>\r\n                ");
            builder.OpenElement(85, "span");
            builder.AddContent(86, receipt.Tax.ToString("0.00"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n            ");

            builder.OpenElement(88, "div");
            // Total alone uses the bold large style among the three totals rows.
            builder.AddAttribute(89, "class", "receipt-row receipt-bold receipt-lg");
            builder.AddMarkupContent(90, "<span>Total</span>\r\n                ");
            builder.OpenElement(91, "span");
            builder.AddContent(92, receipt.Total.ToString("0.00"));
            builder.CloseElement();
            builder.CloseElement();

            // Payments
            if (receipt.Payments.Any())
            {
                // The Tips and Change Due rows are nested inside this payments check, so with no
                // payments they never show, whatever their values.
                builder.AddMarkupContent(93, Separator);
                foreach (var payment in receipt.Payments)
                {
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "receipt-row");
                    builder.OpenElement(96, "span");
                    builder.AddContent(97, payment.TypeName);
                    builder.CloseElement();
                    builder.AddMarkupContent(98, "\r\n                        ");
                    builder.OpenElement(99, "span");
                    builder.AddContent(100, payment.Amount.ToString("0.00"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Tips print only when strictly positive; zero or negative tips are left out.
                if (receipt.Tips > 0d)
                {
                    builder.OpenElement(101, "div");
                    builder.AddAttribute(102, "class", "receipt-row");
                    builder.AddMarkupContent(103, "<span>Tips</span>\r\n                        ");
                    builder.OpenElement(104, "span");
                    builder.AddContent(105, receipt.Tips.ToString("0.00"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                // Change Due likewise prints only when greater than zero.
                if (receipt.ChangeDue > 0d)
                {
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "receipt-row receipt-bold");
                    builder.AddMarkupContent(108, "<span>Change Due</span>\r\n                        ");
                    builder.OpenElement(109, "span");
                    builder.AddContent(110, receipt.ChangeDue.ToString("0.00"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            // This divider always follows the totals, whether or not payments were listed.
            builder.AddMarkupContent(111, Separator);

            // Footer
            foreach (var footerLine in receipt.FooterLines)
            {
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "receipt-center");
                builder.AddContent(114, footerLine);
                builder.CloseElement();
            }
            // The "Customer Copy" label is fixed and ignores any field of the receipt.
            builder.AddMarkupContent(115, "<div class=\"receipt-center receipt-sm\">Customer Copy</div>");

            // The first call closes the inner "receipt" div and the second closes the outer
            // container opened at the top.
            builder.CloseElement();
            builder.CloseElement();
        }
        // Sits outside the null check, so the styles are part of every render.
        builder.AddMarkupContent(116, ReceiptStyles);
    }

    /// <summary>
    /// Returns an empty string for zero or negative counts. The " / " prefix is added only when a
    /// table number is printed before it, so GuestCount 1 with table "5" ends up as "Table 5 / 1
    /// guest".
    /// </summary>
    private static string GuestText(ReceiptData receipt)
    {
        if (receipt.GuestCount <= 0)
        {
            return "";
        }
        var prefix = string.IsNullOrEmpty(receipt.TableNumber) ? "" : " / ";
        var noun = receipt.GuestCount == 1 ? "guest" : "guests";
        return $"{prefix}{receipt.GuestCount} {noun}";
    }
}
