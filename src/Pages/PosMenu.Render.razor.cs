/*
 * Builds the whole ordering screen by hand through RenderTreeBuilder, in this order: a menu column
 * (toolbar, quote bar, category strip, paged button grid, banners), a ticket column, an action
 * bar, a phone bar, each dialog the page can raise, a manager-approval component and a stylesheet.
 * The markup is driven by the page's fields (_ticket, _ticketItems, the _show* flags and the
 * per-dialog fields). Every button hands a method of the partial class, or a field assignment, to
 * Click or ClickAsync. Dialogs are plain elements with Bootstrap's shown-modal classes, emitted
 * only while their flag is set, so closing one means clearing that flag. The closing stylesheet
 * defines custom properties, such as --pos-action-bar-h, that the root element's inline height
 * depends on. It also holds the phone layout, which hides the action bar and turns the ticket
 * column into a full-screen panel toggled by _ticketOpen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GarmeTo.POS.Pages.Components;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

public partial class PosMenu : CosmicMainLayoutPageComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The sequence numbers are fixed literals because Blazor's diff matches frames by sequence
    /// number, so each number belongs to one place in the source. Inside loops the same numbers
    /// repeat on every iteration, and no row sets a key, so list rows (menu cells, ticket lines,
    /// payments) are matched by position when the lists change.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Wraps a synchronous handler as a mouse-click EventCallback with this component as
        // receiver, so the renderer dispatches the click through the page. The MouseEventArgs are
        // discarded, and every synchronous button below is built this way.
        EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
        // The asynchronous twin of Click. The callback's task is the handler's own task, so work
        // such as EndTable or SendToKitchen runs to completion within the event, not
        // fire-and-forget.
        EventCallback<MouseEventArgs> ClickAsync(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

        // Counts every line, voided ones included. A ticket whose only line is voided still draws
        // the line list and leaves Split, Park, Print and Pay enabled, while the phone bar's
        // count, which skips voided lines, shows 0 items.
        bool hasItems = _ticketItems.Any();
        // The property pattern on the nullable ticket is false when no ticket is loaded, when it
        // is paid, or when it is voided. This one flag gates Split, Disc, Combine, Park, Tab, Pay
        // and the table and course controls.
        bool editable = _ticket is { IsPaid: false, IsVoided: false };

        // The root flex row holds the menu column and the ticket column side by side. The
        // pos-ticket-open class is what the phone stylesheet keys on to show the ticket panel
        // (.pos-screen.pos-ticket-open .pos-ticket-panel), so _ticketOpen only changes anything
        // below 768px.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-screen d-flex gap-3 " + (_ticketOpen ? "pos-ticket-open" : ""));
        // The height subtracts a fixed 120px and --pos-action-bar-h, which the stylesheet at the
        // end sets to 76px, or 64px at 1150px and below. On a 900px-tall viewport at full width
        // that is 900 - 120 - 76 = 704px. Because an inline style beats stylesheet rules, the
        // phone media query has to override it with !important.
        builder.AddAttribute(2, "style", "height: calc(100vh - 120px - var(--pos-action-bar-h)); overflow: hidden;");

        // ---- the menu side ----
        builder.OpenElement(3, "div");
        // The menu column takes the free width. min-width: 0 lets it shrink below its content's
        // width, so the fixed-width ticket panel keeps its size and the grid, not the ticket,
        // gives way.
        builder.AddAttribute(4, "class", "flex-grow-1");
        builder.AddAttribute(5, "style", "min-width: 0;");
        builder.OpenElement(6, "div");
        // A flex column with hidden overflow, so the button grid is clipped to the measured height
        // rather than stretching the page.
        builder.AddAttribute(7, "class", "card h-100 d-flex flex-column");
        builder.AddAttribute(8, "style", "overflow: hidden;");

        builder.OpenElement(9, "div");
        // The toolbar row holds the Back button, the builder-state badges, the ticket's actions
        // and, last, the quote bar. The stylesheet lets it wrap onto extra lines.
        builder.AddAttribute(10, "class", "pos-order-toolbar");
        // Back is drawn only while _menuStack holds at least one entry.
        if (_menuStack.Count > 0)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-sm btn-light-primary");
            builder.AddAttribute(13, "onclick", Click(GoBack));
            builder.AddMarkupContent(14, "<i class=\"fa-solid fa-arrow-left me-1\"></i> Back\r\n                    ");
            builder.CloseElement();
        }
        // The size/crust badge appears once either number is set. For example, _sizeNo = 2 with no
        // caption and _baseNo = 0 reads "size 2". If _sizeNo is 0 but _baseNo is set, the size
        // part still falls back to "size 0".
        if (_sizeNo > 0 || _baseNo > 0)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "badge badge-light-primary fs-8");
            builder.AddMarkupContent(17, "<i class=\"fa-solid fa-layer-group me-1\"></i>\r\n                            ");
            // Each caption falls back to a generic "size N" text only when its caption field is
            // null.
            builder.AddContent(18, _sizeCaption ?? $"size {_sizeNo}");
            // The crust part, including its " / " separator, is added only when _baseNo is
            // positive; otherwise an empty string is added.
            builder.AddContent(19, _baseNo > 0 ? " / " + (_baseCaption ?? $"crust {_baseNo}") : "");
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n                        ");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn btn-sm btn-icon btn-light-danger");
            builder.AddAttribute(23, "style", "width:22px;height:22px;");
            builder.AddAttribute(24, "title", "Clear size and crust");
            // The small x beside the badge runs ClearBuilder. It is drawn only while the badge
            // itself is drawn.
            builder.AddAttribute(25, "onclick", Click(ClearBuilder));
            builder.AddMarkupContent(26, "<i class=\"fa-solid fa-xmark fs-8\"></i>");
            builder.CloseElement();
        }
        // The modifier badge shows for any nonzero _modifierNo, negative values included. The
        // fixed suffix tells the operator that the modifier applies to the next topping only.
        if (_modifierNo != 0)
        {
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "badge badge-light-warning fs-8");
            builder.AddMarkupContent(29, "<i class=\"fa-solid fa-circle-half-stroke me-1\"></i>\r\n                            ");
            builder.AddContent(30, _modifierCaption);
            builder.AddMarkupContent(31, " — next topping only\r\n                        ");
            builder.CloseElement();
        }
        // The building badge shows while _pizzaLineId is nonzero. PizzaToppingCount() runs twice
        // per render, once for the number and once for the plural: 1 reads "1 topping", 0 or 3
        // read "0 toppings" and "3 toppings".
        if (_pizzaLineId != 0)
        {
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "badge badge-light-success fs-8");
            builder.AddAttribute(34, "title", "the buttons are still pointed at this pizza");
            builder.AddMarkupContent(35, "<i class=\"fa-solid fa-pizza-slice me-1\"></i>\r\n                            building — ");
            builder.AddContent(36, PizzaToppingCount());
            builder.AddContent(37, " topping");
            builder.AddContent(38, PizzaToppingCount() == 1 ? "" : "s");
            builder.CloseElement();
        }
        // The Fallback Mode badge is drawn whenever _nativeMode is false, so the operator can see
        // which mode the register is running in.
        if (!_nativeMode)
        {
            builder.AddMarkupContent(39, "<span class=\"badge badge-light-warning fs-7\" title=\"C++ DLL not loaded — using SQLite fallback\">Fallback Mode</span>");
        }
        // The gap span has flex 1 1 auto in the stylesheet, so it soaks up the spare width and
        // pushes every button after it to the right edge of the toolbar.
        builder.AddMarkupContent(40, "<span class=\"pos-order-toolbar-gap\"></span>");
        // End Seat, Future Order and End Table need a loaded ticket but not an editable one.
        if (_ticket.HasValue)
        {
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn btn-sm btn-light-primary");
            builder.AddAttribute(43, "onclick", Click(EndSeat));
            builder.AddAttribute(44, "title", "Everything rung after this belongs to the next diner");
            builder.AddMarkupContent(45, "<i class=\"fa-solid fa-user-plus me-1\"></i> End Seat\r\n                        ");
            builder.CloseElement();
            // Future Order is offered only while nothing on the ticket has reached the kitchen
            // (SentToKitchen == 0). Once _isFutureOrder is set, the button turns solid and its
            // caption shortens to "Future".
            if (_ticket.Value.SentToKitchen == 0)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "btn btn-sm " + (_isFutureOrder ? "btn-info" : "btn-light-info"));
                builder.AddAttribute(48, "onclick", Click(OpenFutureOrder));
                builder.AddAttribute(49, "title", "Take this order now for a later date");
                builder.AddMarkupContent(50, "<i class=\"fa-solid fa-calendar-check me-1\"></i>\r\n                                ");
                builder.AddContent(51, _isFutureOrder ? "Future" : "Future Order");
                builder.CloseElement();
            }
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "btn btn-sm btn-success");
            // End Table's tooltip follows _isFutureOrder: a future order is saved for its date
            // without firing the kitchen, otherwise the title promises fire, save, print and a new
            // order.
            builder.AddAttribute(54, "onclick", ClickAsync(EndTable));
            builder.AddAttribute(55, "title", _isFutureOrder ? "Save for its date without firing the kitchen" : "Fire the kitchen, save, print, and start the next order");
            builder.AddMarkupContent(56, "<i class=\"fa-solid fa-flag-checkered me-1\"></i> End Table\r\n                        ");
            builder.CloseElement();
        }
        // No Sale is hidden on self-checkout registers, with or without a ticket.
        if (!Session.IsSelfCheckout)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "btn btn-sm btn-light-warning");
            builder.AddAttribute(59, "onclick", Click(NoSale));
            builder.AddAttribute(60, "title", "Open the cash drawer without a sale");
            builder.AddMarkupContent(61, "<i class=\"fa-solid fa-cash-register me-1\"></i> No Sale\r\n                        ");
            builder.CloseElement();
        }
        // Save and Void Ticket depend only on a ticket being loaded, not on editable. Void Ticket
        // is also hidden on self-checkout registers.
        if (_ticket.HasValue)
        {
            builder.OpenElement(62, "button");
            builder.AddAttribute(63, "class", "btn btn-sm btn-light-success");
            builder.AddAttribute(64, "onclick", Click(SaveTicket));
            builder.AddAttribute(65, "title", "Save the ticket and keep it open");
            builder.AddMarkupContent(66, "<i class=\"fa-solid fa-floppy-disk me-1\"></i> Save\r\n                        ");
            builder.CloseElement();
            if (!Session.IsSelfCheckout)
            {
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "btn btn-sm btn-light-danger");
                builder.AddAttribute(69, "onclick", Click(VoidTicket));
                builder.AddAttribute(70, "title", "Void the whole ticket, with a reason");
                builder.AddMarkupContent(71, "<i class=\"fa-solid fa-ban me-1\"></i> Void Ticket\r\n                            ");
                builder.CloseElement();
            }
        }

        // The quote bar sits inside the toolbar, so the toolbar's padding rule for it applies. Its
        // two buttons call OpenQuoteTimes with kind 1 and kind 2, and the quote dialog's help text
        // treats _quoteKind 2 as the delivery quote and anything else as the cook time.
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "pos-quote-bar");
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "class", "pos-quote-btn");
        builder.AddAttribute(76, "onclick", Click(() => OpenQuoteTimes(1)));
        builder.AddAttribute(77, "title", "How long the kitchen is taking");
        builder.AddMarkupContent(78, "<i class=\"fa-solid fa-fire-burner\"></i>\r\n                    ");
        builder.AddMarkupContent(79, "<span>Cook Time</span>\r\n                    ");
        builder.OpenElement(80, "b");
        // _cookTime is shown as is, bold, with no unit. The dialog header is what adds "minutes".
        builder.AddContent(81, _cookTime);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\r\n                ");
        builder.OpenElement(83, "button");
        builder.AddAttribute(84, "class", "pos-quote-btn");
        builder.AddAttribute(85, "onclick", Click(() => OpenQuoteTimes(2)));
        builder.AddAttribute(86, "title", "What a delivery customer is told. Includes the cook time.");
        builder.AddMarkupContent(87, "<i class=\"fa-solid fa-truck-fast\"></i>\r\n                    ");
        builder.AddMarkupContent(88, "<span>Delivery Time</span>\r\n                    ");
        builder.OpenElement(89, "b");
        // _deliveryTime is shown the same way. Per the button's title, it already includes the
        // cook time.
        builder.AddContent(90, _deliveryTime);
        builder.CloseElement();
        builder.CloseElement();
        // The "Quoted N min" note appears only when the ticket carries a positive DeliveryTime, so
        // 0 means no quote was recorded. It shows the ticket's own figure, not the current
        // _deliveryTime.
        if (_ticket.HasValue && _ticket.Value.DeliveryTime > 0)
        {
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "pos-quote-promised");
            builder.AddAttribute(93, "title", "Quoted when this order was taken");
            builder.AddMarkupContent(94, "\r\n                        Quoted ");
            builder.AddContent(95, _ticket.Value.DeliveryTime);
            builder.AddMarkupContent(96, " min\r\n                    ");
            builder.CloseElement();
        }
        // Closes the quote bar, then the toolbar that contains it.
        builder.CloseElement();
        builder.CloseElement();

        // The category strip is drawn only when there are category buttons. pos-style-modern
        // switches both the strip and the grid to the white-face look defined in the stylesheet.
        if (_categoryButtons.Count > 0)
        {
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "pos-category-strip " + (_modernButtons ? "pos-style-modern" : ""));
            foreach (InteropMenuInfo cat in _categoryButtons)
            {
                // CategoryTarget is computed once per button and reused for the active class and
                // the style, so the highlight and the colouring always agree on which button is
                // active.
                int target = CategoryTarget(cat);
                builder.OpenElement(99, "button");
                builder.AddAttribute(100, "class", "pos-cat-btn " + (target == _activeCategory ? "active" : ""));
                builder.AddAttribute(101, "style", CategoryStyle(cat, target == _activeCategory));
                // The lambda captures the foreach variable. Since C# 5 that variable is fresh on
                // every iteration, so each button selects its own category and not the last one in
                // the list.
                builder.AddAttribute(102, "onclick", Click(() => SelectCategory(cat)));
                // CleanCaption is used on both category and item captions, so the strip and the
                // grid show captions transformed the same way.
                builder.AddContent(103, CleanCaption(cat.Caption));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The card body is a flex column with min-height: 0, which lets the grid shrink inside it
        // instead of forcing the card taller than the screen.
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "card-body pt-2 flex-grow-1 d-flex flex-column");
        builder.AddAttribute(106, "style", "overflow: hidden; min-height: 0;");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "id", "posMenuGrid");
        // pos-menu-scroll is added when _mustFinishHere is set. It appears later in the stylesheet
        // than .pos-menu-grid at equal specificity, so its overflow-y: auto wins over the grid's
        // overflow: hidden and that screen scrolls.
        builder.AddAttribute(109, "class", "pos-menu-grid flex-grow-1 " + (_mustFinishHere ? "pos-menu-scroll" : "") + " " + (_modernButtons ? "pos-style-modern" : ""));
        // _cellStyle is appended after the fixed min-height declaration, so whatever it holds is
        // applied inline on the grid. Inline declarations override the grid's stylesheet defaults
        // such as --cell-w and --cell-h.
        builder.AddAttribute(110, "style", "min-height: 0; " + _cellStyle);
        // CurrentPageCells() yields the current page's cells in order. A cell is either a section
        // header (Header non-null) or a menu button, and both share the same grid.
        foreach (Cell cell in CurrentPageCells())
        {
            // A header cell spans the full grid row through .pos-menu-section-head's grid-column:
            // 1 / -1. It has its own 26px height and does not take a row of button-sized cells.
            if (cell.Header != null)
            {
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "pos-menu-section-head");
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "text-muted fw-bold fs-8 text-uppercase");
                builder.AddContent(115, cell.Header);
                builder.CloseElement();
                if (cell.Hint != null)
                {
                    builder.OpenElement(116, "span");
                    builder.AddAttribute(117, "class", "text-muted fs-8 ms-2");
                    builder.AddContent(118, cell.Hint);
                    builder.CloseElement();
                }
                // Continued marks a header repeated at the top of a later page for a section that
                // began on an earlier one, and adds the "(continued)" note.
                if (cell.Continued)
                {
                    builder.AddMarkupContent(119, "<span class=\"text-muted fs-9 ms-2\">(continued)</span>");
                }
                // The empty flex-grow div draws the rule that runs from the header text to the
                // row's right edge.
                builder.AddMarkupContent(120, "<div class=\"flex-grow-1 border-bottom ms-2\"></div>");
                builder.CloseElement();
            }
            else
            {
                // A cell without a header must carry a button; .Value on an empty nullable throws
                // InvalidOperationException, so CurrentPageCells has to keep that pairing.
                InteropMenuInfo btn = cell.Button.Value;
                builder.OpenElement(121, "button");
                // IsSelected keeps a chosen size or crust lit with pos-menu-btn-selected. The
                // stylesheet outlines it in blue in both the classic and modern looks.
                builder.AddAttribute(122, "class", "pos-menu-btn " + (IsSelected(btn) ? "pos-menu-btn-selected" : ""));
                builder.AddAttribute(123, "style", ButtonStyle(btn));
                // btn is declared inside the loop body, so each button's lambda keeps its own
                // copy. OnButtonClick is awaited through ClickAsync.
                builder.AddAttribute(124, "onclick", ClickAsync(() => OnButtonClick(btn)));
                builder.OpenElement(125, "span");
                builder.AddAttribute(126, "class", "btn-caption");
                builder.AddContent(127, CleanCaption(btn.Caption));
                builder.CloseElement();
                // A price shows only on item buttons with a positive price. The "C" format uses
                // the current culture, so 12.5 reads "$12.50" under en-US, and a zero-priced item
                // shows no price at all.
                if (btn.IsItem && btn.Price > 0d)
                {
                    builder.OpenElement(128, "span");
                    builder.AddAttribute(129, "class", "btn-price");
                    builder.AddContent(130, btn.Price.ToString("C"));
                    builder.CloseElement();
                }
                // Submenu buttons get a chevron so they read as navigation rather than something
                // that is rung up.
                if (btn.IsSubMenu)
                {
                    builder.AddMarkupContent(131, "<span class=\"btn-icon\"><i class=\"fa-solid fa-chevron-right\"></i></span>");
                }
                builder.CloseElement();
            }
        }
        // Closes the grid. The empty-menu message, pager, status line and future banner below are
        // siblings of it inside the card body.
        builder.CloseElement();
        // Checks _buttons, not the current page's cells, and the empty grid is still emitted above
        // the message.
        if (!_buttons.Any())
        {
            builder.AddMarkupContent(132, "<div class=\"text-center text-muted py-5\">No menu buttons found.</div>");
        }
        // The pager appears only when there are at least two pages. According to the stylesheet it
        // has a fixed 72px height so that its appearance doesn't change the space the page count
        // was measured against.
        if (_pageCount > 1)
        {
            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "pos-menu-pager");
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "class", "pos-page-btn");
            // Blazor omits a boolean attribute whose value is false, so Previous is disabled only
            // on the first page.
            builder.AddAttribute(137, "disabled", _page == 0);
            builder.AddAttribute(138, "onclick", Click(PrevPage));
            builder.AddMarkupContent(139, "<i class=\"fa-solid fa-chevron-left me-2\"></i> Previous\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                        ");
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "pos-page-count");
            builder.AddMarkupContent(143, "\r\n                            Page ");
            // _page is zero-based and shown one-based: _page 0 of 3 pages reads "Page 1 of 3".
            builder.AddContent(144, _page + 1);
            builder.AddContent(145, " of ");
            builder.AddContent(146, _pageCount);
            builder.CloseElement();
            builder.AddMarkupContent(147, "\r\n                        ");
            builder.OpenElement(148, "button");
            builder.AddAttribute(149, "class", "pos-page-btn");
            // More is disabled on the last page. With _pageCount = 3, _page = 2 satisfies 2 >= 2,
            // and the label reads "Page 3 of 3".
            builder.AddAttribute(150, "disabled", _page >= _pageCount - 1);
            builder.AddAttribute(151, "onclick", Click(NextPage));
            builder.AddMarkupContent(152, "\r\n                            More <i class=\"fa-solid fa-chevron-right ms-2\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }
        // The status line appears only for a non-empty _statusMessage. _statusClass supplies the
        // alert colour, so the two fields are set together.
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "alert " + _statusClass + " mt-2 mb-0 py-2 d-flex align-items-center");
            builder.AddMarkupContent(155, "<i class=\"fa-solid fa-circle-info me-2\"></i> ");
            builder.AddContent(156, _statusMessage);
            builder.CloseElement();
        }
        // The future-order banner needs a value in _futureAttention and no dismissal. The pattern
        // binds it once, and its Item2 decides the colour: any positive Item2 makes the alert and
        // its button red, otherwise both are amber. The text comes from FutureAttentionText.
        if (_futureAttention is { } attention && !_futureBannerDismissed)
        {
            builder.OpenElement(157, "div");
            builder.AddAttribute(158, "class", "alert " + (attention.Item2 > 0 ? "alert-danger" : "alert-warning") + " mt-2 mb-0 py-2 d-flex align-items-center gap-2");
            builder.AddMarkupContent(159, "<i class=\"fa-solid fa-calendar-check\"></i>\r\n                        ");
            builder.OpenElement(160, "span");
            builder.AddAttribute(161, "class", "flex-grow-1");
            builder.AddContent(162, FutureAttentionText(attention));
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n                        ");
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "class", "btn btn-sm " + (attention.Item2 > 0 ? "btn-danger" : "btn-warning"));
            // The button navigates to the /FutureOrders page rather than opening a dialog here.
            builder.AddAttribute(166, "onclick", Click(() => Navigation.NavigateTo("/FutureOrders")));
            builder.AddContent(167, "Future Orders");
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n                        ");
            builder.OpenElement(169, "button");
            builder.AddAttribute(170, "type", "button");
            builder.AddAttribute(171, "class", "btn-close");
            builder.AddAttribute(172, "title", "Hide for now");
            // Hiding only sets _futureBannerDismissed. Nothing in this render clears it again.
            builder.AddAttribute(173, "onclick", Click(() => _futureBannerDismissed = true));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the card body, the card and the menu column, in that order, matching the three
        // elements opened at the start of the menu side.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ---- the ticket side ----
        builder.AddMarkupContent(174, "\r\n\r\n    ");
        // The ticket panel is a fixed-width column (360px, then 300px at 1400px and below, 260px
        // at 1150px and below). On a phone it becomes a fixed full-screen layer that shows only
        // while _ticketOpen is set.
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "pos-ticket-panel");
        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "card h-100 d-flex flex-column");
        builder.OpenElement(179, "div");
        builder.AddAttribute(180, "class", "card-header border-0 pt-4 pb-2");
        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "card-title d-flex align-items-center gap-2");
        builder.OpenElement(183, "button");
        builder.AddAttribute(184, "class", "btn btn-sm btn-light pos-phone-back");
        // The arrow only clears _ticketOpen. .pos-phone-back is hidden except in the phone media
        // query, where it returns the operator to the menu.
        builder.AddAttribute(185, "onclick", Click(() => _ticketOpen = false));
        builder.AddAttribute(186, "title", "Back to the menu");
        builder.AddMarkupContent(187, "<i class=\"fa-solid fa-arrow-left\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(188, "\r\n                    <i class=\"fa-solid fa-receipt text-primary\"></i>\r\n                    ");
        builder.OpenElement(189, "span");
        builder.AddAttribute(190, "class", "fw-bold fs-5");
        // The header reads "Ticket #N" when a ticket is loaded and "No Ticket" otherwise.
        if (_ticket.HasValue)
        {
            builder.OpenElement(191, "span");
            builder.AddContent(192, "Ticket #");
            builder.AddContent(193, _ticket.Value.TicketNumber);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(194, "<span>No Ticket</span>");
        }
        builder.CloseElement();
        if (_ticket.HasValue)
        {
            builder.OpenElement(195, "button");
            builder.AddAttribute(196, "class", "btn btn-sm btn-light-info py-0 px-2 fs-8");
            // The occasion name is itself the button, and pressing it only raises the occasion
            // picker dialog further down.
            builder.AddAttribute(197, "onclick", Click(() => _showOccasionPicker = true));
            builder.AddAttribute(198, "title", "Change occasion");
            builder.AddContent(199, GetOccasionName(_ticket.Value.Occasion));
            builder.CloseElement();
            // The table badge shows only when the ticket has a non-empty TableNumber.
            if (!string.IsNullOrEmpty(_ticket.Value.TableNumber))
            {
                builder.OpenElement(200, "span");
                builder.AddAttribute(201, "class", "badge badge-light-success fs-8");
                builder.AddMarkupContent(202, "<i class=\"fa-solid fa-chair me-1\"></i>Table ");
                builder.AddContent(203, _ticket.Value.TableNumber);
                builder.CloseElement();
            }
            // Move/Seat needs tables enabled, an editable ticket and a staffed register. The
            // ticket must also be seated already or have a dine-in occasion, so a seated carry-out
            // ticket can still be moved, but an unseated one is never offered a seat.
            if (_tablesEnabled && editable && !Session.IsSelfCheckout
                && (!string.IsNullOrEmpty(_ticket.Value.TableNumber) || IsDineIn(_ticket.Value.Occasion)))
            {
                // seated chooses between the two wordings: "Move" and a move title for a ticket
                // that has a table, "Seat" for one that doesn't yet.
                bool seated = !string.IsNullOrEmpty(_ticket.Value.TableNumber);
                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "class", "btn btn-sm btn-light py-0 px-2 fs-8");
                builder.AddAttribute(206, "onclick", Click(MoveTable));
                builder.AddAttribute(207, "title", seated ? "Move this ticket to another table" : "Seat this ticket at a table");
                builder.AddMarkupContent(208, "<i class=\"fa-solid fa-right-left me-1\"></i>");
                builder.AddContent(209, seated ? "Move" : "Seat");
                builder.CloseElement();
            }
            // The Seat badge appears from seat 2 on, so a single-diner ticket stays uncluttered.
            if (_seatNo > 1)
            {
                builder.OpenElement(210, "span");
                builder.AddAttribute(211, "class", "badge badge-light-primary fs-8");
                builder.AddContent(212, "Seat ");
                builder.AddContent(213, _seatNo);
                builder.CloseElement();
            }
            // The course selector needs courses enabled, an editable ticket and a staffed
            // register. It sets the course the next dish is rung on.
            if (_coursesEnabled && editable && !Session.IsSelfCheckout)
            {
                builder.OpenElement(214, "span");
                builder.AddAttribute(215, "class", "d-inline-flex align-items-center gap-1");
                builder.AddAttribute(216, "title", "The course the next dish goes on");
                builder.AddMarkupContent(217, "<span class=\"fs-8 text-muted\">Course</span>");
                // Five buttons, courses 0 to 4. The edit dialog further down allows up to 9.
                for (int o = 0; o <= 4; o++)
                {
                    // The copy is required: a for-loop variable is shared across iterations, so
                    // capturing o directly would leave every button calling SetCourse(5) after the
                    // loop ends.
                    int course = o;
                    builder.OpenElement(218, "button");
                    // The button equal to CurrentCourse is highlighted.
                    builder.AddAttribute(219, "class", "btn btn-sm py-0 px-2 fs-8 " + (CurrentCourse == course ? "btn-info" : "btn-light"));
                    builder.AddAttribute(220, "onclick", Click(() => SetCourse(course)));
                    // Course 0, no course, is labelled with a dash, matching the edit dialog's "0
                    // for none".
                    builder.AddContent(221, course == 0 ? "–" : course.ToString());
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        // Closes the card title, then the card header.
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(222, "\r\n\r\n\r\n            ");
        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "card-body pt-0 flex-grow-1");
        // Only the card body scrolls vertically, so the header above and the totals footer below
        // stay in place on a desktop-sized screen.
        builder.AddAttribute(225, "style", "overflow-y: auto;");
        // The parked alert appears whenever any ticket is parked, loaded ticket or not. View
        // raises the parked-tickets dialog.
        if (_parkedTickets.Any())
        {
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "alert alert-warning py-2 mb-3 d-flex align-items-center justify-content-between");
            builder.OpenElement(228, "span");
            builder.AddMarkupContent(229, "<i class=\"fa-solid fa-pause me-1\"></i> ");
            builder.AddContent(230, _parkedTickets.Count);
            builder.AddContent(231, " parked ticket(s)");
            builder.CloseElement();
            builder.AddMarkupContent(232, "\r\n                        ");
            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "class", "btn btn-sm btn-warning");
            builder.AddAttribute(235, "onclick", Click(() => _showParked = true));
            builder.AddContent(236, "View");
            builder.CloseElement();
            builder.CloseElement();
        }
        // The body has three states: no ticket, a ticket with no lines at all, and the line list.
        if (!_ticket.HasValue)
        {
            // With _showOccasions set, the occasion can be chosen before any ticket exists, and
            // the menu pick then starts the ticket.
            if (_showOccasions)
            {
                builder.OpenElement(237, "div");
                builder.AddAttribute(238, "class", "text-center py-4");
                builder.AddMarkupContent(239, "<p class=\"text-muted mb-3\">Select dining occasion:</p>\r\n                            ");
                builder.OpenElement(240, "div");
                builder.AddAttribute(241, "class", "d-flex flex-wrap gap-2 justify-content-center");
                foreach (InteropOccasionInfo oc in _occasions)
                {
                    builder.OpenElement(242, "button");
                    builder.AddAttribute(243, "class", "btn " + (oc.OccasionId == _selectedOccasion ? "btn-primary" : "btn-light") + " btn-sm");
                    // The choice only sets _selectedOccasion. Starting the ticket is left to the
                    // first menu pick, as the hint below the buttons says.
                    builder.AddAttribute(244, "onclick", Click(() => _selectedOccasion = oc.OccasionId));
                    builder.AddContent(245, oc.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(246, "\r\n                            ");
                builder.AddMarkupContent(247, "<p class=\"text-muted mt-3 fs-8\">Then pick from the menu to start a ticket.</p>");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(248, "<div class=\"text-center text-muted py-5\">\r\n                            Pick from the menu to start a ticket.\r\n                        </div>");
            }
        }
        else if (!hasItems)
        {
            // Because hasItems counts voided lines too, this message means the ticket has no lines
            // whatsoever.
            builder.AddMarkupContent(249, "<div class=\"text-center text-muted py-5\">\r\n                        No items yet. Pick from the menu.\r\n                    </div>");
        }
        else
        {
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "d-flex flex-column gap-1");
            // TicketShowsSeats is read once per render. When it is true, seat dividers replace the
            // per-line "Seat: N" text.
            bool showSeats = TicketShowsSeats;
            // seat holds the seat of the last divider drawn. It starts at 0, so the first
            // top-level line on any seat from 1 up opens a divider.
            int seat = 0;
            // The lines come from TicketLinesInSeatOrder(). A divider is emitted each time the
            // seat changes, so lines of one seat must arrive together for each seat to get a
            // single divider.
            foreach (InteropItemInfo item in TicketLinesInSeatOrder())
            {
                // Only top-level lines (ItemParent <= 0) can open a divider, so a topping stays
                // under its parent's header. With top-level seats 1, 1, 2 the list reads "Seat 1",
                // line, line, "Seat 2", line.
                if (showSeats && item.ItemParent <= 0 && SeatOf(item) != seat)
                {
                    seat = SeatOf(item);
                    builder.OpenElement(252, "div");
                    builder.AddAttribute(253, "class", "pos-seat-divider");
                    builder.AddMarkupContent(254, "<i class=\"fa-solid fa-user me-1\"></i>Seat ");
                    builder.AddContent(255, seat);
                    builder.CloseElement();
                }
                // A line counts as unsent when it is neither voided nor sent to the kitchen. This
                // drives the highlight, the HELD/UNSENT badge and whether Remove is offered.
                bool unsent = item.Voided == 0 && item.SentToKitchen == 0;
                builder.OpenElement(256, "div");
                // Voided wins over unsent: a voided line is faded, an unsent one gets the amber
                // background, and a sent one gets neither.
                builder.AddAttribute(257, "class", "pos-ticket-line d-flex flex-wrap align-items-center justify-content-between py-2 border-bottom " + (item.Voided != 0 ? "opacity-50" : unsent ? "bg-light-warning rounded px-2" : ""));
                builder.OpenElement(258, "div");
                builder.AddAttribute(259, "class", "d-flex flex-column me-2");
                builder.AddAttribute(260, "style", "flex: 1 1 130px; min-width: 0;");
                builder.OpenElement(261, "span");
                builder.AddAttribute(262, "class", "fw-semibold text-truncate " + (item.Voided != 0 ? "text-decoration-line-through" : ""));
                // A missing or empty description falls back to "Item #N" using the item number.
                builder.AddContent(263, string.IsNullOrEmpty(item.Description) ? $"Item #{item.ItemNumber}" : item.Description);
                builder.CloseElement();
                builder.AddMarkupContent(264, "\r\n                                    ");
                builder.OpenElement(265, "span");
                builder.AddAttribute(266, "class", "text-muted fs-8");
                // The status badge is exclusive: VOID for voided lines, otherwise HELD or UNSENT
                // for unsent ones, and nothing once a line has been sent.
                if (item.Voided != 0)
                {
                    builder.AddMarkupContent(267, "<span class=\"badge badge-light-danger fs-9 me-1\">VOID</span>");
                }
                else if (unsent)
                {
                    // IsHeld separates unsent lines that wait for their course to be fired from
                    // ones that simply haven't been sent yet.
                    if (IsHeld(item))
                    {
                        builder.AddMarkupContent(268, "<span class=\"badge badge-light-info fs-9 me-1\" title=\"Held: it goes to the kitchen when its course is fired\">HELD</span>");
                    }
                    else
                    {
                        builder.AddMarkupContent(269, "<span class=\"badge badge-light-warning fs-9 me-1\" title=\"Not yet sent to the kitchen\">UNSENT</span>");
                    }
                }
                // The course badge appears only on live top-level lines with a positive course, so
                // toppings and course-0 lines carry none.
                if (item.Voided == 0 && item.ItemParent <= 0 && CourseOf(item) > 0)
                {
                    builder.OpenElement(270, "span");
                    builder.AddAttribute(271, "class", "badge badge-light-info fs-9 me-1");
                    builder.AddContent(272, "Course ");
                    builder.AddContent(273, CourseOf(item));
                    builder.CloseElement();
                }
                builder.AddContent(274, "                                        Qty: ");
                builder.AddContent(275, item.Quantity);
                builder.AddContent(276, " · Payer: ");
                builder.AddContent(277, item.Payer);
                // The seat text is dropped when dividers are shown, because the divider above
                // already states it.
                builder.AddContent(278, showSeats ? "" : $" · Seat: {item.SeatNumber}");
                builder.CloseElement();
                // Comments are filtered from the whole _comments list for every line, so each
                // render scans it once per ticket line.
                foreach (InteropCommentInfo comment in _comments.Where(c => c.ItemId == item.ItemId))
                {
                    builder.OpenElement(279, "span");
                    builder.AddAttribute(280, "class", "text-warning fs-8");
                    builder.AddMarkupContent(281, "<i class=\"fa-solid fa-comment-dots me-1\"></i>");
                    builder.AddContent(282, comment.Text);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(283, "\r\n                                ");
                builder.OpenElement(284, "div");
                builder.AddAttribute(285, "class", "d-flex align-items-center gap-1 flex-shrink-0 ms-auto");
                builder.OpenElement(286, "span");
                builder.AddAttribute(287, "class", "fw-bold text-nowrap me-1");
                // The amount on the right is the line's own SubTotal in current-culture currency.
                builder.AddContent(288, item.SubTotal.ToString("C"));
                builder.CloseElement();
                // The note, edit, void and remove buttons appear only on live lines of an unpaid
                // ticket. The check uses IsPaid alone, not editable.
                if (item.Voided == 0 && !_ticket.Value.IsPaid)
                {
                    builder.OpenElement(289, "button");
                    builder.AddAttribute(290, "class", "btn btn-sm btn-icon btn-light-info");
                    builder.AddAttribute(291, "style", "width:26px;height:26px;");
                    builder.AddAttribute(292, "title", "Add instruction");
                    builder.AddAttribute(293, "onclick", Click(() => OpenNote(item)));
                    builder.AddMarkupContent(294, "<i class=\"fa-solid fa-comment-dots fs-9\"></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(295, "\r\n                                        ");
                    builder.OpenElement(296, "button");
                    builder.AddAttribute(297, "class", "btn btn-sm btn-icon btn-light");
                    builder.AddAttribute(298, "style", "width:26px;height:26px;");
                    builder.AddAttribute(299, "title", "Edit");
                    builder.AddAttribute(300, "onclick", Click(() => OpenEditItem(item)));
                    builder.AddMarkupContent(301, "<i class=\"fa-solid fa-pen fs-9\"></i>");
                    builder.CloseElement();
                    // Voiding a single line is hidden on self-checkout registers, while notes and
                    // edits stay available.
                    if (!Session.IsSelfCheckout)
                    {
                        builder.OpenElement(302, "button");
                        builder.AddAttribute(303, "class", "btn btn-sm btn-icon btn-light-warning");
                        builder.AddAttribute(304, "style", "width:26px;height:26px;");
                        builder.AddAttribute(305, "title", "Void");
                        builder.AddAttribute(306, "onclick", Click(() => VoidItem(item)));
                        builder.AddMarkupContent(307, "<i class=\"fa-solid fa-ban fs-9\"></i>");
                        builder.CloseElement();
                    }
                    // Remove is offered only while the line hasn't reached the kitchen. After that
                    // only Void is left.
                    if (item.SentToKitchen == 0)
                    {
                        builder.OpenElement(308, "button");
                        builder.AddAttribute(309, "class", "btn btn-sm btn-icon btn-light-danger");
                        builder.AddAttribute(310, "style", "width:26px;height:26px;");
                        builder.AddAttribute(311, "title", "Remove");
                        builder.AddAttribute(312, "onclick", Click(() => RemoveItem(item)));
                        builder.AddMarkupContent(313, "<i class=\"fa-solid fa-xmark fs-9\"></i>");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            // After the lines, a "ringing" divider announces the seat now being rung when _seatNo
            // is past the last seat that has lines. With lines on seats 1 and 2 and _seatNo = 3 it
            // reads "Seat 3 · ringing". It is drawn only in the list branch.
            if (showSeats && _seatNo > seat)
            {
                builder.OpenElement(314, "div");
                builder.AddAttribute(315, "class", "pos-seat-divider pos-seat-ringing");
                builder.AddMarkupContent(316, "<i class=\"fa-solid fa-user me-1\"></i>Seat ");
                builder.AddContent(317, _seatNo);
                builder.AddContent(318, " · ringing");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The totals footer is outside the scrolling body, so it stays visible while the lines
        // scroll.
        if (_ticket.HasValue)
        {
            builder.OpenElement(319, "div");
            builder.AddAttribute(320, "class", "card-footer border-top pt-3 pb-3");
            builder.OpenElement(321, "div");
            builder.AddAttribute(322, "class", "d-flex justify-content-between mb-1");
            builder.AddMarkupContent(323, "<span class=\"text-muted fs-7\">Subtotal</span>\r\n                        ");
            builder.OpenElement(324, "span");
            builder.AddAttribute(325, "class", "fw-semibold");
            builder.AddContent(326, _ticket.Value.SubTotal.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(327, "\r\n                    ");
            builder.OpenElement(328, "div");
            builder.AddAttribute(329, "class", "d-flex justify-content-between mb-1");
            builder.AddMarkupContent(330, "<span class=\"text-muted fs-7\">Tax</span>\r\n                        ");
            builder.OpenElement(331, "span");
            builder.AddAttribute(332, "class", "fw-semibold");
            builder.AddContent(333, _ticket.Value.Tax.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            // The discounts row appears only for a positive TotalDiscounts and is shown with a
            // leading minus sign.
            if (_ticket.Value.TotalDiscounts > 0d)
            {
                builder.OpenElement(334, "div");
                builder.AddAttribute(335, "class", "d-flex justify-content-between mb-1");
                builder.AddMarkupContent(336, "<span class=\"text-muted fs-7\">Discounts</span>\r\n                            ");
                builder.OpenElement(337, "span");
                builder.AddAttribute(338, "class", "fw-semibold text-danger");
                builder.AddContent(339, "-");
                builder.AddContent(340, _ticket.Value.TotalDiscounts.ToString("C"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // The separator and Total row follow Subtotal, Tax and any Discounts. The figures are
            // read from _ticket and not recomputed here.
            builder.AddMarkupContent(341, "<div class=\"separator my-2\"></div>\r\n                    ");
            builder.OpenElement(342, "div");
            builder.AddAttribute(343, "class", "d-flex justify-content-between");
            builder.AddMarkupContent(344, "<span class=\"fw-bold fs-5\">Total</span>\r\n                        ");
            builder.OpenElement(345, "span");
            builder.AddAttribute(346, "class", "fw-bold fs-5 text-primary");
            builder.AddContent(347, _ticket.Value.Total.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ---- the action bar ----
        builder.AddMarkupContent(348, "\r\n\r\n");
        // The action bar's height is --pos-action-bar-h, the same property the screen's height
        // subtracts. The stylesheet hides the bar below 768px.
        builder.OpenElement(349, "div");
        builder.AddAttribute(350, "class", "pos-action-bar");
        builder.OpenElement(351, "button");
        builder.AddAttribute(352, "class", "btn btn-light-warning pos-action");
        // New is always enabled, ticket or not.
        builder.AddAttribute(353, "onclick", Click(NewTicket));
        builder.AddMarkupContent(354, "<i class=\"fa-solid fa-plus\"></i>");
        builder.AddMarkupContent(355, "<span>New</span>");
        builder.CloseElement();
        builder.AddMarkupContent(356, "\r\n    ");
        builder.OpenElement(357, "button");
        builder.AddAttribute(358, "class", "btn btn-light pos-action");
        // Split needs an editable ticket that has lines.
        builder.AddAttribute(359, "disabled", !editable || !hasItems);
        builder.AddAttribute(360, "onclick", Click(OpenSplit));
        builder.AddMarkupContent(361, "<i class=\"fa-solid fa-scissors\"></i>");
        builder.AddMarkupContent(362, "<span>Split</span>");
        builder.CloseElement();
        // Discounts are hidden on self-checkout registers.
        if (!Session.IsSelfCheckout)
        {
            builder.OpenElement(363, "button");
            builder.AddAttribute(364, "class", "btn btn-light-info pos-action");
            // Disc needs an editable ticket that has lines.
            builder.AddAttribute(365, "disabled", !editable || !hasItems);
            builder.AddAttribute(366, "onclick", Click(OpenDiscounts));
            builder.AddMarkupContent(367, "<i class=\"fa-solid fa-percent\"></i>");
            builder.AddMarkupContent(368, "<span>Disc</span>");
            builder.CloseElement();
        }
        builder.OpenElement(369, "button");
        builder.AddAttribute(370, "class", "btn btn-light pos-action");
        // Combine needs only an editable ticket, not lines, because lines can come from the ticket
        // merged in.
        builder.AddAttribute(371, "disabled", !editable);
        builder.AddAttribute(372, "onclick", Click(OpenCombine));
        builder.AddMarkupContent(373, "<i class=\"fa-solid fa-object-group\"></i>");
        builder.AddMarkupContent(374, "<span>Combine</span>");
        builder.CloseElement();
        // Park appears only when _showParkButton is set, and needs an editable ticket with lines.
        if (_showParkButton)
        {
            builder.OpenElement(375, "button");
            builder.AddAttribute(376, "class", "btn btn-light-warning pos-action");
            builder.AddAttribute(377, "disabled", !editable || !hasItems);
            builder.AddAttribute(378, "onclick", Click(ParkCurrentTicket));
            builder.AddMarkupContent(379, "<i class=\"fa-solid fa-pause\"></i>");
            builder.AddMarkupContent(380, "<span>Park</span>");
            builder.CloseElement();
        }
        if (_tabsEnabled && !Session.IsSelfCheckout)
        {
            // CurrentTab is read once into a local, so the colour and the caption come from the
            // same value.
            InteropTabInfo? currentTab = CurrentTab;
            builder.OpenElement(381, "button");
            // The Tab button turns solid, and shows TabLabel instead of "Tab", once the ticket has
            // a tab.
            builder.AddAttribute(382, "class", "btn " + (currentTab.HasValue ? "btn-info" : "btn-light-info") + " pos-action");
            builder.AddAttribute(383, "disabled", !editable);
            builder.AddAttribute(384, "onclick", Click(OpenTabDialog));
            builder.AddMarkupContent(385, "<i class=\"fa-solid fa-martini-glass\"></i>");
            builder.OpenElement(386, "span");
            builder.AddContent(387, currentTab.HasValue ? TabLabel(currentTab.Value) : "Tab");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(388, "button");
        // Send turns solid when DueCount is positive, as a cue that something is waiting for the
        // kitchen.
        builder.AddAttribute(389, "class", "btn " + (DueCount > 0 ? "btn-primary" : "btn-light-primary") + " pos-action");
        // Send is disabled with no ticket, a voided ticket, a send already under way, or nothing
        // due. A paid ticket isn't excluded. For example, _sendingToKitchen true disables it even
        // when DueCount is 5.
        builder.AddAttribute(390, "disabled", !(_ticket is { IsVoided: false } && !_sendingToKitchen) || DueCount == 0);
        builder.AddAttribute(391, "onclick", ClickAsync(SendToKitchen));
        // While the send is in progress the utensils icon is replaced by a spinner.
        if (_sendingToKitchen)
        {
            builder.AddMarkupContent(392, "<span class=\"spinner-border spinner-border-sm\"></span>");
        }
        else
        {
            builder.AddMarkupContent(393, "<i class=\"fa-solid fa-utensils\"></i>");
        }
        builder.OpenElement(394, "span");
        builder.AddContent(395, "Send");
        // The count is appended only when something is due: "Send (3)", or plain "Send" at 0.
        builder.AddContent(396, DueCount > 0 ? $" ({DueCount})" : "");
        builder.CloseElement();
        builder.CloseElement();
        // Fire appears with courses enabled, a loaded ticket, and a held course reported by
        // NextHeldCourse. The pattern binds that value once for the title, the handler and the
        // label.
        if (_coursesEnabled && _ticket.HasValue && NextHeldCourse is { } heldCourse)
        {
            builder.OpenElement(397, "button");
            builder.AddAttribute(398, "class", "btn btn-info pos-action");
            builder.AddAttribute(399, "disabled", _sendingToKitchen || _ticket.Value.IsVoided);
            builder.AddAttribute(400, "title", "Send course " + heldCourse.Course.ToString() + " to the kitchen now");
            // The handler captures the pattern variable heldCourse, so it fires the course that
            // was shown, even if a later render would report another.
            builder.AddAttribute(401, "onclick", ClickAsync(() => FireCourseAsync(heldCourse.Course)));
            builder.AddMarkupContent(402, "<i class=\"fa-solid fa-fire\"></i>");
            builder.OpenElement(403, "span");
            builder.AddContent(404, "Fire ");
            // The label reads "Fire 2 (3)": the course number, then its unsent count.
            builder.AddContent(405, heldCourse.Course);
            builder.AddContent(406, " (");
            builder.AddContent(407, heldCourse.UnsentCount);
            builder.AddContent(408, ")");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(409, "button");
        builder.AddAttribute(410, "class", "btn btn-light-success pos-action");
        // Print is disabled without lines, which also covers the no-ticket case because hasItems
        // is then false.
        builder.AddAttribute(411, "disabled", !hasItems);
        builder.AddAttribute(412, "onclick", Click(OpenReceipt));
        builder.AddMarkupContent(413, "<i class=\"fa-solid fa-print\"></i>");
        builder.AddMarkupContent(414, "<span>Print</span>");
        builder.CloseElement();
        // Pay appears only when _canTender is set. The stylesheet makes it twice the width of the
        // other actions.
        if (_canTender)
        {
            builder.OpenElement(415, "button");
            builder.AddAttribute(416, "class", "btn btn-primary pos-action pos-action-pay");
            builder.AddAttribute(417, "disabled", !editable || !hasItems);
            builder.AddAttribute(418, "onclick", Click(OpenTender));
            builder.AddMarkupContent(419, "<i class=\"fa-solid fa-credit-card\"></i>\r\n            ");
            builder.OpenElement(420, "span");
            builder.AddContent(421, "Pay");
            // The total is appended only with a ticket and lines, so the button reads "Pay $24.18"
            // or just "Pay".
            builder.AddContent(422, !_ticket.HasValue || !hasItems ? "" : $" {_ticket.Value.Total:C}");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- the phone bar ----
        builder.AddMarkupContent(423, "\r\n\r\n");
        // The phone bar is hidden except below 768px, where it replaces the action bar along the
        // bottom edge.
        builder.OpenElement(424, "div");
        builder.AddAttribute(425, "class", "pos-phone-bar");
        builder.OpenElement(426, "button");
        builder.AddAttribute(427, "class", "pos-phone-bar-main");
        // The main area flips _ticketOpen, which moves the phone view between the menu and the
        // ticket panel.
        builder.AddAttribute(428, "onclick", Click(() => _ticketOpen = !_ticketOpen));
        builder.OpenElement(429, "i");
        // The icon shows where the tap will take the operator: the grid icon while the ticket is
        // open, the receipt icon while the menu is.
        builder.AddAttribute(430, "class", "fa-solid " + (_ticketOpen ? "fa-grip" : "fa-receipt"));
        builder.CloseElement();
        if (_ticket.HasValue)
        {
            // The phone count skips voided lines. A ticket of three lines with one voided reads
            // "#N · 2 items".
            int itemCount = _ticketItems.Count(i => i.Voided == 0);
            builder.OpenElement(431, "span");
            builder.AddContent(432, "#");
            builder.AddContent(433, _ticket.Value.TicketNumber);
            builder.AddContent(434, " · ");
            builder.AddContent(435, itemCount);
            builder.AddContent(436, " item");
            builder.AddContent(437, itemCount == 1 ? "" : "s");
            builder.CloseElement();
            builder.AddMarkupContent(438, "\r\n            ");
            builder.OpenElement(439, "b");
            builder.AddContent(440, _ticket.Value.Total.ToString("C"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(441, "span");
            // With no ticket the caption still reflects the panel state, because the operator can
            // open an empty ticket panel.
            builder.AddContent(442, _ticketOpen ? "Back to menu" : "No ticket");
            builder.CloseElement();
        }
        builder.CloseElement();
        // The phone Pay button appears only while the menu is showing (_ticketOpen false). It
        // needs a ticket and tendering, and is disabled under the same rule as the bar's Pay.
        if (_ticket.HasValue && _canTender && !_ticketOpen)
        {
            builder.OpenElement(443, "button");
            builder.AddAttribute(444, "class", "btn btn-primary pos-phone-bar-pay");
            builder.AddAttribute(445, "disabled", !editable || !hasItems);
            builder.AddAttribute(446, "onclick", Click(OpenTender));
            builder.AddMarkupContent(447, "<i class=\"fa-solid fa-credit-card me-1\"></i> Pay\r\n        ");
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---- tab dialog ----
        if (_showTab && _ticket.HasValue)
        {
            // The tab is copied once from _tab, so every branch of the dialog tests the same
            // value. No tab means "Open a tab", a tab with a hold shows the charge controls, and a
            // tab without one shows the hold controls.
            InteropTabInfo? tab = _tab;
            builder.OpenElement(448, "div");
            // Bootstrap's shown-modal classes plus an inline backdrop colour draw the dialog
            // without any modal script. It exists only while _showTab is set and a ticket is
            // loaded.
            builder.AddAttribute(449, "class", "modal fade show d-block");
            builder.AddAttribute(450, "tabindex", "-1");
            builder.AddAttribute(451, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(452, "div");
            builder.AddAttribute(453, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.OpenElement(454, "div");
            builder.AddAttribute(455, "class", "modal-content");
            builder.OpenElement(456, "div");
            builder.AddAttribute(457, "class", "modal-header");
            builder.OpenElement(458, "h5");
            builder.AddAttribute(459, "class", "modal-title");
            builder.AddMarkupContent(460, "<i class=\"fa-solid fa-martini-glass me-2\"></i>");
            // The title reads "Open a tab" before a tab exists and "Tab" after, followed by the
            // ticket number.
            builder.AddContent(461, !tab.HasValue ? "Open a tab" : "Tab");
            builder.AddContent(462, " · Ticket #");
            builder.AddContent(463, _ticket.Value.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(464, "\r\n                    ");
            builder.OpenElement(465, "button");
            builder.AddAttribute(466, "type", "button");
            builder.AddAttribute(467, "class", "btn-close");
            builder.AddAttribute(468, "onclick", Click(CloseTabDialog));
            // The header close is disabled while _tabBusy is set, so the dialog can't be dismissed
            // in the middle of a terminal operation.
            builder.AddAttribute(469, "disabled", _tabBusy);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(470, "\r\n                ");
            builder.OpenElement(471, "div");
            builder.AddAttribute(472, "class", "modal-body");
            builder.AddMarkupContent(473, "<label class=\"form-label fw-bold fs-7\">Name on the tab</label>\r\n                    ");
            builder.OpenElement(474, "div");
            builder.AddAttribute(475, "class", "input-group mb-3");
            builder.OpenElement(476, "input");
            builder.AddAttribute(477, "type", "text");
            builder.AddAttribute(478, "class", "form-control");
            // maxlength is enforced by the browser and caps the typed name at 60 characters.
            builder.AddAttribute(479, "maxlength", "60");
            builder.AddAttribute(480, "placeholder", "Guest's name, or leave blank to use the card");
            builder.AddAttribute(481, "disabled", _tabBusy);
            builder.AddAttribute(482, "value", BindConverter.FormatValue(_tabName));
            // The name is bound on oninput, so _tabName changes on each keystroke and the Rename
            // button below appears or disappears as the operator types.
            builder.AddAttribute(483, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _tabName = value, _tabName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // Rename appears only for an existing tab whose trimmed name differs from the typed
            // one, with null treated as empty. Typing "Ana " over a tab named "Ana" shows no
            // button.
            if (tab is { } named && (_tabName ?? "").Trim() != (named.TabName ?? "").Trim())
            {
                builder.OpenElement(484, "button");
                builder.AddAttribute(485, "class", "btn btn-light-primary");
                builder.AddAttribute(486, "onclick", Click(TabRename));
                builder.AddAttribute(487, "disabled", _tabBusy);
                builder.AddContent(488, "Rename");
                builder.CloseElement();
            }
            builder.CloseElement();

            // With a card on hold, the dialog shows the hold, the running bill, an optional tip
            // and the ways to close the tab.
            if (tab is { HasHold: true } held)
            {
                // bill is the tab's BalanceDue, and tabTip is TabTip() computed once. The charge
                // label below uses tabTip, while the tip buttons compare against the raw _tabTip
                // field.
                double bill = held.BalanceDue;
                double tabTip = TabTip();
                builder.OpenElement(524, "div");
                builder.AddAttribute(525, "class", "bg-light rounded p-3 mb-3");
                builder.OpenElement(526, "div");
                builder.AddAttribute(527, "class", "d-flex justify-content-between");
                builder.AddMarkupContent(528, "<span class=\"text-muted\">Card on hold</span>");
                builder.OpenElement(529, "span");
                builder.AddAttribute(530, "class", "fw-bold");
                builder.AddContent(531, held.Card);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(532, "\r\n                            ");
                builder.OpenElement(533, "div");
                builder.AddAttribute(534, "class", "d-flex justify-content-between");
                builder.AddMarkupContent(535, "<span class=\"text-muted\">Held</span>");
                builder.OpenElement(536, "span");
                builder.AddContent(537, held.HoldAmount.ToString("C"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(538, "\r\n                            ");
                builder.OpenElement(539, "div");
                builder.AddAttribute(540, "class", "d-flex justify-content-between");
                builder.AddMarkupContent(541, "<span class=\"text-muted\">Bill so far</span>");
                builder.OpenElement(542, "span");
                builder.AddAttribute(543, "class", "fw-bold");
                builder.AddContent(544, bill.ToString("C"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // The half-cent tolerance keeps rounding noise from raising the warning. With a
                // 50.00 hold, a bill of 50.004 shows nothing, while 52.10 warns "$2.10 over".
                if (bill > held.HoldAmount + 0.005)
                {
                    builder.OpenElement(545, "div");
                    builder.AddAttribute(546, "class", "alert alert-warning py-2 fs-7");
                    builder.AddMarkupContent(547, "\r\n                                The bill is ");
                    builder.AddContent(548, (bill - held.HoldAmount).ToString("C"));
                    builder.AddMarkupContent(549, " over what was held. The card may refuse the full\r\n                                amount when the tab is closed; if it does, take the rest another way.\r\n                            ");
                    builder.CloseElement();
                }
                // The tip row appears unless _tipMode is "off", and only once the bill is
                // positive.
                if (_tipMode != "off" && bill > 0d)
                {
                    builder.OpenElement(550, "label");
                    builder.AddAttribute(551, "class", "form-label fw-bold fs-7");
                    builder.AddContent(552, "Tip ");
                    builder.OpenElement(553, "span");
                    builder.AddAttribute(554, "class", "text-muted fw-normal");
                    builder.AddContent(555, "on ");
                    // The base line states what the percentages apply to, TabTipBase(held), and
                    // whether _tipOnTotal includes tax.
                    builder.AddContent(556, TabTipBase(held).ToString("C"));
                    builder.AddContent(557, " ");
                    builder.AddContent(558, _tipOnTotal ? "with tax" : "before tax");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(559, "\r\n                            ");
                    builder.OpenElement(560, "div");
                    builder.AddAttribute(561, "class", "d-flex flex-wrap gap-2 mb-3 align-items-center");
                    builder.OpenElement(562, "button");
                    // "No tip" is lit for any _tabTip at or below zero.
                    builder.AddAttribute(563, "class", "btn btn-sm " + (_tabTip <= 0d ? "btn-primary" : "btn-light"));
                    builder.AddAttribute(564, "onclick", Click(() => _tabTip = 0d));
                    builder.AddAttribute(565, "disabled", _tabBusy);
                    builder.AddContent(566, "No tip");
                    builder.CloseElement();
                    foreach (int percent in _tipPresets)
                    {
                        // Each preset is suggested from the same base. suggested is declared
                        // inside the loop, so each button's lambda sets its own amount.
                        double suggested = TipPresets.Suggest(TabTipBase(held), percent);
                        builder.OpenElement(567, "button");
                        // A preset is lit when _tabTip lies within half a cent of it. Requiring
                        // suggested > 0 stops a zero suggestion from lighting up alongside "No
                        // tip".
                        builder.AddAttribute(568, "class", "btn btn-sm " + (suggested > 0d && Math.Abs(_tabTip - suggested) < 0.005 ? "btn-primary" : "btn-light"));
                        builder.AddAttribute(569, "onclick", Click(() => _tabTip = suggested));
                        builder.AddAttribute(570, "disabled", _tabBusy);
                        builder.AddContent(571, percent);
                        builder.AddContent(572, "% ");
                        builder.AddContent(573, suggested.ToString("C"));
                        builder.CloseElement();
                    }
                    builder.OpenElement(574, "div");
                    builder.AddAttribute(575, "class", "input-group input-group-sm");
                    builder.AddAttribute(576, "style", "width: 9rem");
                    builder.AddMarkupContent(577, "<span class=\"input-group-text\">$</span>\r\n                                    ");
                    builder.OpenElement(578, "input");
                    builder.AddAttribute(579, "type", "number");
                    builder.AddAttribute(580, "class", "form-control");
                    builder.AddAttribute(581, "step", "0.01");
                    builder.AddAttribute(582, "min", "0");
                    builder.AddAttribute(583, "placeholder", "Other");
                    builder.AddAttribute(584, "disabled", _tabBusy);
                    builder.AddAttribute(585, "value", BindConverter.FormatValue(_tabTip, CultureInfo.InvariantCulture));
                    // The custom tip is bound on oninput with the invariant culture, so the number
                    // input's dot-decimal value parses the same on every locale.
                    builder.AddAttribute(586, "oninput", EventCallback.Factory.CreateBinder(this, (double value) => _tabTip = value, _tabTip, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(587, "div");
                builder.AddAttribute(588, "class", "d-grid gap-2");
                builder.OpenElement(589, "button");
                builder.AddAttribute(590, "class", "btn btn-primary btn-lg");
                builder.AddAttribute(591, "onclick", ClickAsync(TabChargeAsync));
                // Closing the tab is disabled while busy, with nothing billed, or when this
                // register can't tender.
                builder.AddAttribute(592, "disabled", _tabBusy || bill <= 0d || !_canTender);
                builder.AddMarkupContent(593, "<i class=\"fa-solid fa-credit-card me-1\"></i>\r\n                                Close the tab: charge ");
                // The charge is bill plus tip, with the tip named only when positive. For a bill
                // of 40 and a tip of 6 it reads "charge $46.00 (tip $6.00)".
                builder.AddContent(594, (bill + tabTip).ToString("C"));
                builder.AddContent(595, tabTip > 0d ? $" (tip {tabTip:C})" : "");
                builder.CloseElement();
                // Release takes two presses. The first sets _tabConfirmRelease, which swaps the
                // button for this warning, and the second calls TabReleaseAsync(false).
                if (_tabConfirmRelease)
                {
                    builder.OpenElement(596, "div");
                    builder.AddAttribute(597, "class", "alert alert-warning py-2 fs-7 mb-0");
                    builder.AddMarkupContent(598, "\r\n                                    Release the hold on ");
                    builder.AddContent(599, held.Card);
                    builder.AddMarkupContent(600, "? The tab closes without charging the card, and the ticket stays open to be paid another way.\r\n                                    ");
                    builder.OpenElement(601, "div");
                    builder.AddAttribute(602, "class", "mt-2 d-flex gap-2");
                    builder.OpenElement(603, "button");
                    builder.AddAttribute(604, "class", "btn btn-sm btn-danger");
                    builder.AddAttribute(605, "onclick", ClickAsync(() => TabReleaseAsync(false)));
                    builder.AddAttribute(606, "disabled", _tabBusy);
                    builder.AddContent(607, "Yes, release it");
                    builder.CloseElement();
                    builder.AddMarkupContent(608, "\r\n                                        ");
                    builder.OpenElement(609, "button");
                    builder.AddAttribute(610, "class", "btn btn-sm btn-light");
                    // "No" only clears _tabConfirmRelease, which brings back the single release
                    // button.
                    builder.AddAttribute(611, "onclick", Click(() => _tabConfirmRelease = false));
                    builder.AddAttribute(612, "disabled", _tabBusy);
                    builder.AddContent(613, "No");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(614, "button");
                    builder.AddAttribute(615, "class", "btn btn-light-danger");
                    builder.AddAttribute(616, "onclick", Click(() => _tabConfirmRelease = true));
                    builder.AddAttribute(617, "disabled", _tabBusy);
                    builder.AddMarkupContent(618, "\r\n                                    The guest pays another way: release the hold\r\n                                ");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                // Without a hold, the dialog offers to place one, or explains that the terminal
                // can't hold cards.
                builder.AddMarkupContent(489, "<label class=\"form-label fw-bold fs-7\">Hold on the card</label>\r\n                        ");
                builder.OpenElement(490, "div");
                builder.AddAttribute(491, "class", "input-group mb-2");
                builder.AddMarkupContent(492, "<span class=\"input-group-text\">$</span>\r\n                            ");
                builder.OpenElement(493, "input");
                builder.AddAttribute(494, "type", "number");
                builder.AddAttribute(495, "class", "form-control");
                builder.AddAttribute(496, "step", "1");
                builder.AddAttribute(497, "min", "1");
                // The amount box is disabled while busy or when Tabs.CanHoldCards is false.
                builder.AddAttribute(498, "disabled", _tabBusy || !Tabs.CanHoldCards);
                builder.AddAttribute(499, "value", BindConverter.FormatValue(_tabHoldAmount, CultureInfo.InvariantCulture));
                // The hold amount is bound on onchange, so _tabHoldAmount updates when the field
                // is committed, not per keystroke. The Hold button's disabled state follows the
                // last committed value.
                builder.AddAttribute(500, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => _tabHoldAmount = value, _tabHoldAmount, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(501, "\r\n                            ");
                builder.OpenElement(502, "button");
                builder.AddAttribute(503, "class", "btn btn-primary");
                builder.AddAttribute(504, "onclick", ClickAsync(TabHoldCardAsync));
                // Hold a card is disabled while busy, without card-hold support, or for an amount
                // of zero or less.
                builder.AddAttribute(505, "disabled", _tabBusy || !Tabs.CanHoldCards || _tabHoldAmount <= 0d);
                builder.AddMarkupContent(506, "<i class=\"fa-solid fa-credit-card me-1\"></i> Hold a card\r\n                            ");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(507, "\r\n                        ");
                builder.OpenElement(508, "div");
                builder.AddAttribute(509, "class", "fs-8 text-muted mb-3");
                // The help line depends on Tabs.CanHoldCards: either the card is presented once
                // and charged at close, or the tab is by name only.
                builder.AddContent(510, Tabs.CanHoldCards ? "The guest presents the card on the terminal once. Nothing is charged until the tab is closed." : "This register's card terminal cannot hold a card, so a tab here is by name only.");
                builder.CloseElement();
                // With no tab yet, the operator can open a name-only tab. A name-only tab that
                // already exists gets a note and its own close button instead.
                if (!tab.HasValue)
                {
                    builder.OpenElement(511, "button");
                    builder.AddAttribute(512, "class", "btn btn-light");
                    builder.AddAttribute(513, "onclick", Click(TabOpenWithoutCard));
                    builder.AddAttribute(514, "disabled", _tabBusy);
                    builder.AddContent(515, "Open without a card");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(516, "div");
                    builder.AddAttribute(517, "class", "alert alert-secondary py-2 fs-7 mb-0");
                    builder.AddMarkupContent(518, "\r\n                                This tab has no card on it. When the guest settles, take payment with Pay.\r\n                                ");
                    builder.OpenElement(519, "button");
                    builder.AddAttribute(520, "class", "btn btn-sm btn-light-danger ms-2");
                    // A name-only tab is closed through the same TabReleaseAsync(false) path as
                    // releasing a hold.
                    builder.AddAttribute(521, "onclick", ClickAsync(() => TabReleaseAsync(false)));
                    builder.AddAttribute(522, "disabled", _tabBusy);
                    builder.AddContent(523, "Close the tab");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            if (!string.IsNullOrEmpty(_tabMessage))
            {
                builder.OpenElement(619, "div");
                // _tabMessageClass supplies the alert colour for _tabMessage, so the two are set
                // together.
                builder.AddAttribute(620, "class", "alert " + _tabMessageClass + " py-2 mt-3 mb-0");
                builder.AddContent(621, _tabMessage);
                builder.CloseElement();
            }
            // Leaving the hold to expire is offered only when _tabCanLeave is set and the tab
            // holds a card. It calls TabReleaseAsync(true).
            if (_tabCanLeave && tab is { HasHold: true })
            {
                builder.OpenElement(622, "button");
                builder.AddAttribute(623, "class", "btn btn-sm btn-light-warning mt-2");
                builder.AddAttribute(624, "onclick", ClickAsync(() => TabReleaseAsync(true)));
                builder.AddAttribute(625, "disabled", _tabBusy);
                builder.AddMarkupContent(626, "\r\n                            Close the tab and leave the hold to expire by itself\r\n                        ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(627, "\r\n                ");
            builder.OpenElement(628, "div");
            builder.AddAttribute(629, "class", "modal-footer");
            // Cancel on terminal appears only while busy. The null-conditional call makes it a
            // no-op when no token source is set.
            if (_tabBusy)
            {
                builder.OpenElement(630, "button");
                builder.AddAttribute(631, "class", "btn btn-light-danger");
                builder.AddAttribute(632, "onclick", Click(() => _tabCts?.Cancel()));
                builder.AddMarkupContent(633, "<i class=\"fa-solid fa-xmark me-1\"></i> Cancel on terminal");
                builder.CloseElement();
            }
            builder.OpenElement(634, "button");
            builder.AddAttribute(635, "class", "btn btn-light");
            builder.AddAttribute(636, "onclick", Click(CloseTabDialog));
            // Close is disabled while busy, like the header close, so a terminal operation can't
            // be abandoned from the dialog.
            builder.AddAttribute(637, "disabled", _tabBusy);
            builder.AddContent(638, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- edit item ----
        if (_showEditItem && _editItem.HasValue && _ticket.HasValue)
        {
            // The edit dialog needs _showEditItem, an item copied into _editItem, and a loaded
            // ticket. It edits the _edit* fields, which SaveEditItem applies.
            builder.OpenElement(639, "div");
            builder.AddAttribute(640, "class", "modal fade show d-block");
            builder.AddAttribute(641, "tabindex", "-1");
            builder.AddAttribute(642, "style", "background-color: rgba(0,0,0,0.5)");
            builder.OpenElement(643, "div");
            builder.AddAttribute(644, "class", "modal-dialog modal-fullscreen-md-down modal-sm modal-dialog-centered");
            builder.OpenElement(645, "div");
            builder.AddAttribute(646, "class", "modal-content");
            builder.OpenElement(647, "div");
            builder.AddAttribute(648, "class", "modal-header");
            builder.AddMarkupContent(649, "<h5 class=\"modal-title\">Edit Item</h5>\r\n                    ");
            builder.OpenElement(650, "button");
            builder.AddAttribute(651, "type", "button");
            builder.AddAttribute(652, "class", "btn-close");
            builder.AddAttribute(653, "onclick", Click(() => _showEditItem = false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(654, "\r\n                ");
            builder.OpenElement(655, "div");
            builder.AddAttribute(656, "class", "modal-body");
            builder.OpenElement(657, "p");
            builder.AddAttribute(658, "class", "fw-bold");
            // Here only a null description falls back to "Item #N"; an empty string shows as
            // empty.
            builder.AddContent(659, _editItem.Value.Description ?? $"Item #{_editItem.Value.ItemNumber}");
            builder.CloseElement();
            builder.AddMarkupContent(660, "\r\n                    ");
            builder.OpenElement(661, "div");
            builder.AddAttribute(662, "class", "mb-3");
            builder.AddMarkupContent(663, "<label class=\"form-label fw-bold fs-7\">Quantity</label>\r\n                        ");
            builder.OpenElement(664, "input");
            builder.AddAttribute(665, "type", "number");
            builder.AddAttribute(666, "class", "form-control");
            builder.AddAttribute(667, "step", "1");
            builder.AddAttribute(668, "min", "1");
            builder.AddAttribute(669, "value", BindConverter.FormatValue(_editQty, CultureInfo.InvariantCulture));
            // Quantity is bound as a double on onchange with the invariant culture. min and step
            // are hints for the browser, and the binder itself accepts any parsable number.
            builder.AddAttribute(670, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => _editQty = value, _editQty, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(671, "\r\n                    ");
            builder.OpenElement(672, "div");
            builder.AddAttribute(673, "class", "mb-3");
            builder.AddMarkupContent(674, "<label class=\"form-label fw-bold fs-7\">Seat</label>\r\n                        ");
            builder.OpenElement(675, "input");
            builder.AddAttribute(676, "type", "number");
            builder.AddAttribute(677, "class", "form-control");
            builder.AddAttribute(678, "min", "1");
            builder.AddAttribute(679, "value", BindConverter.FormatValue(_editSeat, CultureInfo.InvariantCulture));
            // Seat and payer are ints bound on onchange, so a value arrives when the field is
            // committed.
            builder.AddAttribute(680, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _editSeat = value, _editSeat, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(681, "\r\n                    ");
            builder.OpenElement(682, "div");
            builder.AddAttribute(683, "class", "mb-3");
            builder.AddMarkupContent(684, "<label class=\"form-label fw-bold fs-7\">Payer</label>\r\n                        ");
            builder.OpenElement(685, "input");
            builder.AddAttribute(686, "type", "number");
            builder.AddAttribute(687, "class", "form-control");
            builder.AddAttribute(688, "min", "1");
            builder.AddAttribute(689, "value", BindConverter.FormatValue(_editPayer, CultureInfo.InvariantCulture));
            builder.AddAttribute(690, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _editPayer = value, _editPayer, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // The course field appears only with courses enabled, and only for an unsent top-level
            // line, since sent lines and toppings keep the course they have.
            if (_coursesEnabled && _editItem.Value.SentToKitchen == 0 && _editItem.Value.ItemParent <= 0)
            {
                builder.OpenElement(691, "div");
                builder.AddAttribute(692, "class", "mb-3");
                builder.AddMarkupContent(693, "<label class=\"form-label fw-bold fs-7\">Course <span class=\"text-muted fw-normal\">(0 for none)</span></label>\r\n                            ");
                builder.OpenElement(694, "input");
                builder.AddAttribute(695, "type", "number");
                builder.AddAttribute(696, "class", "form-control");
                builder.AddAttribute(697, "min", "0");
                // The edit field accepts courses 0 to 9, while the toolbar selector stops at 4. As
                // with the other fields, the range is a browser hint only.
                builder.AddAttribute(698, "max", "9");
                builder.AddAttribute(699, "value", BindConverter.FormatValue(_editCourse, CultureInfo.InvariantCulture));
                builder.AddAttribute(700, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _editCourse = value, _editCourse, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(701, "\r\n                ");
            builder.OpenElement(702, "div");
            builder.AddAttribute(703, "class", "modal-footer");
            builder.OpenElement(704, "button");
            builder.AddAttribute(705, "class", "btn btn-primary");
            builder.AddAttribute(706, "onclick", Click(SaveEditItem));
            builder.AddContent(707, "Save");
            builder.CloseElement();
            builder.AddMarkupContent(708, "\r\n                    ");
            builder.OpenElement(709, "button");
            builder.AddAttribute(710, "class", "btn btn-light");
            // Cancel only hides the dialog. The _edit* fields are not written back anywhere here.
            builder.AddAttribute(711, "onclick", Click(() => _showEditItem = false));
            builder.AddContent(712, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- split ----
        if (_showSplit && _ticket.HasValue)
        {
            // The split dialog lists _splitItems with a payer box per live line and shows
            // per-payer totals beneath.
            builder.OpenElement(713, "div");
            builder.AddAttribute(714, "class", "modal fade show d-block");
            builder.AddAttribute(715, "tabindex", "-1");
            builder.AddAttribute(716, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(717, "div");
            builder.AddAttribute(718, "class", "modal-dialog modal-fullscreen-md-down modal-lg modal-dialog-centered");
            builder.OpenElement(719, "div");
            builder.AddAttribute(720, "class", "modal-content");
            builder.OpenElement(721, "div");
            builder.AddAttribute(722, "class", "modal-header");
            builder.OpenElement(723, "h5");
            builder.AddAttribute(724, "class", "modal-title");
            builder.AddMarkupContent(725, "<i class=\"fa-solid fa-scissors me-2\"></i>Split Ticket #");
            builder.AddContent(726, _ticket.Value.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(727, "\r\n                    ");
            builder.OpenElement(728, "button");
            builder.AddAttribute(729, "type", "button");
            builder.AddAttribute(730, "class", "btn-close");
            builder.AddAttribute(731, "onclick", Click(CloseSplit));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(732, "\r\n                ");
            builder.OpenElement(733, "div");
            builder.AddAttribute(734, "class", "modal-body");
            builder.OpenElement(735, "div");
            builder.AddAttribute(736, "class", "d-flex gap-2 mb-3");
            builder.OpenElement(737, "button");
            builder.AddAttribute(738, "class", "btn btn-sm btn-light-primary");
            // Split by Seat hands the whole assignment to SplitBySeat, instead of editing payers
            // row by row.
            builder.AddAttribute(739, "onclick", Click(SplitBySeat));
            builder.AddMarkupContent(740, "<i class=\"fa-solid fa-chair me-1\"></i> Split by Seat\r\n                        ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(741, "\r\n                    ");
            builder.AddMarkupContent(742, "<p class=\"fw-bold fs-7 mb-2\">Assign items to payers:</p>\r\n                    ");
            builder.OpenElement(743, "table");
            builder.AddAttribute(744, "class", "table table-row-dashed gs-0 gy-2 fs-7");
            builder.AddMarkupContent(745, "<thead><tr class=\"text-muted fw-bold\"><th>Item</th><th class=\"text-end\">Total</th><th style=\"width:80px\">Payer</th><th style=\"width:60px\"></th></tr></thead>\r\n                        ");
            builder.OpenElement(746, "tbody");
            foreach (InteropItemInfo item in _splitItems)
            {
                // Voided lines are left out of the split table.
                if (item.Voided != 0)
                {
                    continue;
                }
                builder.OpenElement(747, "tr");
                builder.OpenElement(748, "td");
                builder.AddContent(749, string.IsNullOrEmpty(item.Description) ? $"Item #{item.ItemNumber}" : item.Description);
                builder.CloseElement();
                builder.AddMarkupContent(750, "\r\n                                        ");
                builder.OpenElement(751, "td");
                builder.AddAttribute(752, "class", "text-end");
                builder.AddContent(753, item.SubTotal.ToString("C"));
                builder.CloseElement();
                builder.AddMarkupContent(754, "\r\n                                        ");
                builder.OpenElement(755, "td");
                builder.OpenElement(756, "input");
                builder.AddAttribute(757, "type", "number");
                builder.AddAttribute(758, "class", "form-control form-control-sm");
                builder.AddAttribute(759, "min", "1");
                // The payer box is not two-way bound. It shows item.Payer, and its change event
                // passes the raw ChangeEventArgs to AssignPayer together with this row's item.
                builder.AddAttribute(760, "value", item.Payer);
                builder.AddAttribute(761, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => AssignPayer(item, e)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(762, "\r\n                                        ");
                builder.OpenElement(763, "td");
                builder.AddAttribute(764, "class", "text-center");
                builder.OpenElement(765, "span");
                builder.AddAttribute(766, "class", "badge badge-light");
                builder.AddContent(767, "S");
                // The seat badge shows the line's seat as "S" plus the number, to help when
                // assigning payers by hand.
                builder.AddContent(768, item.SeatNumber);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // The totals panel appears only when _splitPayerTotals has entries. Each entry is a
            // payer key with its amount.
            if (_splitPayerTotals.Any())
            {
                builder.OpenElement(769, "div");
                builder.AddAttribute(770, "class", "bg-light rounded p-3 mt-3");
                builder.AddMarkupContent(771, "<h6 class=\"fw-bold mb-2\">Payer Totals</h6>");
                foreach (var payerTotal in _splitPayerTotals)
                {
                    builder.OpenElement(772, "div");
                    builder.AddAttribute(773, "class", "d-flex justify-content-between py-1");
                    builder.OpenElement(774, "span");
                    builder.AddContent(775, "Payer ");
                    builder.AddContent(776, payerTotal.Key);
                    builder.CloseElement();
                    builder.AddMarkupContent(777, "\r\n                                    ");
                    builder.OpenElement(778, "span");
                    builder.AddAttribute(779, "class", "fw-bold");
                    builder.AddContent(780, payerTotal.Value.ToString("C"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(781, "\r\n                ");
            builder.OpenElement(782, "div");
            builder.AddAttribute(783, "class", "modal-footer");
            builder.OpenElement(784, "button");
            builder.AddAttribute(785, "class", "btn btn-light");
            builder.AddAttribute(786, "onclick", Click(CloseSplit));
            builder.AddContent(787, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- combine ----
        if (_showCombine && _ticket.HasValue)
        {
            // The combine dialog lists _openTickets, each with its occasion and total, for merging
            // into the current ticket.
            builder.OpenElement(788, "div");
            builder.AddAttribute(789, "class", "modal fade show d-block");
            builder.AddAttribute(790, "tabindex", "-1");
            builder.AddAttribute(791, "style", "background-color: rgba(0,0,0,0.5)");
            builder.OpenElement(792, "div");
            builder.AddAttribute(793, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.OpenElement(794, "div");
            builder.AddAttribute(795, "class", "modal-content");
            builder.OpenElement(796, "div");
            builder.AddAttribute(797, "class", "modal-header");
            builder.OpenElement(798, "h5");
            builder.AddAttribute(799, "class", "modal-title");
            builder.AddMarkupContent(800, "<i class=\"fa-solid fa-object-group me-2\"></i>Combine into Ticket #");
            builder.AddContent(801, _ticket.Value.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(802, "\r\n                    ");
            builder.OpenElement(803, "button");
            builder.AddAttribute(804, "type", "button");
            builder.AddAttribute(805, "class", "btn-close");
            builder.AddAttribute(806, "onclick", Click(() => _showCombine = false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(807, "\r\n                ");
            builder.OpenElement(808, "div");
            builder.AddAttribute(809, "class", "modal-body");
            builder.AddMarkupContent(810, "<p class=\"fs-7 text-muted mb-3\">Select an open ticket to merge into the current ticket:</p>");
            // An empty list shows a fixed message instead.
            if (_openTickets.Any())
            {
                builder.OpenElement(811, "div");
                builder.AddAttribute(812, "style", "max-height: 300px; overflow-y: auto;");
                foreach (InteropTicketInfo t in _openTickets)
                {
                    builder.OpenElement(813, "div");
                    builder.AddAttribute(814, "class", "d-flex justify-content-between align-items-center py-2 border-bottom");
                    builder.OpenElement(815, "div");
                    builder.OpenElement(816, "span");
                    builder.AddAttribute(817, "class", "fw-bold");
                    builder.AddContent(818, "#");
                    builder.AddContent(819, t.TicketNumber);
                    builder.CloseElement();
                    builder.AddMarkupContent(820, "\r\n                                        ");
                    builder.OpenElement(821, "span");
                    builder.AddAttribute(822, "class", "text-muted fs-8 ms-2");
                    builder.AddContent(823, GetOccasionName(t.Occasion));
                    builder.CloseElement();
                    builder.AddMarkupContent(824, "\r\n                                        ");
                    builder.OpenElement(825, "span");
                    builder.AddAttribute(826, "class", "fw-semibold ms-2");
                    builder.AddContent(827, t.Total.ToString("C"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(828, "\r\n                                    ");
                    builder.OpenElement(829, "button");
                    builder.AddAttribute(830, "class", "btn btn-sm btn-light-primary");
                    // t is the foreach variable, fresh per iteration, so each Merge button passes
                    // its own ticket to CombineWith.
                    builder.AddAttribute(831, "onclick", Click(() => CombineWith(t)));
                    builder.AddMarkupContent(832, "<i class=\"fa-solid fa-merge me-1\"></i> Merge\r\n                                    ");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(833, "<div class=\"text-muted text-center py-3\">No other open tickets to combine.</div>");
            }
            if (!string.IsNullOrEmpty(_combineMessage))
            {
                builder.OpenElement(834, "div");
                // _combineMessage is always shown with the success style.
                builder.AddAttribute(835, "class", "alert alert-success py-2 mt-3");
                builder.AddContent(836, _combineMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(837, "\r\n                ");
            builder.OpenElement(838, "div");
            builder.AddAttribute(839, "class", "modal-footer");
            builder.OpenElement(840, "button");
            builder.AddAttribute(841, "class", "btn btn-light");
            builder.AddAttribute(842, "onclick", Click(() => _showCombine = false));
            builder.AddContent(843, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- future order ----
        if (_showFutureOrder && _ticket.HasValue)
        {
            // The future-order dialog edits _futureDate, _futureTime and _futureExtraTime, shows
            // whether the choice is valid, and confirms with SetAsFuture.
            builder.OpenElement(844, "div");
            builder.AddAttribute(845, "class", "modal fade show d-block");
            builder.AddAttribute(846, "tabindex", "-1");
            builder.AddAttribute(847, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(848, "div");
            builder.AddAttribute(849, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.OpenElement(850, "div");
            builder.AddAttribute(851, "class", "modal-content");
            builder.OpenElement(852, "div");
            builder.AddAttribute(853, "class", "modal-header");
            builder.OpenElement(854, "h5");
            builder.AddAttribute(855, "class", "modal-title");
            builder.AddMarkupContent(856, "<i class=\"fa-solid fa-calendar-check me-2\"></i>Future Order — Ticket #");
            builder.AddContent(857, _ticket.Value.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(858, "\r\n                    ");
            builder.OpenElement(859, "button");
            builder.AddAttribute(860, "type", "button");
            builder.AddAttribute(861, "class", "btn-close");
            builder.AddAttribute(862, "onclick", Click(CloseFutureOrder));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(863, "\r\n                ");
            builder.OpenElement(864, "div");
            builder.AddAttribute(865, "class", "modal-body");
            builder.OpenElement(866, "div");
            builder.AddAttribute(867, "class", "mb-3");
            builder.AddMarkupContent(868, "<label class=\"form-label fw-bold\">Date</label>\r\n                        ");
            builder.OpenElement(869, "input");
            builder.AddAttribute(870, "type", "date");
            builder.AddAttribute(871, "class", "form-control");
            // The date round-trips as yyyy-MM-dd in the invariant culture, the format an HTML date
            // input reads and writes.
            builder.AddAttribute(872, "value", BindConverter.FormatValue(_futureDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(873, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _futureDate = value, _futureDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(874, "\r\n                    ");
            builder.OpenElement(875, "div");
            builder.AddAttribute(876, "class", "mb-3");
            builder.AddMarkupContent(877, "<label class=\"form-label fw-bold\">Future Time</label>\r\n                        ");
            builder.OpenElement(878, "input");
            builder.AddAttribute(879, "type", "time");
            builder.AddAttribute(880, "class", "form-control");
            // The time round-trips as HH:mm:ss in the invariant culture, a format the browser's
            // time input accepts.
            builder.AddAttribute(881, "value", BindConverter.FormatValue(_futureTime, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.AddAttribute(882, "onchange", EventCallback.Factory.CreateBinder(this, (TimeOnly value) => _futureTime = value, _futureTime, "HH:mm:ss", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(883, "\r\n                    ");
            builder.OpenElement(884, "div");
            builder.AddAttribute(885, "class", "mb-3");
            builder.AddMarkupContent(886, "<label class=\"form-label fw-bold\">Additional time required (in minutes)</label>\r\n                        ");
            builder.OpenElement(887, "input");
            builder.AddAttribute(888, "type", "number");
            builder.AddAttribute(889, "class", "form-control");
            builder.AddAttribute(890, "min", "0");
            // Extra minutes run from 0 to 120 in steps of 5, as browser hints. The binder accepts
            // any int.
            builder.AddAttribute(891, "max", "120");
            builder.AddAttribute(892, "step", "5");
            builder.AddAttribute(893, "value", BindConverter.FormatValue(_futureExtraTime, CultureInfo.InvariantCulture));
            builder.AddAttribute(894, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _futureExtraTime = value, _futureExtraTime, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(895, "\r\n                        ");
            builder.AddMarkupContent(896, "<div class=\"form-text\">\r\n                            How much longer than usual this order needs. The legacy capped it at 120.\r\n                        </div>");
            builder.CloseElement();
            builder.AddMarkupContent(897, "\r\n\r\n                    ");
            builder.OpenElement(898, "div");
            // The alert colour and its text follow _futureIsValid. This render only reads the
            // flag.
            builder.AddAttribute(899, "class", "alert " + (_futureIsValid ? "alert-info" : "alert-warning") + " py-2 mb-0");
            if (_futureIsValid)
            {
                builder.OpenElement(900, "span");
                builder.AddContent(901, FutureOrderMessage());
                builder.CloseElement();
                // A note is added when FutureBusinessDate() differs from FuturePickedDate(). Per
                // its text, a time before 4am is filed under the previous business day.
                if (FutureBusinessDate() != FuturePickedDate())
                {
                    builder.OpenElement(902, "div");
                    builder.AddAttribute(903, "class", "fs-8 mt-1");
                    builder.AddMarkupContent(904, "\r\n                                    Filed under business date ");
                    builder.AddContent(905, FutureBusinessDate());
                    builder.AddMarkupContent(906, " — before 4am belongs to\r\n                                    the day before, so the kitchen sees it on the right shift.\r\n                                ");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(907, "<span>Date and time must be later than now.</span>");
            }
            builder.CloseElement();
            // _futureMessage is always shown as an error alert.
            if (!string.IsNullOrEmpty(_futureMessage))
            {
                builder.OpenElement(908, "div");
                builder.AddAttribute(909, "class", "alert alert-danger py-2 mt-3 mb-0");
                builder.AddContent(910, _futureMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(911, "\r\n                ");
            builder.OpenElement(912, "div");
            builder.AddAttribute(913, "class", "modal-footer");
            builder.OpenElement(914, "button");
            builder.AddAttribute(915, "class", "btn btn-light");
            builder.AddAttribute(916, "onclick", Click(CloseFutureOrder));
            builder.AddContent(917, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(918, "\r\n                    ");
            builder.OpenElement(919, "button");
            builder.AddAttribute(920, "class", "btn btn-primary");
            builder.AddAttribute(921, "onclick", Click(SetAsFuture));
            // Set As Future is disabled while _futureIsValid is false.
            builder.AddAttribute(922, "disabled", !_futureIsValid);
            builder.AddMarkupContent(923, "<i class=\"fa-solid fa-calendar-check me-1\"></i> Set As Future\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- quote times ----
        if (_showQuoteTimes)
        {
            // Unlike most dialogs, the quote dialog needs no ticket, because it changes the
            // current cook or delivery quote, not an order.
            builder.OpenElement(924, "div");
            builder.AddAttribute(925, "class", "modal fade show d-block");
            builder.AddAttribute(926, "tabindex", "-1");
            builder.AddAttribute(927, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(928, "div");
            builder.AddAttribute(929, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.OpenElement(930, "div");
            builder.AddAttribute(931, "class", "modal-content");
            builder.OpenElement(932, "div");
            builder.AddAttribute(933, "class", "modal-header");
            builder.OpenElement(934, "h5");
            builder.AddAttribute(935, "class", "modal-title");
            builder.AddMarkupContent(936, "<i class=\"fa-solid fa-stopwatch me-2\"></i>\r\n                        The Current ");
            // The header reads "The Current <QuoteDesc> is <QuoteCurrent> minutes.", so both
            // helpers answer for the kind the dialog was opened with.
            builder.AddContent(937, QuoteDesc());
            builder.AddContent(938, " is ");
            builder.AddContent(939, QuoteCurrent());
            builder.AddMarkupContent(940, " minutes.\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(941, "\r\n                    ");
            builder.OpenElement(942, "button");
            builder.AddAttribute(943, "type", "button");
            builder.AddAttribute(944, "class", "btn-close");
            builder.AddAttribute(945, "onclick", Click(CloseQuoteTimes));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(946, "\r\n                ");
            builder.OpenElement(947, "div");
            builder.AddAttribute(948, "class", "modal-body");
            builder.OpenElement(949, "label");
            builder.AddAttribute(950, "class", "form-label fw-bold");
            builder.AddContent(951, "Enter the ");
            builder.AddContent(952, QuoteDesc());
            builder.AddContent(953, ":");
            builder.CloseElement();
            builder.AddMarkupContent(954, "\r\n                    ");
            builder.OpenElement(955, "div");
            builder.AddAttribute(956, "class", "pos-quote-display");
            // An empty _quoteEntry is shown as "0".
            builder.AddContent(957, _quoteEntry.Length > 0 ? _quoteEntry : "0");
            builder.CloseElement();
            builder.AddMarkupContent(958, "\r\n\r\n                    ");
            builder.OpenElement(959, "div");
            builder.AddAttribute(960, "class", "pos-tenkey");
            // The keypad is laid out three wide by the .pos-tenkey grid. digit is the foreach
            // variable, so each key passes its own value.
            foreach (int digit in QuoteDigits)
            {
                builder.OpenElement(961, "button");
                builder.AddAttribute(962, "class", "pos-key");
                builder.AddAttribute(963, "onclick", Click(() => QuoteDigit(digit)));
                builder.AddContent(964, digit);
                builder.CloseElement();
            }
            builder.OpenElement(965, "button");
            builder.AddAttribute(966, "class", "pos-key pos-key-wide");
            // Zero is a separate key spanning two columns (.pos-key-wide), with Clear beside it.
            builder.AddAttribute(967, "onclick", Click(() => QuoteDigit(0)));
            builder.AddContent(968, "0");
            builder.CloseElement();
            builder.AddMarkupContent(969, "\r\n                        ");
            builder.OpenElement(970, "button");
            builder.AddAttribute(971, "class", "pos-key pos-key-clear");
            builder.AddAttribute(972, "onclick", Click(QuoteClear));
            builder.AddContent(973, "Clear");
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_quoteMessage))
            {
                builder.OpenElement(974, "div");
                builder.AddAttribute(975, "class", "alert alert-warning py-2 mt-3 mb-0");
                builder.AddContent(976, _quoteMessage);
                builder.CloseElement();
            }
            // The confirmation strip appears while _quoteConfirm holds a value. It repeats the
            // number about to be set and sends Yes to ConfirmQuoteTime and No to
            // CancelQuoteConfirm.
            if (_quoteConfirm.HasValue)
            {
                builder.OpenElement(977, "div");
                builder.AddAttribute(978, "class", "alert alert-info py-2 mt-3 mb-0 d-flex align-items-center justify-content-between gap-3");
                builder.OpenElement(979, "span");
                builder.AddContent(980, "Are you sure you want to set the ");
                builder.AddContent(981, QuoteDesc());
                builder.AddContent(982, " to ");
                builder.AddContent(983, _quoteConfirm.Value);
                builder.AddContent(984, " minutes?");
                builder.CloseElement();
                builder.AddMarkupContent(985, "\r\n                            ");
                builder.OpenElement(986, "span");
                builder.AddAttribute(987, "class", "d-flex gap-2");
                builder.OpenElement(988, "button");
                builder.AddAttribute(989, "class", "btn btn-sm btn-light");
                builder.AddAttribute(990, "onclick", Click(CancelQuoteConfirm));
                builder.AddContent(991, "No");
                builder.CloseElement();
                builder.AddMarkupContent(992, "\r\n                                ");
                builder.OpenElement(993, "button");
                builder.AddAttribute(994, "class", "btn btn-sm btn-primary");
                builder.AddAttribute(995, "onclick", Click(ConfirmQuoteTime));
                builder.AddContent(996, "Yes");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(997, "div");
            builder.AddAttribute(998, "class", "form-text mt-3");
            // The help text depends on _quoteKind: 2 explains that the delivery quote includes the
            // cook time, and any other value describes the cook time.
            if (_quoteKind == 2)
            {
                builder.AddMarkupContent(999, "<span>\r\n                                The delivery time includes the cook time — it is what the customer is\r\n                                told at the door. Changing the cook time keeps this number where it is\r\n                                and moves the driving instead.\r\n                            </span>");
            }
            else
            {
                builder.AddMarkupContent(1000, "<span>\r\n                                What carry-out and dine-in are quoted, and part of the delivery quote.\r\n                                Changing it leaves the delivery quote where it is.\r\n                            </span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1001, "\r\n                ");
            builder.OpenElement(1002, "div");
            builder.AddAttribute(1003, "class", "modal-footer");
            builder.OpenElement(1004, "button");
            builder.AddAttribute(1005, "class", "btn btn-light");
            builder.AddAttribute(1006, "onclick", Click(CloseQuoteTimes));
            builder.AddContent(1007, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(1008, "\r\n                    ");
            builder.OpenElement(1009, "button");
            builder.AddAttribute(1010, "class", "btn btn-primary");
            // Set runs SubmitQuoteTime. The Yes in the confirmation strip is a separate handler.
            builder.AddAttribute(1011, "onclick", Click(SubmitQuoteTime));
            builder.AddMarkupContent(1012, "<i class=\"fa-solid fa-check me-1\"></i> Set\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- discounts ----
        if (_showDiscounts && _ticket.HasValue)
        {
            // The discounts dialog has two columns: available discounts with coupon and
            // manual-amount entry on the left, applied discounts and the live ticket total on the
            // right.
            builder.OpenElement(1013, "div");
            builder.AddAttribute(1014, "class", "modal fade show d-block");
            builder.AddAttribute(1015, "tabindex", "-1");
            builder.AddAttribute(1016, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(1017, "div");
            builder.AddAttribute(1018, "class", "modal-dialog modal-fullscreen-md-down modal-lg modal-dialog-centered");
            builder.OpenElement(1019, "div");
            builder.AddAttribute(1020, "class", "modal-content");
            builder.OpenElement(1021, "div");
            builder.AddAttribute(1022, "class", "modal-header");
            builder.OpenElement(1023, "h5");
            builder.AddAttribute(1024, "class", "modal-title");
            builder.AddMarkupContent(1025, "<i class=\"fa-solid fa-percent me-2\"></i>Discounts — Ticket #");
            builder.AddContent(1026, _ticket.Value.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(1027, "\r\n                    ");
            builder.OpenElement(1028, "button");
            builder.AddAttribute(1029, "type", "button");
            builder.AddAttribute(1030, "class", "btn-close");
            builder.AddAttribute(1031, "onclick", Click(CloseDiscounts));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1032, "\r\n                ");
            builder.OpenElement(1033, "div");
            builder.AddAttribute(1034, "class", "modal-body");
            builder.OpenElement(1035, "div");
            builder.AddAttribute(1036, "class", "row");
            builder.OpenElement(1037, "div");
            builder.AddAttribute(1038, "class", "col-7");
            builder.AddMarkupContent(1039, "<h6 class=\"fw-bold mb-2\">Available Discounts</h6>\r\n                            ");
            builder.OpenElement(1040, "div");
            builder.AddAttribute(1041, "class", "input-group mb-3");
            builder.AddMarkupContent(1042, "<span class=\"input-group-text\"><i class=\"fa-solid fa-barcode\"></i></span>\r\n                                ");
            builder.OpenElement(1043, "input");
            builder.AddAttribute(1044, "type", "number");
            builder.AddAttribute(1045, "class", "form-control");
            builder.AddAttribute(1046, "placeholder", "Coupon code...");
            builder.AddAttribute(1047, "value", BindConverter.FormatValue(_couponCode, CultureInfo.InvariantCulture));
            // The coupon code is an int bound on onchange, so the input is numeric only and a code
            // takes effect once the field is committed.
            builder.AddAttribute(1048, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _couponCode = value, _couponCode, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(1049, "\r\n                                ");
            builder.OpenElement(1050, "button");
            builder.AddAttribute(1051, "class", "btn btn-light-primary");
            builder.AddAttribute(1052, "onclick", Click(ApplyCoupon));
            builder.AddContent(1053, "Apply Coupon");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1054, "\r\n                            ");
            builder.OpenElement(1055, "div");
            builder.AddAttribute(1056, "class", "input-group mb-3");
            builder.OpenElement(1057, "span");
            builder.AddAttribute(1058, "class", "input-group-text");
            // The prefix mirrors _discountIsPercent, "%" or "$", so the operator can see how the
            // number will be read.
            builder.AddContent(1059, _discountIsPercent ? "%" : "$");
            builder.CloseElement();
            builder.AddMarkupContent(1060, "\r\n                                ");
            builder.OpenElement(1061, "input");
            builder.AddAttribute(1062, "type", "number");
            builder.AddAttribute(1063, "step", "0.01");
            builder.AddAttribute(1064, "min", "0");
            builder.AddAttribute(1065, "class", "form-control");
            builder.AddAttribute(1066, "placeholder", "Discount amount...");
            builder.AddAttribute(1067, "value", BindConverter.FormatValue(_discountAmount, CultureInfo.InvariantCulture));
            // The manual amount is a double bound on onchange with the invariant culture. Its min
            // is 0 only as a browser hint.
            builder.AddAttribute(1068, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => _discountAmount = value, _discountAmount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(1069, "\r\n                                ");
            builder.OpenElement(1070, "button");
            builder.AddAttribute(1071, "class", "btn " + (_discountIsPercent ? "btn-light-primary" : "btn-light"));
            // The toggle just flips _discountIsPercent, which changes the prefix, the button's
            // colour and its caption.
            builder.AddAttribute(1072, "onclick", Click(() => _discountIsPercent = !_discountIsPercent));
            builder.AddContent(1073, _discountIsPercent ? "Percent" : "Amount");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1074, "\r\n                            ");
            builder.OpenElement(1075, "div");
            builder.AddAttribute(1076, "style", "max-height: 300px; overflow-y: auto;");
            foreach (InteropDeductionInfo d in _availableDiscounts)
            {
                builder.OpenElement(1077, "div");
                builder.AddAttribute(1078, "class", "d-flex justify-content-between align-items-center py-2 border-bottom");
                builder.OpenElement(1079, "span");
                builder.AddAttribute(1080, "class", "fs-7");
                builder.AddContent(1081, d.Description);
                builder.CloseElement();
                builder.AddMarkupContent(1082, "\r\n                                        ");
                builder.OpenElement(1083, "button");
                builder.AddAttribute(1084, "class", "btn btn-sm btn-light-success");
                // d is the foreach variable, so each plus button passes its own discount to
                // ApplyDiscount.
                builder.AddAttribute(1085, "onclick", Click(() => ApplyDiscount(d)));
                builder.AddMarkupContent(1086, "<i class=\"fa-solid fa-plus\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1087, "\r\n                        ");
            builder.OpenElement(1088, "div");
            builder.AddAttribute(1089, "class", "col-5");
            builder.AddMarkupContent(1090, "<h6 class=\"fw-bold mb-2\">Applied Discounts</h6>");
            // Applied discounts list with their amounts, or "No discounts applied." when the list
            // is empty.
            if (_appliedDiscounts.Any())
            {
                foreach (InteropAppliedDiscountInfo ad in _appliedDiscounts)
                {
                    builder.OpenElement(1091, "div");
                    builder.AddAttribute(1092, "class", "d-flex justify-content-between align-items-center py-2 border-bottom");
                    builder.OpenElement(1093, "div");
                    builder.OpenElement(1094, "span");
                    builder.AddAttribute(1095, "class", "fs-7");
                    builder.AddContent(1096, ad.Description);
                    builder.CloseElement();
                    // An applied discount's amount appears only when positive, shown with a minus
                    // sign.
                    if (ad.Amount > 0d)
                    {
                        builder.OpenElement(1097, "span");
                        builder.AddAttribute(1098, "class", "text-danger fs-8 ms-1");
                        builder.AddContent(1099, "-");
                        builder.AddContent(1100, ad.Amount.ToString("C"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(1101, "\r\n                                        ");
                    builder.OpenElement(1102, "button");
                    builder.AddAttribute(1103, "class", "btn btn-sm btn-icon btn-light-danger");
                    builder.AddAttribute(1104, "style", "width:24px;height:24px;");
                    // ad is the foreach variable, so each remove button passes its own entry.
                    builder.AddAttribute(1105, "onclick", Click(() => RemoveAppliedDiscount(ad)));
                    builder.AddMarkupContent(1106, "<i class=\"fa-solid fa-xmark fs-8\"></i>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddMarkupContent(1107, "<div class=\"text-muted fs-7 py-3\">No discounts applied.</div>");
            }
            builder.OpenElement(1108, "div");
            builder.AddAttribute(1109, "class", "bg-light rounded p-3 mt-3");
            builder.OpenElement(1110, "div");
            builder.AddAttribute(1111, "class", "d-flex justify-content-between fw-bold");
            builder.AddMarkupContent(1112, "<span>Ticket Total</span>\r\n                                    ");
            builder.OpenElement(1113, "span");
            builder.AddAttribute(1114, "class", "text-primary");
            // The total shown is the ticket's current Total.
            builder.AddContent(1115, _ticket.Value.Total.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_discountMessage))
            {
                builder.OpenElement(1116, "div");
                builder.AddAttribute(1117, "class", "alert alert-info py-2 mt-2 fs-8");
                // _discountMessage is always shown with the info style.
                builder.AddContent(1118, _discountMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1119, "\r\n                ");
            builder.OpenElement(1120, "div");
            builder.AddAttribute(1121, "class", "modal-footer");
            builder.OpenElement(1122, "button");
            builder.AddAttribute(1123, "class", "btn btn-light");
            builder.AddAttribute(1124, "onclick", Click(CloseDiscounts));
            builder.AddContent(1125, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- occasion picker ----
        if (_showOccasionPicker && _ticket.HasValue)
        {
            // The occasion picker lists every occasion, highlights the ticket's current one and
            // hands the chosen id to ChangeOccasion.
            builder.OpenElement(1126, "div");
            builder.AddAttribute(1127, "class", "modal fade show d-block");
            builder.AddAttribute(1128, "tabindex", "-1");
            builder.AddAttribute(1129, "style", "background-color: rgba(0,0,0,0.5)");
            builder.OpenElement(1130, "div");
            builder.AddAttribute(1131, "class", "modal-dialog modal-fullscreen-md-down modal-sm modal-dialog-centered");
            builder.OpenElement(1132, "div");
            builder.AddAttribute(1133, "class", "modal-content");
            builder.OpenElement(1134, "div");
            builder.AddAttribute(1135, "class", "modal-header");
            builder.AddMarkupContent(1136, "<h5 class=\"modal-title\">Change Occasion</h5>\r\n                    ");
            builder.OpenElement(1137, "button");
            builder.AddAttribute(1138, "type", "button");
            builder.AddAttribute(1139, "class", "btn-close");
            builder.AddAttribute(1140, "onclick", Click(() => _showOccasionPicker = false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1141, "\r\n                ");
            builder.OpenElement(1142, "div");
            builder.AddAttribute(1143, "class", "modal-body");
            builder.OpenElement(1144, "div");
            builder.AddAttribute(1145, "class", "d-flex flex-column gap-2");
            foreach (InteropOccasionInfo oc in _occasions)
            {
                builder.OpenElement(1146, "button");
                builder.AddAttribute(1147, "class", "btn " + (oc.OccasionId == _ticket.Value.Occasion ? "btn-primary" : "btn-light"));
                builder.AddAttribute(1148, "onclick", Click(() => ChangeOccasion(oc.OccasionId)));
                builder.AddContent(1149, oc.Description);
                // oc is the foreach variable, so each button passes its own id.
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- tender ----
        if (_showTender && _ticket.HasValue)
        {
            // The tender dialog has a left column for pay type, amount, tip and apply, and a right
            // column summarising totals, payments, amount due and change.
            builder.OpenElement(1150, "div");
            builder.AddAttribute(1151, "class", "modal fade show d-block");
            builder.AddAttribute(1152, "tabindex", "-1");
            builder.AddAttribute(1153, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(1154, "div");
            builder.AddAttribute(1155, "class", "modal-dialog modal-fullscreen-md-down modal-lg modal-dialog-centered");
            builder.OpenElement(1156, "div");
            builder.AddAttribute(1157, "class", "modal-content");
            builder.OpenElement(1158, "div");
            builder.AddAttribute(1159, "class", "modal-header");
            builder.OpenElement(1160, "h5");
            builder.AddAttribute(1161, "class", "modal-title");
            builder.AddMarkupContent(1162, "<i class=\"fa-solid fa-cash-register me-2\"></i>Tender Ticket #");
            builder.AddContent(1163, _ticket.Value.TicketNumber);
            builder.CloseElement();
            builder.AddMarkupContent(1164, "\r\n                    ");
            builder.OpenElement(1165, "button");
            builder.AddAttribute(1166, "type", "button");
            builder.AddAttribute(1167, "class", "btn-close");
            builder.AddAttribute(1168, "onclick", Click(CloseTender));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1169, "\r\n                ");
            builder.OpenElement(1170, "div");
            builder.AddAttribute(1171, "class", "modal-body");
            // When the ticket's tab holds a card, the note tells the operator that charging it
            // happens from the tab button named by TabLabel, and that any hold left after paying
            // another way is released on the Tabs page.
            if (CurrentTab is { HasHold: true } heldTab)
            {
                builder.OpenElement(1172, "div");
                builder.AddAttribute(1173, "class", "alert alert-info py-2 fs-7");
                builder.AddMarkupContent(1174, "<i class=\"fa-solid fa-martini-glass me-1\"></i>\r\n                            This ticket's tab has ");
                builder.AddContent(1175, heldTab.Card);
                builder.AddContent(1176, " on hold for ");
                builder.AddContent(1177, heldTab.HoldAmount.ToString("C"));
                builder.AddMarkupContent(1178, ".\r\n                            To charge that card, close this and press ");
                builder.AddContent(1179, TabLabel(heldTab));
                builder.AddMarkupContent(1180, " on the action bar.\r\n                            If the guest pays another way here, release the hold afterwards on the Tabs page.\r\n                        ");
                builder.CloseElement();
            }
            builder.OpenElement(1181, "div");
            builder.AddAttribute(1182, "class", "row");
            builder.OpenElement(1183, "div");
            builder.AddAttribute(1184, "class", "col-7");
            builder.OpenElement(1185, "div");
            builder.AddAttribute(1186, "class", "d-flex flex-wrap gap-2 mb-3 pb-3 border-bottom");
            builder.OpenElement(1187, "button");
            builder.AddAttribute(1188, "class", "btn btn-sm btn-light-primary");
            // Discounts and Coupon Code both call OpenDiscountsFromTender, and both are disabled
            // once the tender is complete.
            builder.AddAttribute(1189, "onclick", Click(OpenDiscountsFromTender));
            builder.AddAttribute(1190, "disabled", _tenderComplete);
            builder.AddMarkupContent(1191, "<i class=\"fa-solid fa-tags me-1\"></i> Discounts\r\n                                ");
            builder.CloseElement();
            builder.AddMarkupContent(1192, "\r\n                                ");
            builder.OpenElement(1193, "button");
            builder.AddAttribute(1194, "class", "btn btn-sm btn-light-primary");
            builder.AddAttribute(1195, "onclick", Click(OpenDiscountsFromTender));
            builder.AddAttribute(1196, "disabled", _tenderComplete);
            builder.AddMarkupContent(1197, "<i class=\"fa-solid fa-ticket me-1\"></i> Coupon Code\r\n                                ");
            builder.CloseElement();
            builder.AddMarkupContent(1198, "\r\n                                ");
            builder.OpenElement(1199, "button");
            // The print toggle flips _printReceiptOnEndTable, shown as "Print Receipt on" or
            // "off".
            builder.AddAttribute(1200, "class", "btn btn-sm " + (_printReceiptOnEndTable ? "btn-light-success" : "btn-light"));
            builder.AddAttribute(1201, "onclick", Click(() => _printReceiptOnEndTable = !_printReceiptOnEndTable));
            builder.AddMarkupContent(1202, "<i class=\"fa-solid fa-print me-1\"></i>\r\n                                    Print Receipt ");
            builder.AddContent(1203, _printReceiptOnEndTable ? "on" : "off");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1204, "\r\n\r\n                            ");
            builder.AddMarkupContent(1205, "<h6 class=\"fw-bold mb-2\">Payment Type</h6>\r\n                            ");
            builder.OpenElement(1206, "div");
            builder.AddAttribute(1207, "class", "d-flex flex-wrap gap-2 mb-4");
            foreach (InteropPayTypeInfo pt in _payTypes)
            {
                builder.OpenElement(1208, "button");
                builder.AddAttribute(1209, "class", "btn btn-sm " + (pt.PayType == _selectedPayType ? "btn-primary" : "btn-light"));
                // pt is the foreach variable. Choosing a type goes through SelectPayType rather
                // than setting _selectedPayType directly.
                builder.AddAttribute(1210, "onclick", Click(() => SelectPayType(pt.PayType)));
                builder.AddAttribute(1211, "disabled", _tenderComplete);
                builder.AddContent(1212, pt.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            // When _tenderQuote applies to the selected type, its adjustment is shown with an
            // explicit sign along with the adjusted total due.
            if (_tenderQuote is { Applies: true } quote)
            {
                builder.OpenElement(1213, "div");
                builder.AddAttribute(1214, "class", "alert alert-info py-2 mb-3 d-flex justify-content-between");
                builder.OpenElement(1215, "span");
                builder.AddContent(1216, quote.Label);
                builder.AddContent(1217, " ");
                // The sign is chosen separately and the magnitude formatted with Math.Abs, so a
                // -1.50 adjustment reads "- $1.50", not "$-1.50".
                builder.AddContent(1218, quote.Adjustment < 0d ? "-" : "+");
                builder.AddContent(1219, Math.Abs(quote.Adjustment).ToString("C"));
                builder.AddContent(1220, " with ");
                builder.AddContent(1221, GetPayTypeName(_selectedPayType));
                builder.CloseElement();
                builder.AddMarkupContent(1222, "\r\n                                    ");
                builder.OpenElement(1223, "span");
                builder.AddAttribute(1224, "class", "fw-bold");
                builder.AddContent(1225, "Due ");
                builder.AddContent(1226, quote.Total.ToString("C"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(1227, "<h6 class=\"fw-bold mb-2\">Amount</h6>\r\n                            ");
            builder.OpenElement(1228, "div");
            builder.AddAttribute(1229, "class", "d-flex flex-wrap gap-2 mb-3");
            builder.OpenElement(1230, "button");
            builder.AddAttribute(1231, "class", "btn btn-sm btn-light-success");
            // Exact sets the tender amount to _amountToTender.
            builder.AddAttribute(1232, "onclick", Click(() => SetTenderAmount(_amountToTender)));
            builder.AddAttribute(1233, "disabled", _tenderComplete);
            builder.AddMarkupContent(1234, "\r\n                                    Exact ");
            builder.AddContent(1235, _amountToTender.ToString("C"));
            builder.CloseElement();
            // nextDollar is the amount rounded up to a whole dollar, offered only when that
            // differs from the amount. 23.40 adds a "$24.00" button, while 23.00 adds none.
            double nextDollar = Math.Ceiling(_amountToTender);
            if (nextDollar > _amountToTender)
            {
                builder.OpenElement(1236, "button");
                builder.AddAttribute(1237, "class", "btn btn-sm btn-light");
                builder.AddAttribute(1238, "onclick", Click(() => SetTenderAmount(nextDollar)));
                builder.AddAttribute(1239, "disabled", _tenderComplete);
                builder.AddContent(1240, nextDollar.ToString("C"));
                builder.CloseElement();
            }
            foreach (double amount in new[] { 1d, 5d, 10d, 20d, 50d, 100d })
            {
                // The $1 button shows only when it covers the amount due, and $5 and above always
                // show. A due of 0.75 offers $1, while 3.20 doesn't.
                if (amount >= _amountToTender || amount >= 5d)
                {
                    builder.OpenElement(1241, "button");
                    builder.AddAttribute(1242, "class", "btn btn-sm btn-light");
                    // amount is the foreach variable, fresh per iteration, so each button tenders
                    // its own value.
                    builder.AddAttribute(1243, "onclick", Click(() => SetTenderAmount(amount)));
                    builder.AddAttribute(1244, "disabled", _tenderComplete);
                    builder.AddContent(1245, amount.ToString("C"));
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            // The tip row appears only when TipRowVisible. Its base line states TipBase() and
            // whether _tipOnTotal includes tax.
            if (TipRowVisible)
            {
                builder.OpenElement(1246, "h6");
                builder.AddAttribute(1247, "class", "fw-bold mb-2");
                builder.AddContent(1248, "Tip ");
                builder.OpenElement(1249, "small");
                builder.AddAttribute(1250, "class", "text-muted fw-normal");
                builder.AddContent(1251, "on ");
                builder.AddContent(1252, TipBase().ToString("C"));
                builder.AddContent(1253, " ");
                builder.AddContent(1254, _tipOnTotal ? "with tax" : "before tax");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(1255, "\r\n                                ");
                builder.OpenElement(1256, "div");
                builder.AddAttribute(1257, "class", "d-flex flex-wrap gap-2 mb-3 align-items-center");
                builder.OpenElement(1258, "button");
                builder.AddAttribute(1259, "class", "btn btn-sm " + (_tipAmount <= 0d ? "btn-primary" : "btn-light"));
                // The tip buttons go through SetTip, while the custom box below writes _tipAmount
                // directly.
                builder.AddAttribute(1260, "onclick", Click(() => SetTip(0d)));
                builder.AddAttribute(1261, "disabled", _tenderComplete);
                builder.AddContent(1262, "No tip");
                builder.CloseElement();
                foreach (int percent in _tipPresets)
                {
                    // tip is declared inside the loop, so each preset's lambda passes its own
                    // suggestion. IsTipSelected decides which one is lit.
                    double tip = TipPresets.Suggest(TipBase(), percent);
                    builder.OpenElement(1263, "button");
                    builder.AddAttribute(1264, "class", "btn btn-sm " + (IsTipSelected(tip) ? "btn-primary" : "btn-light"));
                    builder.AddAttribute(1265, "onclick", Click(() => SetTip(tip)));
                    builder.AddAttribute(1266, "disabled", _tenderComplete);
                    builder.AddContent(1267, percent);
                    builder.AddContent(1268, "% ");
                    builder.AddContent(1269, tip.ToString("C"));
                    builder.CloseElement();
                }
                builder.OpenElement(1270, "div");
                builder.AddAttribute(1271, "class", "input-group input-group-sm");
                builder.AddAttribute(1272, "style", "width: 9rem");
                builder.AddMarkupContent(1273, "<span class=\"input-group-text\">$</span>\r\n                                        ");
                builder.OpenElement(1274, "input");
                builder.AddAttribute(1275, "type", "number");
                builder.AddAttribute(1276, "class", "form-control");
                builder.AddAttribute(1277, "step", "0.01");
                builder.AddAttribute(1278, "min", "0");
                builder.AddAttribute(1279, "placeholder", "Other");
                // The custom tip is locked once the tender is complete and while a card payment is
                // in flight.
                builder.AddAttribute(1280, "disabled", _tenderComplete || _cardInFlight);
                builder.AddAttribute(1281, "value", BindConverter.FormatValue(_tipAmount, CultureInfo.InvariantCulture));
                // The custom tip is bound on oninput with the invariant culture, so _tipAmount
                // changes per keystroke.
                builder.AddAttribute(1282, "oninput", EventCallback.Factory.CreateBinder(this, (double value) => _tipAmount = value, _tipAmount, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(1283, "div");
            builder.AddAttribute(1284, "class", "input-group mb-3");
            builder.AddMarkupContent(1285, "<span class=\"input-group-text\">$</span>\r\n                                ");
            builder.OpenElement(1286, "input");
            builder.AddAttribute(1287, "type", "number");
            builder.AddAttribute(1288, "class", "form-control");
            builder.AddAttribute(1289, "step", "0.01");
            builder.AddAttribute(1290, "min", "0");
            builder.AddAttribute(1291, "disabled", _tenderComplete || _cardInFlight);
            builder.AddAttribute(1292, "value", BindConverter.FormatValue(_tenderAmount, CultureInfo.InvariantCulture));
            // The tender amount is bound on oninput, so the Apply button's enabled state follows
            // each keystroke.
            builder.AddAttribute(1293, "oninput", EventCallback.Factory.CreateBinder(this, (double value) => _tenderAmount = value, _tenderAmount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // While a card payment is in flight, Apply is replaced by Cancel card, which calls
            // CancelCardPayment.
            if (_cardInFlight)
            {
                builder.OpenElement(1294, "button");
                builder.AddAttribute(1295, "class", "btn btn-light-danger");
                builder.AddAttribute(1296, "onclick", Click(CancelCardPayment));
                builder.AddMarkupContent(1297, "<i class=\"fa-solid fa-xmark me-1\"></i> Cancel card\r\n                                    ");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(1298, "button");
                builder.AddAttribute(1299, "class", "btn btn-primary");
                builder.AddAttribute(1300, "onclick", ClickAsync(ApplyPaymentAsync));
                // Apply is disabled after completion or for an amount of zero or less.
                builder.AddAttribute(1301, "disabled", _tenderComplete || _tenderAmount <= 0d);
                builder.OpenElement(1302, "i");
                // SelectedPayTypeUsesReader switches the icon and label between "Charge card" and
                // "Apply".
                builder.AddAttribute(1303, "class", "fa-solid " + (SelectedPayTypeUsesReader ? "fa-credit-card" : "fa-check") + " me-1");
                builder.CloseElement();
                builder.AddMarkupContent(1304, "\r\n                                        ");
                builder.AddContent(1305, SelectedPayTypeUsesReader ? "Charge card" : "Apply");
                builder.CloseElement();
            }
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_tenderMessage))
            {
                builder.OpenElement(1306, "div");
                // _tenderMessageClass supplies the alert colour for _tenderMessage.
                builder.AddAttribute(1307, "class", "alert " + _tenderMessageClass + " py-2");
                builder.AddContent(1308, _tenderMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1309, "\r\n\r\n                        ");
            builder.OpenElement(1310, "div");
            builder.AddAttribute(1311, "class", "col-5");
            builder.OpenElement(1312, "div");
            builder.AddAttribute(1313, "class", "bg-light rounded p-3 mb-3");
            builder.OpenElement(1314, "div");
            builder.AddAttribute(1315, "class", "d-flex justify-content-between mb-1");
            builder.AddMarkupContent(1316, "<span class=\"text-muted\">Subtotal</span>\r\n                                    ");
            builder.OpenElement(1317, "span");
            builder.AddContent(1318, _ticket.Value.SubTotal.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1319, "\r\n                                ");
            builder.OpenElement(1320, "div");
            builder.AddAttribute(1321, "class", "d-flex justify-content-between mb-1");
            builder.AddMarkupContent(1322, "<span class=\"text-muted\">Tax</span>\r\n                                    ");
            builder.OpenElement(1323, "span");
            builder.AddContent(1324, _ticket.Value.Tax.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1325, "\r\n                                <div class=\"separator my-2\"></div>\r\n                                ");
            builder.OpenElement(1326, "div");
            builder.AddAttribute(1327, "class", "d-flex justify-content-between fw-bold fs-5");
            builder.AddMarkupContent(1328, "<span>Total</span>\r\n                                    ");
            builder.OpenElement(1329, "span");
            builder.AddAttribute(1330, "class", "text-primary");
            builder.AddContent(1331, _ticket.Value.Total.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The payments list appears only once a payment exists. Each row shows its pay type
            // and amount.
            if (_tenderPayments.Any())
            {
                builder.AddMarkupContent(1332, "<h6 class=\"fw-bold mb-2\">Payments</h6>");
                foreach (InteropPaymentInfo payment in _tenderPayments)
                {
                    builder.OpenElement(1333, "div");
                    builder.AddAttribute(1334, "class", "d-flex justify-content-between align-items-center py-1 border-bottom");
                    builder.OpenElement(1335, "span");
                    builder.AddAttribute(1336, "class", "fs-7");
                    builder.AddContent(1337, GetPayTypeName(payment.PayType));
                    // A payment's adjustment is noted only when nonzero, with sign and magnitude
                    // split the same way as in the quote strip.
                    if (payment.Adjustment != 0d)
                    {
                        builder.OpenElement(1338, "span");
                        builder.AddAttribute(1339, "class", "text-muted");
                        builder.AddContent(1340, "(incl. ");
                        builder.AddContent(1341, payment.Adjustment < 0d ? "-" : "+");
                        builder.AddContent(1342, Math.Abs(payment.Adjustment).ToString("C"));
                        builder.AddContent(1343, " adj.)");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(1344, "\r\n                                        ");
                    builder.OpenElement(1345, "span");
                    builder.AddAttribute(1346, "class", "fw-semibold");
                    builder.AddContent(1347, payment.Amount.ToString("C"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(1348, "<div class=\"separator my-2\"></div>");
            }
            builder.OpenElement(1349, "div");
            // _amountDue decides both the colour and the caption. Any positive value reads "Amount
            // Due" in red, and zero or less reads "Paid" in green.
            builder.AddAttribute(1350, "class", "d-flex justify-content-between fw-bold fs-4 " + (_amountDue > 0d ? "text-danger" : "text-success"));
            builder.OpenElement(1351, "span");
            builder.AddContent(1352, _amountDue > 0d ? "Amount Due" : "Paid");
            builder.CloseElement();
            builder.AddMarkupContent(1353, "\r\n                                ");
            builder.OpenElement(1354, "span");
            builder.AddContent(1355, _amountDue.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
            // Once the tender is complete with change owed, the change is shown large with a
            // reminder to hand it back. Before completion, a positive _changeDue gets only a
            // smaller line.
            if (_changeDue > 0d && _tenderComplete)
            {
                builder.OpenElement(1356, "div");
                builder.AddAttribute(1357, "class", "alert alert-warning text-center mt-3 mb-0 py-3");
                builder.AddMarkupContent(1358, "<div class=\"fw-bold text-uppercase fs-7 mb-1\">Change Due</div>\r\n                                    ");
                builder.OpenElement(1359, "div");
                builder.AddAttribute(1360, "class", "fw-bolder");
                builder.AddAttribute(1361, "style", "font-size: 2.6rem; line-height: 1.1;");
                builder.AddContent(1362, _changeDue.ToString("C"));
                builder.CloseElement();
                builder.AddMarkupContent(1363, "\r\n                                    ");
                builder.AddMarkupContent(1364, "<div class=\"fs-8 mt-1\">Hand it back, then press Done.</div>");
                builder.CloseElement();
            }
            else if (_changeDue > 0d)
            {
                builder.OpenElement(1365, "div");
                builder.AddAttribute(1366, "class", "d-flex justify-content-between fw-bold fs-4 text-warning mt-1");
                builder.AddMarkupContent(1367, "<span>Change Due</span>\r\n                                    ");
                builder.OpenElement(1368, "span");
                builder.AddContent(1369, _changeDue.ToString("C"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1370, "\r\n                ");
            builder.OpenElement(1371, "div");
            builder.AddAttribute(1372, "class", "modal-footer");
            // Clear Payments appears only before completion and is disabled until a payment
            // exists.
            if (!_tenderComplete)
            {
                builder.OpenElement(1373, "button");
                builder.AddAttribute(1374, "class", "btn btn-light");
                builder.AddAttribute(1375, "onclick", Click(ClearPayments));
                builder.AddAttribute(1376, "disabled", !_tenderPayments.Any());
                builder.AddMarkupContent(1377, "<i class=\"fa-solid fa-eraser me-1\"></i> Clear Payments\r\n                        ");
                builder.CloseElement();
            }
            builder.OpenElement(1378, "button");
            // The single footer button always runs CloseTender. It reads "Cancel" before
            // completion, "Done" after, and "Done — Change Given" when change is owed, and turns
            // large and green once complete.
            builder.AddAttribute(1379, "class", "btn " + (_tenderComplete ? "btn-success btn-lg px-5" : "btn-light"));
            builder.AddAttribute(1380, "onclick", Click(CloseTender));
            if (_tenderComplete && _changeDue > 0d)
            {
                builder.AddMarkupContent(1381, "<i class=\"fa-solid fa-check me-2\"></i>Done — Change Given");
            }
            else
            {
                builder.AddContent(1382, _tenderComplete ? "Done" : "Cancel");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- kitchen instruction ----
        if (_noteItem.HasValue)
        {
            // The instruction dialog is driven by _noteItem alone. A click on the backdrop runs
            // CloseNote.
            builder.OpenElement(1383, "div");
            builder.AddAttribute(1384, "class", "modal fade show d-block");
            builder.AddAttribute(1385, "style", "background: rgba(0,0,0,.5)");
            builder.AddAttribute(1386, "onclick", Click(CloseNote));
            builder.OpenElement(1387, "div");
            builder.AddAttribute(1388, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            // Stopping propagation on the dialog keeps clicks inside it from reaching the
            // backdrop's CloseNote handler.
            builder.AddEventStopPropagationAttribute(1389, "onclick", true);
            builder.OpenElement(1390, "div");
            builder.AddAttribute(1391, "class", "modal-content");
            builder.OpenElement(1392, "div");
            builder.AddAttribute(1393, "class", "modal-header");
            builder.AddMarkupContent(1394, "<h5 class=\"modal-title\"><i class=\"fa-solid fa-comment-dots me-2\"></i>Instruction\r\n                    </h5>\r\n                    ");
            builder.OpenElement(1395, "button");
            builder.AddAttribute(1396, "type", "button");
            builder.AddAttribute(1397, "class", "btn-close");
            builder.AddAttribute(1398, "onclick", Click(CloseNote));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1399, "\r\n                ");
            builder.OpenElement(1400, "div");
            builder.AddAttribute(1401, "class", "modal-body");
            builder.OpenElement(1402, "p");
            builder.AddAttribute(1403, "class", "text-muted fs-7 mb-2");
            builder.AddMarkupContent(1404, "\r\n                        Prints on the kitchen ticket under\r\n                        ");
            builder.OpenElement(1405, "strong");
            // An ItemId of 0 stands for the whole order. Otherwise the line's description is
            // named.
            builder.AddContent(1406, _noteItem.Value.ItemId == 0 ? "the whole order" : _noteItem.Value.Description);
            builder.CloseElement();
            builder.AddMarkupContent(1407, ".\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(1408, "\r\n                    ");
            builder.OpenElement(1409, "input");
            builder.AddAttribute(1410, "class", "form-control form-control-lg");
            builder.AddAttribute(1411, "placeholder", "No pickles");
            // Key presses go to NoteKeyDown, separately from the text binding.
            builder.AddAttribute(1412, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, NoteKeyDown));
            // AddAttribute with a name alone emits a boolean attribute. Browsers honour autofocus
            // when the element is inserted, so the box takes focus as the dialog opens.
            builder.AddAttribute(1413, "autofocus");
            builder.AddAttribute(1414, "value", BindConverter.FormatValue(_noteText));
            // The text is bound on oninput so the Add button's disabled state follows each
            // keystroke.
            builder.AddAttribute(1415, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _noteText = value, _noteText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(1416, "\r\n                    ");
            builder.OpenElement(1417, "div");
            builder.AddAttribute(1418, "class", "d-flex flex-wrap gap-2 mt-3");
            foreach (string quick in QuickNotes)
            {
                builder.OpenElement(1419, "button");
                builder.AddAttribute(1420, "class", "btn btn-sm btn-light-primary");
                // A quick note replaces whatever is in the box; it doesn't append.
                builder.AddAttribute(1421, "onclick", Click(() => _noteText = quick));
                builder.AddContent(1422, quick);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1423, "\r\n                ");
            builder.OpenElement(1424, "div");
            builder.AddAttribute(1425, "class", "modal-footer");
            builder.OpenElement(1426, "button");
            builder.AddAttribute(1427, "class", "btn btn-primary");
            // Add is disabled while the text is empty or whitespace only.
            builder.AddAttribute(1428, "disabled", string.IsNullOrWhiteSpace(_noteText));
            builder.AddAttribute(1429, "onclick", Click(SaveNote));
            builder.AddContent(1430, "Add");
            builder.CloseElement();
            builder.AddMarkupContent(1431, "\r\n                    ");
            builder.OpenElement(1432, "button");
            builder.AddAttribute(1433, "class", "btn btn-light");
            builder.AddAttribute(1434, "onclick", Click(CloseNote));
            builder.AddContent(1435, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- receipt ----
        if (_showReceipt && _receiptData != null)
        {
            // The receipt dialog needs both _showReceipt and non-null _receiptData, which it hands
            // to ReceiptView as its Receipt parameter.
            builder.OpenElement(1436, "div");
            builder.AddAttribute(1437, "class", "modal fade show d-block");
            builder.AddAttribute(1438, "tabindex", "-1");
            builder.AddAttribute(1439, "style", "background-color: rgba(0,0,0,0.6)");
            builder.OpenElement(1440, "div");
            builder.AddAttribute(1441, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.AddAttribute(1442, "style", "max-width: 400px;");
            builder.OpenElement(1443, "div");
            builder.AddAttribute(1444, "class", "modal-content");
            builder.OpenElement(1445, "div");
            builder.AddAttribute(1446, "class", "modal-header");
            builder.AddMarkupContent(1447, "<h5 class=\"modal-title\"><i class=\"fa-solid fa-receipt me-2\"></i>Receipt</h5>\r\n                    ");
            builder.OpenElement(1448, "button");
            builder.AddAttribute(1449, "type", "button");
            builder.AddAttribute(1450, "class", "btn-close");
            builder.AddAttribute(1451, "onclick", Click(() => _showReceipt = false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1452, "\r\n                ");
            builder.OpenElement(1453, "div");
            builder.AddAttribute(1454, "class", "modal-body p-0");
            builder.AddAttribute(1455, "style", "max-height: 70vh; overflow-y: auto;");
            builder.OpenComponent<ReceiptView>(1456);
            builder.AddComponentParameter(1457, "Receipt", _receiptData);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(1458, "\r\n                ");
            builder.OpenElement(1459, "div");
            builder.AddAttribute(1460, "class", "modal-footer");
            builder.OpenElement(1461, "button");
            builder.AddAttribute(1462, "class", "btn btn-primary");
            // Print is asynchronous through ClickAsync. Close only clears _showReceipt and leaves
            // _receiptData set.
            builder.AddAttribute(1463, "onclick", ClickAsync(PrintReceipt));
            builder.AddMarkupContent(1464, "<i class=\"fa-solid fa-print me-1\"></i> Print\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(1465, "\r\n                    ");
            builder.OpenElement(1466, "button");
            builder.AddAttribute(1467, "class", "btn btn-light");
            builder.AddAttribute(1468, "onclick", Click(() => _showReceipt = false));
            builder.AddContent(1469, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // ---- void reason ----
        if (_showVoidReason && _ticket.HasValue)
        {
            // One void dialog serves both the whole ticket and a single line. _voidingTicket picks
            // the title, and ConfirmVoid acts on the choice.
            builder.OpenElement(1470, "div");
            builder.AddAttribute(1471, "class", "modal fade show d-block");
            builder.AddAttribute(1472, "tabindex", "-1");
            builder.AddAttribute(1473, "style", "background-color: rgba(0,0,0,0.5)");
            builder.OpenElement(1474, "div");
            builder.AddAttribute(1475, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.OpenElement(1476, "div");
            builder.AddAttribute(1477, "class", "modal-content");
            builder.OpenElement(1478, "div");
            builder.AddAttribute(1479, "class", "modal-header");
            builder.OpenElement(1480, "h5");
            builder.AddAttribute(1481, "class", "modal-title");
            builder.AddMarkupContent(1482, "<i class=\"fa-solid fa-ban me-2 text-danger\"></i>");
            builder.AddContent(1483, _voidingTicket ? "Void Ticket" : "Void Item");
            builder.CloseElement();
            builder.AddMarkupContent(1484, "\r\n                    ");
            builder.OpenElement(1485, "button");
            builder.AddAttribute(1486, "type", "button");
            builder.AddAttribute(1487, "class", "btn-close");
            builder.AddAttribute(1488, "onclick", Click(() => _showVoidReason = false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1489, "\r\n                ");
            builder.OpenElement(1490, "div");
            builder.AddAttribute(1491, "class", "modal-body");
            builder.AddMarkupContent(1492, "<p class=\"fw-bold mb-3\">Select a reason:</p>\r\n                    ");
            builder.OpenElement(1493, "div");
            builder.AddAttribute(1494, "class", "d-flex flex-column gap-2 mb-3");
            foreach (InteropVoidReasonInfo r in _voidReasons)
            {
                builder.OpenElement(1495, "button");
                // The chosen reason is the button whose code equals _selectedVoidReason. Pressing
                // a reason only records it.
                builder.AddAttribute(1496, "class", "btn " + (r.ReasonCode == _selectedVoidReason ? "btn-danger" : "btn-light") + " text-start");
                builder.AddAttribute(1497, "onclick", Click(() => _selectedVoidReason = r.ReasonCode));
                builder.AddContent(1498, r.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1499, "\r\n                    ");
            builder.OpenElement(1500, "div");
            builder.AddAttribute(1501, "class", "mb-3");
            builder.AddMarkupContent(1502, "<label class=\"form-label fw-bold fs-7\">Comment (optional)</label>\r\n                        ");
            builder.OpenElement(1503, "input");
            builder.AddAttribute(1504, "type", "text");
            builder.AddAttribute(1505, "class", "form-control");
            builder.AddAttribute(1506, "placeholder", "Add a comment...");
            builder.AddAttribute(1507, "value", BindConverter.FormatValue(_voidComment));
            // The optional comment is bound on onchange, so it is committed when the field loses
            // focus or the operator presses Enter.
            builder.AddAttribute(1508, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _voidComment = value, _voidComment));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1509, "\r\n                ");
            builder.OpenElement(1510, "div");
            builder.AddAttribute(1511, "class", "modal-footer");
            builder.OpenElement(1512, "button");
            builder.AddAttribute(1513, "class", "btn btn-danger");
            // Confirm Void is never disabled here, so ConfirmVoid sees whatever
            // _selectedVoidReason holds.
            builder.AddAttribute(1514, "onclick", Click(ConfirmVoid));
            builder.AddMarkupContent(1515, "<i class=\"fa-solid fa-ban me-1\"></i> Confirm Void\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(1516, "\r\n                    ");
            builder.OpenElement(1517, "button");
            builder.AddAttribute(1518, "class", "btn btn-light");
            builder.AddAttribute(1519, "onclick", Click(() => _showVoidReason = false));
            builder.AddContent(1520, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The approval component is always in the tree. Its Show parameter, not a surrounding
        // condition, decides whether it is visible, and the other parameters tell it which
        // permission, action, ticket and amount are being approved.
        builder.OpenComponent<ManagerApproval>(1521);
        builder.AddComponentParameter(1522, "Show", _showApproval);
        builder.AddComponentParameter(1523, "Permission", _approvalPermission);
        builder.AddComponentParameter(1524, "Action", _approvalAction);
        builder.AddComponentParameter(1525, "TicketId", _approvalTicketId);
        builder.AddComponentParameter(1526, "Amount", _approvalAmount);
        // On approval the component reports an int to OnApproved. Its cancel path calls
        // CancelApproval.
        builder.AddComponentParameter(1527, "OnApproved", EventCallback.Factory.Create<int>(this, OnApproved));
        builder.AddComponentParameter(1528, "OnCancel", EventCallback.Factory.Create(this, CancelApproval));
        builder.CloseComponent();

        // ---- parked tickets ----
        if (_showParked)
        {
            // The parked-tickets dialog lists each parked ticket with its label, item count, total
            // and table, each with a Retrieve button.
            builder.OpenElement(1529, "div");
            builder.AddAttribute(1530, "class", "modal fade show d-block");
            builder.AddAttribute(1531, "tabindex", "-1");
            builder.AddAttribute(1532, "style", "background-color: rgba(0,0,0,0.5)");
            builder.OpenElement(1533, "div");
            builder.AddAttribute(1534, "class", "modal-dialog modal-fullscreen-md-down modal-dialog-centered");
            builder.OpenElement(1535, "div");
            builder.AddAttribute(1536, "class", "modal-content");
            builder.OpenElement(1537, "div");
            builder.AddAttribute(1538, "class", "modal-header");
            builder.OpenElement(1539, "h5");
            builder.AddAttribute(1540, "class", "modal-title");
            builder.AddMarkupContent(1541, "<i class=\"fa-solid fa-pause me-2\"></i>Parked Tickets (");
            builder.AddContent(1542, _parkedTickets.Count);
            builder.AddContent(1543, ")");
            builder.CloseElement();
            builder.AddMarkupContent(1544, "\r\n                    ");
            builder.OpenElement(1545, "button");
            builder.AddAttribute(1546, "type", "button");
            builder.AddAttribute(1547, "class", "btn-close");
            builder.AddAttribute(1548, "onclick", Click(() => _showParked = false));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1549, "\r\n                ");
            builder.OpenElement(1550, "div");
            builder.AddAttribute(1551, "class", "modal-body");
            builder.AddAttribute(1552, "style", "max-height: 400px; overflow-y: auto;");
            foreach (InteropParkedTicketInfo pt in _parkedTickets)
            {
                builder.OpenElement(1553, "div");
                builder.AddAttribute(1554, "class", "d-flex justify-content-between align-items-center py-2 border-bottom");
                builder.OpenElement(1555, "div");
                builder.OpenElement(1556, "span");
                builder.AddAttribute(1557, "class", "fw-bold");
                builder.AddContent(1558, "#");
                builder.AddContent(1559, pt.TicketNumber);
                builder.CloseElement();
                // The label and table parts appear only when their strings are non-empty.
                if (!string.IsNullOrEmpty(pt.ParkedLabel))
                {
                    builder.OpenElement(1560, "span");
                    builder.AddAttribute(1561, "class", "text-muted ms-2");
                    builder.AddContent(1562, "— ");
                    builder.AddContent(1563, pt.ParkedLabel);
                    builder.CloseElement();
                }
                builder.AddMarkupContent(1564, "<br>\r\n                                ");
                builder.OpenElement(1565, "span");
                builder.AddAttribute(1566, "class", "fs-8 text-muted");
                builder.AddContent(1567, pt.ItemCount);
                builder.AddContent(1568, " items · ");
                builder.AddContent(1569, pt.Total.ToString("C"));
                builder.CloseElement();
                if (!string.IsNullOrEmpty(pt.TableNumber))
                {
                    builder.OpenElement(1570, "span");
                    builder.AddAttribute(1571, "class", "fs-8 text-muted");
                    builder.AddContent(1572, " · Table ");
                    builder.AddContent(1573, pt.TableNumber);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(1574, "\r\n                            ");
                builder.OpenElement(1575, "button");
                builder.AddAttribute(1576, "class", "btn btn-sm btn-primary");
                // pt is the foreach variable, so each Retrieve passes its own parked ticket.
                builder.AddAttribute(1577, "onclick", Click(() => RetrieveParkedTicket(pt)));
                builder.AddMarkupContent(1578, "<i class=\"fa-solid fa-play me-1\"></i> Retrieve\r\n                            ");
                builder.CloseElement();
                builder.CloseElement();
            }
            // The dialog covers an empty list with a message of its own.
            if (!_parkedTickets.Any())
            {
                builder.AddMarkupContent(1579, "<div class=\"text-muted text-center py-3\">No parked tickets.</div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(1580, "\r\n                ");
            builder.OpenElement(1581, "div");
            builder.AddAttribute(1582, "class", "modal-footer");
            builder.OpenElement(1583, "button");
            builder.AddAttribute(1584, "class", "btn btn-light");
            builder.AddAttribute(1585, "onclick", Click(() => _showParked = false));
            builder.AddContent(1586, "Close");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The stylesheet is emitted as one markup block at the end of the component, so its rules
        // exist only while this page is rendered. Besides the look, it defines --pos-btn-w/h, the
        // grid's cell bounds, --pos-action-bar-h (which the screen's inline height subtracts) and
        // the phone layout under 768px, which hides the action bar, shows the phone bar and shows
        // the ticket panel only under .pos-ticket-open.
        builder.AddMarkupContent(1587, """
            <style>
                /* One button footprint, used by the category strip AND as the largest cell
                   the menu grid will use. They were 104x56 and 170x88, so a sparse content
                   screen drew buttons half again the size of the strip above it and the two
                   rows read as different kinds of thing.

                   Smaller than the legacy's own median, which was 15% x 12% of the screen
                   (about 205x92 at 1366x768). Deliberately: the legacy gave the menu the
                   whole panel, and we keep a ticket beside it, so matching its absolute
                   size would cost columns. Matching the strip is what makes the screen look
                   like one thing. */
                :root {
                    --pos-btn-w: 128px;
                    --pos-btn-h: 62px;
                }

                /* One definition of a button's footprint. posMenuGridCapacity() in
                   index.html reads these same custom properties to work out how many fit,
                   so the layout and the page size cannot disagree. */
                .pos-menu-grid {
                    /* Bounds, not a fixed size. posMenuFit() picks the largest cell between
                       these at which the whole menu fits, so a short menu gets big buttons
                       and the 57-button Pizza screen shrinks to hold them all -- which is
                       what the legacy did by hand, at about 143x77px on a 1024x768 panel.
                       The minimum is the smallest target still comfortable with a finger;
                       below it the menu pages rather than shrink further. */
                    --cell-max-w: var(--pos-btn-w);
                    --cell-max-h: var(--pos-btn-h);
                    --cell-min-w: 92px;
                    --cell-min-h: 52px;
                    --cell-w: 150px;
                    --cell-h: 72px;
                    --cell-gap: 8px;
                    --head-h: 26px;
                    /* The pager's outer height (72px + 6px margin), which posMenuFit
                       reserves when a menu will page, so the pager appearing never
                       changes the space the menu was measured against. */
                    --pager-h: 78px;
                    display: grid;
                    grid-template-columns: repeat(auto-fill, minmax(var(--cell-w), 1fr));
                    /* Content-sized rows, so a label row costs its own small height rather
                       than a whole row of cells. Buttons carry an explicit height instead. */
                    grid-auto-rows: min-content;
                    gap: var(--cell-gap);
                    align-content: start;
                    overflow: hidden;
                }
                /* A section head spans its own content-sized row (26px), not a row of
                   cells; the fit and the paginator both budget it that way. */
                .pos-menu-section-head {
                    grid-column: 1 / -1;
                    display: flex;
                    align-items: center;
                    height: var(--head-h);
                }

                /* The category strip. Sized to stay on one line for the ten categories the
                   Cyletia data carries; it wraps rather than scrolls if a store has more,
                   because a category you have to scroll to find is one you will not find. */
                /* The ticket is always visible, but on a small panel it must not eat the
                   width the menu needs. At 1024x768 a fixed 360px column leaves 6 columns
                   of buttons where 7 fit -- and the 57-button Pizza screen turns on exactly
                   that. */
                .pos-ticket-panel { width: 360px; min-width: 360px; }

                /* The ticket header flows at every width, not only on a phone. The theme
                   gives a card header one fixed 70px row; the title (ticket number,
                   occasion, seat, "N not sent") and the toolbar (End Seat, Future Order,
                   End Table, No Sale) both wrap on a 300-360px panel, and a fixed-height
                   header painted the second toolbar row under the quote bar. */
                .pos-ticket-panel .card-header {
                    display: flex; flex-wrap: wrap; height: auto; min-height: 0;
                    row-gap: 4px;
                }
                .pos-ticket-panel .card-header .card-title { flex-wrap: wrap; margin: 0; }
                .pos-ticket-panel .card-header .card-toolbar { flex-wrap: wrap; margin: 0; }

                @media (max-width: 1400px) {
                    .pos-ticket-panel { width: 300px; min-width: 300px; }
                }
                @media (max-width: 1150px) {
                    .pos-ticket-panel { width: 260px; min-width: 260px; }
                }

                .pos-category-strip {
                    display: flex;
                    flex-wrap: wrap;
                    gap: 6px;
                    padding: 0 1.25rem 10px 1.25rem;
                    border-bottom: 2px solid rgba(0,0,0,0.10);
                    flex: 0 0 auto;
                }
                .pos-cat-btn {
                    min-width: var(--pos-btn-w);
                    min-height: var(--pos-btn-h);
                    padding: 6px 12px;
                    border: 1px solid rgba(0,0,0,0.15);
                    border-bottom: 3px solid transparent;
                    border-radius: 4px 4px 0 0;
                    font-weight: 700;
                    font-size: 0.9rem;
                    line-height: 1.15;
                    cursor: pointer;
                    transition: filter 0.12s;
                }
                .pos-cat-btn:active { filter: brightness(0.85); }
                /* Lit, raised, and joined to the content below it -- three cues rather than
                   one, because on a bright counter a colour change alone is easy to miss. */
                .pos-cat-btn.active {
                    border-bottom-color: #1b84ff;
                    outline: 2px solid #1b84ff;
                    outline-offset: -2px;
                    box-shadow: 0 -2px 6px rgba(27,132,255,0.35);
                    filter: none;
                }

                /* Fixed height on purpose. The pager sits in the same flex column as the
                   grid that is measured to decide the page count, so anything that lets its
                   height vary with the number of pages is a feedback loop. */
                /* A screen you must finish scrolls rather than pages.
                   Paging a modal screen hides its exit: the Done button ended up on page 2
                   of the modifier menu, so the operator had to know to turn the page to
                   finish. Legacy 'X' is literally "Sub Menu Done" -> go_back_a_screen()
                   (NGMenu.cpp:265), and its screens never paged at all -- everything was on
                   one screen by construction. Scrolling keeps that continuity when a screen
                   is too big for the panel; on every menu in this data it never triggers. */
                .pos-menu-scroll { overflow-y: auto; }

                .pos-quote-bar {
                    display: flex;
                    flex-wrap: wrap;      /* "Quoted N min" drops to its own line on a 300px panel */
                    align-items: center;
                    gap: .5rem;
                    row-gap: .25rem;
                    padding: 0 1.25rem .5rem 1.25rem;
                }

                .pos-quote-btn {
                    display: flex;
                    align-items: center;
                    gap: .4rem;
                    border: 1px solid var(--bs-border-color);
                    border-radius: .475rem;
                    background: var(--bs-gray-100);
                    color: var(--bs-gray-800);
                    font-size: .8rem;
                    padding: .25rem .6rem;
                    white-space: nowrap;
                }

                .pos-quote-btn:hover { background: var(--bs-gray-200); }
                .pos-quote-btn b { font-size: .95rem; color: var(--bs-primary); }

                .pos-quote-promised {
                    margin-left: auto;
                    font-size: .75rem;
                    color: var(--bs-gray-600);
                    white-space: nowrap;
                }

                .pos-quote-display {
                    border: 1px solid var(--bs-border-color);
                    border-radius: .475rem;
                    background: var(--bs-gray-100);
                    font-size: 2.2rem;
                    font-weight: 700;
                    text-align: right;
                    padding: .25rem .75rem;
                    margin-bottom: .75rem;
                }

                .pos-tenkey {
                    display: grid;
                    grid-template-columns: repeat(3, 1fr);
                    gap: .4rem;
                }

                .pos-key {
                    border: 1px solid var(--bs-border-color);
                    border-radius: .475rem;
                    background: #fff;
                    font-size: 1.4rem;
                    font-weight: 600;
                    padding: .55rem 0;
                }

                .pos-key:hover { background: var(--bs-gray-100); }
                .pos-key-wide { grid-column: span 2; }
                .pos-key-clear { color: var(--bs-danger); font-size: 1rem; }

                .pos-menu-pager {
                    display: flex;
                    align-items: center;
                    gap: 12px;
                    height: 72px;
                    padding-top: 10px;
                    margin-top: 6px;
                    border-top: 1px solid rgba(0,0,0,0.08);
                    flex: 0 0 auto;
                }
                .pos-page-count {
                    flex-grow: 1;
                    text-align: center;
                    font-weight: 700;
                    font-size: 0.95rem;
                    color: #4b5675;
                    white-space: nowrap;
                }
                .pos-page-btn {
                    min-width: 130px;
                    min-height: 52px;
                    padding: 8px 18px;
                    border: 1px solid rgba(0,0,0,0.15);
                    border-radius: 4px;
                    background: #f1f3f8;
                    font-weight: 700;
                    font-size: 0.95rem;
                    cursor: pointer;
                }
                .pos-page-btn:disabled { opacity: 0.4; cursor: default; }
                .pos-page-btn:not(:disabled):active { filter: brightness(0.85); }
                .pos-page-dots { display: flex; gap: 6px; flex-wrap: wrap; flex-grow: 1; justify-content: center; }
                .pos-page-dot {
                    min-width: 44px;
                    min-height: 44px;
                    border: 1px solid rgba(0,0,0,0.15);
                    border-radius: 4px;
                    background: #fff;
                    font-weight: 700;
                    cursor: pointer;
                }
                .pos-page-dot.active { background: #1b84ff; color: #fff; border-color: #1b84ff; }

                .pos-menu-btn {
                    min-width: 0;
                    height: var(--cell-h);
                    padding: 6px 10px;
                    overflow: hidden;
                    border: 1px solid rgba(0,0,0,0.15);
                    border-radius: 4px;
                    font-weight: 600;
                    font-size: 0.9rem;
                    cursor: pointer;
                    text-align: center;
                    transition: filter 0.15s;
                    display: flex;
                    flex-direction: column;
                    align-items: center;
                    justify-content: center;
                    gap: 2px;
                }
                .pos-menu-btn:hover { filter: brightness(0.85); }
                .pos-menu-btn:active { filter: brightness(0.7); }
                /* A chosen size or crust stays lit while it applies. The legacy screen kept
                   the pressed button down for exactly this: it is the only thing on screen
                   that says which crust the next product will be built on. */
                .pos-menu-btn-selected {
                    outline: 3px solid #1b84ff;
                    outline-offset: -3px;
                    filter: brightness(0.9);
                    box-shadow: inset 0 2px 6px rgba(0,0,0,0.35);
                }
                .btn-price { font-size: 0.8rem; opacity: 0.9; font-weight: 700; }
                .btn-icon { font-size: 0.7rem; opacity: 0.7; }

                /* Modern buttons (Settings > Menu buttons). White face, dark caption, the
                   button's colour as a 4px top edge (--btn-accent, set per button). Press
                   and hover shade the face instead of darkening a colour that is no longer
                   there; a chosen size or crust stays lit in blue as in Classic. */
                .pos-style-modern .pos-menu-btn {
                    background: #fff;
                    color: #1F2328;
                    border: 1px solid #D9DBE0;
                    border-top: 4px solid var(--btn-accent, #D9DBE0);
                    border-radius: 6px;
                }
                .pos-style-modern .pos-menu-btn:hover { filter: none; background: #F6F7F9; }
                .pos-style-modern .pos-menu-btn:active { filter: none; background: #E9ECF0; }
                .pos-style-modern .pos-menu-btn .btn-price { color: #57606A; opacity: 1; font-weight: 600; }
                .pos-style-modern .pos-menu-btn-selected {
                    background: #EAF3FF;
                    outline: 3px solid #1b84ff;
                    outline-offset: -3px;
                    box-shadow: none;
                    filter: none;
                }
                .pos-style-modern .pos-cat-btn {
                    background: #fff;
                    color: #1F2328;
                    border: 1px solid #D9DBE0;
                    border-bottom: 3px solid var(--btn-accent, #D9DBE0);
                }
                .pos-style-modern .pos-cat-btn:active { filter: none; background: #E9ECF0; }
                .pos-style-modern .pos-cat-btn.active { background: #EAF3FF; border-bottom-color: #1b84ff; }

                /* ---- the phone layout -------------------------------------------------
                   Below 768px CSS pixels (a 5-inch handheld is 360-412 wide) the two
                   columns cannot share the screen. The menu keeps it; the ticket becomes a
                   full-screen panel behind a bar at the bottom that always shows what the
                   ticket comes to. Nothing above changes: the same markup, the same state,
                   the same engine calls -- the desktop and the handheld differ only here.
                   posMenuFit() measures the narrower grid and picks three columns of
                   finger-sized cells on its own. */
                .pos-phone-bar, .pos-phone-back { display: none; }

                /* The row above the categories: back, builder state, the ticket's actions,
                   the quote. Wraps rather than clips, and takes only the height it needs. */
                .pos-order-toolbar {
                    display: flex; flex-wrap: wrap; align-items: center;
                    gap: 6px 8px;
                    padding: 10px 1.25rem 6px 1.25rem;
                }
                .pos-order-toolbar-gap { flex: 1 1 auto; }
                .pos-order-toolbar .pos-quote-bar { padding: 0; }

                /* Seat dividers on the ticket once a table has more than one. */
                .pos-seat-divider {
                    font-size: .8rem; font-weight: 700; color: var(--bs-primary, #009ef7);
                    border-bottom: 1px dashed var(--bs-primary, #009ef7);
                    margin-top: 6px; padding-bottom: 2px;
                }
                .pos-seat-ringing {
                    color: var(--bs-gray-600, #7e8299);
                    border-bottom: 1px dotted var(--bs-gray-400, #b5b5c3);
                }

                /* The action bar: one row, full width, every button the same finger-sized
                   height; Pay twice as wide. The screen above subtracts --pos-action-bar-h
                   so the menu grid is measured against what is left. */
                :root { --pos-action-bar-h: 76px; }
                .pos-action-bar {
                    height: var(--pos-action-bar-h);
                    display: flex; gap: 10px; align-items: stretch;
                    padding: 10px 0 6px 0;
                }
                .pos-action {
                    flex: 1 1 0; min-width: 0;
                    display: flex; align-items: center; justify-content: center; gap: 8px;
                    font-size: 1.05rem; font-weight: 600;
                    padding: 0 8px;
                }
                .pos-action i { font-size: 1.1rem; }
                .pos-action-pay { flex: 2 1 0; font-size: 1.15rem; }
                @media (max-width: 1150px) {
                    :root { --pos-action-bar-h: 64px; }
                    .pos-action { font-size: .95rem; gap: 6px; }
                    .pos-action-pay { font-size: 1rem; }
                }

                @media (max-width: 767.98px) {
                    .pos-action-bar { display: none; }
                    .pos-screen {
                        height: calc(100vh - var(--kt-app-header-height, 70px) - var(--pos-phone-bar-h)) !important;
                        gap: 0 !important;
                    }
                    :root { --pos-phone-bar-h: 64px; }

                    .pos-ticket-panel {
                        position: fixed;
                        left: 0; right: 0;
                        top: var(--kt-app-header-height, 70px);
                        bottom: var(--pos-phone-bar-h);
                        width: auto !important; min-width: 0 !important;
                        z-index: 1035;
                        display: none;
                        padding: 6px;
                        background: #f5f6f8;
                    }
                    .pos-screen.pos-ticket-open .pos-ticket-panel { display: block; }
                    .pos-phone-back { display: inline-flex; }

                    .pos-phone-bar {
                        position: fixed; left: 0; right: 0; bottom: 0;
                        height: var(--pos-phone-bar-h);
                        z-index: 1036;
                        display: flex; gap: 8px; padding: 8px;
                        background: #fff;
                        border-top: 1px solid rgba(0,0,0,0.12);
                        box-shadow: 0 -4px 12px rgba(0,0,0,0.08);
                    }
                    .pos-phone-bar-main {
                        flex: 1 1 auto; min-width: 0;
                        display: flex; align-items: center; gap: 10px;
                        border: 0; border-radius: 8px; padding: 0 12px;
                        background: #f1f3f8; color: #252f4a;
                        font-weight: 600; font-size: 0.95rem; text-align: left;
                    }
                    .pos-phone-bar-main span { overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
                    .pos-phone-bar-main b { margin-left: auto; font-size: 1.05rem; color: #1b84ff; }
                    .pos-phone-bar-pay { flex: 0 0 auto; min-width: 88px; font-weight: 700; }

                    /* The category strip scrolls sideways instead of wrapping: two wrapped
                       rows of categories would take a third of a phone's height. */
                    .pos-category-strip {
                        flex-wrap: nowrap; overflow-x: auto;
                        padding: 0 .75rem 8px .75rem;
                        scrollbar-width: none;
                    }
                    .pos-category-strip::-webkit-scrollbar { display: none; }
                    .pos-cat-btn { flex: 0 0 auto; }

                    .pos-screen .card-header { padding-left: .75rem !important; padding-right: .75rem !important; flex-wrap: wrap; }
                    .pos-screen .card-title { flex-wrap: wrap; gap: 6px !important; }
                    .pos-screen .card-toolbar { flex-wrap: wrap; gap: 4px !important; }
                    .pos-quote-bar { padding: 0 .75rem .5rem .75rem; flex-wrap: wrap; }

                    /* Cells: a thumb, not a fingertip. The fit routine reads these. The
                       minimum width is what lets three columns fit a 360px screen
                       (3 x 88 + 2 gaps inside the ~300px the card leaves): at 96px the
                       fit stopped at two columns and paged a nine-button menu. */
                    .pos-menu-grid { --cell-min-w: 88px; --cell-min-h: 52px; --cell-gap: 6px; }
                    .pos-menu-btn { font-size: 0.85rem; padding: 4px 6px; }

                    /* The pager shares one row with the count; the buttons give way. */
                    .pos-menu-pager { gap: 6px; }
                    .pos-menu-pager .pos-page-btn { flex: 1 1 0; min-width: 0; padding-left: 8px; padding-right: 8px; }
                    .pos-page-count { flex: 0 0 auto; }

                    /* The ticket header flows instead of being one 70px row: on a phone
                       the title and the toolbar each wrap, and a fixed-height header let
                       the second toolbar row run under the quote bar. */
                    .pos-ticket-panel .card-header {
                        display: block; height: auto; min-height: 0;
                        padding-top: .75rem !important; padding-bottom: .25rem !important;
                    }
                    /* The card is a flex column of fixed height. With eight footer
                       buttons at touch size its content exceeds it, and a flex column
                       takes the difference out of whichever child will shrink -- the
                       header, whose overflow then painted under the quote bar. Only the
                       item list may shrink; it scrolls. */
                    .pos-ticket-panel .card-header,
                    .pos-ticket-panel .pos-quote-bar,
                    .pos-ticket-panel .card-footer { flex-shrink: 0; }
                    /* ...and on a phone the ticket scrolls as ONE column: header, lines,
                       totals, buttons. The desktop's fixed-height card with a scrolling
                       list inside it left the list one line tall and the last buttons
                       below the screen once the footer grew to touch size. */
                    .pos-ticket-panel { overflow-y: auto; -webkit-overflow-scrolling: touch; }
                    .pos-ticket-panel .card { height: auto !important; min-height: 100%; }
                    .pos-ticket-panel .card-body { overflow: visible !important; flex: 0 0 auto; min-height: 0; }
                    .pos-ticket-panel .card-footer .d-flex.gap-2 > .btn { min-height: 42px; }
                    .pos-ticket-panel .card-title { display: flex; margin-bottom: 6px; }
                    .pos-ticket-panel .card-toolbar { display: flex; margin: 0 0 4px 0; }
                    .pos-ticket-panel .card-toolbar .btn { min-height: 38px; }

                    /* Ticket lines and their actions at touch size. */
                    .pos-ticket-panel .btn-icon { width: 36px !important; height: 36px !important; }
                    .pos-ticket-panel .card-footer .d-flex.gap-2 { flex-wrap: wrap; }
                    .pos-ticket-panel .card-footer .d-flex.gap-2 > .btn { flex: 1 1 45%; min-height: 44px; }
                    .pos-ticket-panel .card-footer { padding-left: .75rem; padding-right: .75rem; }
                    .pos-ticket-panel .card-body { padding-left: .75rem; padding-right: .75rem; }

                    /* Modals are full screen here (modal-fullscreen-md-down); inside them
                       the tender's two columns stack and every small button grows to a
                       touch target. */
                    .modal .row > .col-7, .modal .row > .col-5 { flex: 0 0 100%; max-width: 100%; }
                    .modal .btn-sm { min-height: 42px; }
                    .modal .modal-body { padding: 1rem; }
                }
            </style>
            """);
    }
}
