/*
 * Renders a page listing scheduled orders from FutureOrderService with their status and kitchen
 * start time, plus dialogs to view, move or cancel an order that is still waiting. Each action
 * follows the same path: a button sets one of the _selected, _moving or _cancelling fields, the
 * render pass opens the matching modal, and a confirm handler calls the service. Every confirm
 * handler then reports the result through Say and calls Reload to fetch the list again. Background
 * releases from FutureOrderReleaser also trigger a reload, marshalled onto the render thread. A
 * cancel by an employee without void rights waits for a ManagerApproval callback before it goes
 * through.
 */
using System.Globalization;
using GarmeTo.POS.Pages.Components;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

/// <summary>
/// Future (scheduled) orders an operator can watch over: which are waiting, when the kitchen
/// releases each one, and the controls to act on the ones still waiting.
/// </summary>
[Route("/FutureOrders")]
public class FutureOrders : CosmicMainLayoutPageComponentBase, IDisposable
{
    /// <summary>
    /// Dependency injection fills these before OnInitializedAsync runs, so the default!
    /// placeholders are never read as null by the handlers below.
    /// </summary>
    [Inject] private FutureOrderReleaser Releaser { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private FutureOrderService FutureSvc { get; set; } = default!;
    [Inject] private PosEngine Engine { get; set; } = default!;

    /// <summary>The future orders on show.</summary>
    private List<FutureOrderService.View> _views = new();
    /// <summary>
    /// Loaded once in OnInitializedAsync and not refreshed by Reload; they are lookup lists used by
    /// GetOccasionName and the cancel dialog's reason dropdown.
    /// </summary>
    private List<InteropOccasionInfo> _occasions = new();
    private List<InteropVoidReasonInfo> _voidReasons = new();
    /// <summary>
    /// Line items of the order in the details modal, fetched by ViewOrder at the same moment
    /// _selected is set, so the two always describe the same ticket.
    /// </summary>
    private List<InteropItemInfo> _selectedItems = new();

    /// <summary>The order whose details are open, null to close.</summary>
    private FutureOrderService.View? _selected;

    /// <summary>An order whose date or time is being changed, and what is being keyed in.</summary>
    private FutureOrderService.View? _moving;
    /// <summary>
    /// Defaults only; OpenMove overwrites the date, time and extra minutes before the move dialog
    /// is first drawn.
    /// </summary>
    private DateTime _moveDate = DateTime.Today;
    private TimeOnly _moveTime = new(18, 0);
    /// <summary>
    /// Extra minutes bound to the number input of the move dialog and passed to Reschedule; it
    /// starts from the order's own ExtraTime.
    /// </summary>
    private int _moveExtra;

    /// <summary>How many minutes the kitchen is set to prepare each order ahead of its time.</summary>
    private int _cookTime;

    /// <summary>An order being cancelled, and what is being entered for it.</summary>
    private FutureOrderService.View? _cancelling;
    /// <summary>
    /// Reason code of the chosen void reason; it matches an option value of the reason select,
    /// which is a ReasonCode.
    /// </summary>
    private int _cancelReason;
    private string _cancelNote = "";

    /// <summary>
    /// True while SendNow awaits the service; every action button of a waiting row reads it as its
    /// disabled attribute, so a second send or a move cannot start mid-call.
    /// </summary>
    private bool _busy;

    /// <summary>The last thing said — an outcome that has to stay on screen until it is seen.</summary>
    private string? _message;
    /// <summary>
    /// Bootstrap alert class chosen by Say: alert-success for a good outcome, alert-warning
    /// otherwise.
    /// </summary>
    private string _messageClass = "";

    /// <summary>
    /// Set with the message when a cancel was refused because the order was paid by card, so the
    /// ticket can be opened in Tickets to refund it there.
    /// </summary>
    private int _refundTicketId;

    // A ManagerApproval modal, shown when the signed-in employee may not void. The cancel completes
    // in the approval callback.
    private bool _askApproval;
    /// <summary>
    /// Human-readable description of the cancel, shown by the ManagerApproval modal; ConfirmCancel
    /// fills it just before setting _askApproval.
    /// </summary>
    private string _approvalAction = "";

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder: a header with counts, an optional message
    /// alert, the orders table, then whichever modals are open and the approval component. Each
    /// sequence number is a fixed constant tied to its place in this source, and Blazor diffs by
    /// these numbers, so they must stay unique and unchanged per call site; inside loops every row
    /// reuses the same numbers, which is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Card header: title, waiting count and the overdue and due badges, followed by a toolbar
        // note explaining how the kitchen start time is derived.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header border-0 pt-6");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-title d-flex align-items-center gap-3");
        builder.AddMarkupContent(6, "<span class=\"fw-bold fs-5\">Future Orders</span> ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "text-muted fs-7");
        // Counts every view whose Waiting flag is set, regardless of whether it is overdue, due or
        // upcoming.
        builder.AddContent(9, _views.Count(v => v.Waiting));
        builder.AddContent(10, " waiting");
        builder.CloseElement();
        // Each badge appears only when at least one order has that status, so an empty list or a
        // list with none overdue draws no red badge at all.
        if (_views.Any(v => v.Status == FutureOrderService.Status.Overdue))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "badge badge-light-danger");
            builder.AddContent(13, _views.Count(v => v.Status == FutureOrderService.Status.Overdue));
            builder.AddContent(14, " overdue");
            builder.CloseElement();
        }
        if (_views.Any(v => v.Status == FutureOrderService.Status.Due))
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "badge badge-light-warning");
            builder.AddContent(17, _views.Count(v => v.Status == FutureOrderService.Status.Due));
            builder.AddContent(18, " due now");
            builder.CloseElement();
        }
        builder.CloseElement();
        // Whitespace markup kept between sibling elements so the browser spaces them as it would
        // in written markup.
        builder.AddMarkupContent(19, " ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card-toolbar");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "text-muted fs-8");
        // Shows the rule with the current cook time; for example with a cook time of 20 and 10
        // extra minutes, an order scheduled at 19:00 would start at 18:30. The minus sign is a
        // literal character in the markup.
        builder.AddMarkupContent(24, "Kitchen starts = scheduled time − cook time (");
        builder.AddContent(25, _cookTime);
        builder.AddMarkupContent(26, " min) − extra minutes");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card-body pt-0");
        // The message alert stays until its close button is pressed; a new Say overwrites it. Its
        // colour comes from _messageClass.
        if (_message != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "alert " + _messageClass + " py-2 d-flex align-items-center gap-2");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "flex-grow-1");
            builder.AddContent(34, _message);
            builder.CloseElement();
            // The Open in Tickets button is only offered when DoCancel found a card payment it
            // could not refund and put the ticket id into _refundTicketId.
            if (_refundTicketId > 0)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn btn-sm btn-light-primary");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Navigation.NavigateTo($"/Tickets?ticketId={_refundTicketId}")));
                builder.AddContent(38, "Open in Tickets");
                builder.CloseElement();
            }
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "type", "button");
            builder.AddAttribute(41, "class", "btn-close");
            // Closing clears both the text and the refund ticket, so a later message never
            // inherits an old refund button.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _message = null;
                _refundTicketId = 0;
            }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The table header is emitted as one markup block because it never changes between
        // renders.
        builder.OpenElement(43, "table");
        builder.AddAttribute(44, "class", "table align-middle table-row-dashed fs-6 gy-4");
        builder.AddMarkupContent(45,
            "<thead><tr class=\"text-start text-muted fw-bold fs-7 text-uppercase gs-0\">" +
            "<th>Ticket #</th> <th>Occasion</th> <th>Scheduled</th> <th>Kitchen starts</th> " +
            "<th class=\"text-end\">Total</th> <th class=\"text-center\">Status</th> " +
            "<th class=\"text-end\">Actions</th></tr></thead> ");
        builder.OpenElement(46, "tbody");
        builder.AddAttribute(47, "class", "text-gray-600 fw-semibold");
        // One row per view, in the order FutureSvc.GetAll returned them; no sorting happens here.
        foreach (var v in _views)
        {
            var o = v.Order;
            builder.OpenElement(48, "tr");
            // Overdue rows get a red background as well as their badge, so they stand out in a
            // long list.
            builder.AddAttribute(49, "class", v.Status == FutureOrderService.Status.Overdue ? "bg-light-danger" : "");

            builder.OpenElement(50, "td");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "fw-bold");
            builder.AddContent(53, o.TicketNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, " ");

            builder.OpenElement(55, "td");
            builder.AddContent(56, GetOccasionName(o.Occasion));
            builder.CloseElement();
            builder.AddMarkupContent(57, " ");

            builder.OpenElement(58, "td");
            builder.AddContent(59, When(v.Scheduled));
            builder.CloseElement();
            builder.AddMarkupContent(60, " ");

            builder.OpenElement(61, "td");
            builder.AddAttribute(62, "class", "text-muted");
            // The kitchen start time is only shown while the order is waiting; once sent or
            // cancelled the cell is left empty. When also blanks DateTime.MinValue.
            builder.AddContent(63, v.Waiting ? When(v.Release) : "");
            builder.CloseElement();
            builder.AddMarkupContent(64, " ");

            builder.OpenElement(65, "td");
            builder.AddAttribute(66, "class", "text-end fw-bold");
            // Currency format follows the current culture of the render thread.
            builder.AddContent(67, o.Total.ToString("C"));
            if (o.IsPaid)
                builder.AddMarkupContent(68, "<span class=\"badge badge-light-success ms-1\">Paid</span>");
            builder.CloseElement();
            builder.AddMarkupContent(69, " ");

            builder.OpenElement(70, "td");
            builder.AddAttribute(71, "class", "text-center");
            // Any status other than the four named ones falls to the default branch and is shown
            // as Cancelled.
            switch (v.Status)
            {
                case FutureOrderService.Status.Overdue:
                    builder.AddMarkupContent(72, "<span class=\"badge badge-danger\">Overdue</span>");
                    break;
                case FutureOrderService.Status.Due:
                    builder.AddMarkupContent(73, "<span class=\"badge badge-warning\">Due now</span>");
                    break;
                case FutureOrderService.Status.Upcoming:
                    builder.AddMarkupContent(74, "<span class=\"badge badge-light-primary\">Upcoming</span>");
                    break;
                case FutureOrderService.Status.Sent:
                    builder.AddMarkupContent(75, "<span class=\"badge badge-light-success\">Sent to kitchen</span>");
                    break;
                // Default case: see the note on the switch above.
                default:
                    builder.AddMarkupContent(76, "<span class=\"badge badge-light\">Cancelled</span>");
                    break;
            }
            builder.CloseElement();
            builder.AddMarkupContent(77, " ");

            builder.OpenElement(78, "td");
            builder.AddAttribute(79, "class", "text-end text-nowrap");
            // Send, Move and Cancel exist only for waiting orders; sent or cancelled orders get
            // just the View button.
            if (v.Waiting)
            {
                builder.OpenElement(80, "button");
                builder.AddAttribute(81, "class", "btn btn-sm btn-success py-1");
                // All waiting-row buttons share _busy, so while one SendNow is in flight none of
                // the rows can start another action.
                builder.AddAttribute(82, "disabled", _busy);
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendNow(v)));
                builder.AddAttribute(84, "title", "Send to the kitchen now");
                builder.AddMarkupContent(85, "<i class=\"fa-solid fa-fire-burner me-1\"></i>Send ");
                builder.CloseElement();
                builder.AddMarkupContent(86, " ");

                builder.OpenElement(87, "button");
                builder.AddAttribute(88, "class", "btn btn-sm btn-light-primary py-1");
                builder.AddAttribute(89, "disabled", _busy);
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMove(v)));
                builder.AddAttribute(91, "title", "Move to another date or time");
                builder.AddMarkupContent(92, "<i class=\"fa-solid fa-calendar-days me-1\"></i>Move ");
                builder.CloseElement();
                builder.AddMarkupContent(93, " ");

                builder.OpenElement(94, "button");
                builder.AddAttribute(95, "class", "btn btn-sm btn-light-danger py-1");
                builder.AddAttribute(96, "disabled", _busy);
                builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCancel(v)));
                builder.AddAttribute(98, "title", "Cancel the order");
                builder.AddMarkupContent(99, "<i class=\"fa-solid fa-ban me-1\"></i>Cancel ");
                builder.CloseElement();

                // The edit shortcut to the order screen is only shown for unpaid orders; a paid
                // order can still be moved or cancelled from here.
                if (!o.IsPaid)
                {
                    builder.OpenElement(100, "button");
                    builder.AddAttribute(101, "class", "btn btn-sm btn-light py-1");
                    builder.AddAttribute(102, "disabled", _busy);
                    builder.AddAttribute(103, "title", "Open on the order screen");
                    builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Navigation.NavigateTo($"/PosMenu?ticketId={o.TicketId}")));
                    builder.AddMarkupContent(105, "<i class=\"fa-solid fa-pen-to-square\"></i>");
                    builder.CloseElement();
                }
            }
            // View is offered for every order, waiting or not, and opens the read-only details
            // modal.
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "btn btn-sm btn-light btn-active-light-primary py-1");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewOrder(v)));
            builder.AddAttribute(109, "title", "View");
            builder.AddMarkupContent(110, "<i class=\"fa-solid fa-eye\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty-list notice sits after the table rather than replacing it, so the headers
        // still show with no rows.
        if (!_views.Any())
            builder.AddMarkupContent(111, "<div class=\"text-center text-muted py-5\">No future orders.</div>");
        builder.CloseElement();
        builder.CloseElement();

        // Modals are drawn in this order after the card; more than one can be set at once, for
        // example details open while a move is started from a row.
        if (_selected is { } selected)
            BuildDetails(builder, selected);

        if (_moving is { } moving)
            BuildMove(builder, moving);

        if (_cancelling is { } cancelling)
            BuildCancel(builder, cancelling);

        // ManagerApproval is always part of the tree and is toggled by its Show parameter rather
        // than being added and removed, so its own state persists between uses.
        builder.OpenComponent<ManagerApproval>(345);
        builder.AddComponentParameter(346, "Show", _askApproval);
        builder.AddComponentParameter(347, "Permission", "can_void");
        builder.AddComponentParameter(348, "Action", _approvalAction);
        // Ticket id and amount come from _cancelling, which ConfirmCancel keeps set while approval
        // is pending; with nothing being cancelled they fall back to zero.
        builder.AddComponentParameter(349, "TicketId", _cancelling?.Order.TicketId ?? 0);
        builder.AddComponentParameter(350, "Amount", _cancelling?.Order.Total ?? 0d);
        builder.AddComponentParameter(351, "OnApproved", EventCallback.Factory.Create<int>(this, ApprovedCancel));
        // Dismissing the approval only hides it; _cancelling stays set, so the cancel dialog
        // remains open with its reason and note kept.
        builder.AddComponentParameter(352, "OnCancel", EventCallback.Factory.Create(this, () => { _askApproval = false; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the read-only details modal for one order: schedule, kitchen start, occasion, when it
    /// was taken, extra minutes, table, line items from _selectedItems and the total.
    /// </summary>
    private void BuildDetails(RenderTreeBuilder builder, FutureOrderService.View selected)
    {
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "modal fade show d-block");
        builder.AddAttribute(114, "tabindex", "-1");
        builder.AddAttribute(115, "style", "background-color: rgba(0,0,0,0.5)");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "modal-dialog modal-lg");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "modal-content");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "modal-header");
        builder.OpenElement(122, "h5");
        builder.AddAttribute(123, "class", "modal-title");
        // The ticket number is added as content, not markup, so it is HTML-encoded.
        builder.AddMarkupContent(124, "Future Order — Ticket #");
        builder.AddContent(125, selected.Order.TicketNumber);
        builder.CloseElement();
        builder.AddMarkupContent(126, " ");
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "type", "button");
        builder.AddAttribute(129, "class", "btn-close");
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selected = null; }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(131, " ");

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "modal-body");

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "row mb-3");
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "col-4");
        builder.AddMarkupContent(138, "<span class=\"text-muted\">Scheduled:</span> ");
        builder.OpenElement(139, "span");
        builder.AddAttribute(140, "class", "fw-bold");
        builder.AddContent(141, When(selected.Scheduled));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(142, " ");
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "class", "col-4");
        builder.AddMarkupContent(145, "<span class=\"text-muted\">Kitchen starts:</span> ");
        builder.OpenElement(146, "span");
        builder.AddAttribute(147, "class", "fw-bold");
        // Unlike the table cell, the details show the kitchen start even for orders that are no
        // longer waiting.
        builder.AddContent(148, When(selected.Release));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(149, " ");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "col-4");
        builder.AddMarkupContent(152, "<span class=\"text-muted\">Occasion:</span> ");
        builder.OpenElement(153, "span");
        builder.AddAttribute(154, "class", "fw-bold");
        builder.AddContent(155, GetOccasionName(selected.Order.Occasion));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(156, " ");

        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "row mb-3");
        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "col-4");
        builder.AddMarkupContent(161, "<span class=\"text-muted\">Taken:</span> ");
        builder.OpenElement(162, "span");
        builder.AddAttribute(163, "class", "fw-bold");
        // DateEntered and TimeEntered are packed integers, turned into text by FormatDate and
        // FormatTime; a zero or negative value shows as empty.
        builder.AddContent(164, FormatDate(selected.Order.DateEntered));
        builder.AddContent(165, " ");
        builder.AddContent(166, FormatTime(selected.Order.TimeEntered));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(167, " ");
        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "col-4");
        builder.AddMarkupContent(170, "<span class=\"text-muted\">Extra minutes:</span> ");
        builder.OpenElement(171, "span");
        builder.AddAttribute(172, "class", "fw-bold");
        builder.AddContent(173, selected.Order.ExtraTime);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(174, " ");
        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "col-4");
        builder.AddMarkupContent(177, "<span class=\"text-muted\">Table:</span> ");
        builder.OpenElement(178, "span");
        builder.AddAttribute(179, "class", "fw-bold");
        builder.AddContent(180, selected.Order.TableNumber);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(181, " ");

        builder.AddMarkupContent(182, "<h6 class=\"fw-bold mb-2\">Items</h6> ");
        builder.OpenElement(183, "table");
        builder.AddAttribute(184, "class", "table table-row-dashed gs-0 gy-2 fs-7");
        builder.AddMarkupContent(185,
            "<thead><tr class=\"text-muted fw-bold\"><th>Item</th><th class=\"text-end\">Qty</th>" +
            "<th class=\"text-end\">Price</th><th class=\"text-end\">Total</th></tr></thead> ");
        builder.OpenElement(186, "tbody");
        // _selectedItems was loaded by ViewOrder for this ticket; if that call returned nothing,
        // the table body is empty.
        foreach (var item in _selectedItems)
        {
            builder.OpenElement(187, "tr");
            builder.OpenElement(188, "td");
            // Items without a description fall back to their item number, for example "Item #42".
            builder.AddContent(189, string.IsNullOrEmpty(item.Description) ? $"Item #{item.ItemNumber}" : item.Description);
            builder.CloseElement();
            builder.AddMarkupContent(190, " ");
            builder.OpenElement(191, "td");
            builder.AddAttribute(192, "class", "text-end");
            builder.AddContent(193, item.Quantity);
            builder.CloseElement();
            builder.AddMarkupContent(194, " ");
            builder.OpenElement(195, "td");
            builder.AddAttribute(196, "class", "text-end");
            builder.AddContent(197, item.GrossPrice.ToString("C"));
            builder.CloseElement();
            builder.AddMarkupContent(198, " ");
            builder.OpenElement(199, "td");
            builder.AddAttribute(200, "class", "text-end fw-bold");
            builder.AddContent(201, item.SubTotal.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(202, " ");

        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "bg-light rounded p-3 mt-3");
        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "d-flex justify-content-between fw-bold fs-5");
        builder.AddMarkupContent(207, "<span>Total</span> ");
        builder.OpenElement(208, "span");
        builder.AddAttribute(209, "class", "text-primary");
        builder.AddContent(210, selected.Order.Total.ToString("C"));
        builder.AddContent(211, " ");
        builder.AddContent(212, selected.Order.IsPaid ? "(paid)" : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(213, " ");

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "modal-footer");
        builder.OpenElement(216, "button");
        builder.AddAttribute(217, "class", "btn btn-light");
        builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selected = null; }));
        builder.AddContent(219, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the move dialog, binding date, time and extra minutes to the _move fields and
    /// previewing the new schedule; the Move button stays disabled until the chosen moment lies in
    /// the future.
    /// </summary>
    private void BuildMove(RenderTreeBuilder builder, FutureOrderService.View moving)
    {
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "modal fade show d-block");
        builder.AddAttribute(222, "tabindex", "-1");
        builder.AddAttribute(223, "style", "background-color: rgba(0,0,0,0.6)");
        builder.OpenElement(224, "div");
        builder.AddAttribute(225, "class", "modal-dialog modal-dialog-centered");
        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "modal-content");

        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "modal-header");
        builder.OpenElement(230, "h5");
        builder.AddAttribute(231, "class", "modal-title");
        builder.AddMarkupContent(232, "<i class=\"fa-solid fa-calendar-days me-2\"></i>Move Ticket #");
        builder.AddContent(233, moving.Order.TicketNumber);
        builder.CloseElement();
        builder.AddMarkupContent(234, " ");
        builder.OpenElement(235, "button");
        builder.AddAttribute(236, "type", "button");
        builder.AddAttribute(237, "class", "btn-close");
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _moving = null; }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(239, " ");

        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "class", "modal-body");

        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "mb-3");
        builder.AddMarkupContent(244, "<label class=\"form-label fw-bold\">Date</label> ");
        builder.OpenElement(245, "input");
        builder.AddAttribute(246, "type", "date");
        builder.AddAttribute(247, "class", "form-control");
        // The date input exchanges values as yyyy-MM-dd, so the same invariant format is used both
        // to write the value and to parse changes back.
        builder.AddAttribute(248, "value", BindConverter.FormatValue(_moveDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(249, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime value) => _moveDate = value, _moveDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that this onchange handler updates the value attribute, keeping the
        // DOM value and the field in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(250, " ");

        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "mb-3");
        builder.AddMarkupContent(253, "<label class=\"form-label fw-bold\">Time</label> ");
        builder.OpenElement(254, "input");
        builder.AddAttribute(255, "type", "time");
        builder.AddAttribute(256, "class", "form-control");
        // The time input's value uses HH:mm:ss with invariant culture, the same format the binder
        // parses back into TimeOnly.
        builder.AddAttribute(257, "value", BindConverter.FormatValue(_moveTime, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(258, "onchange", EventCallback.Factory.CreateBinder(this,
            (TimeOnly value) => _moveTime = value, _moveTime, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(259, " ");

        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "mb-3");
        builder.AddMarkupContent(262, "<label class=\"form-label fw-bold\">Additional time required (in minutes)</label> ");
        builder.OpenElement(263, "input");
        builder.AddAttribute(264, "type", "number");
        builder.AddAttribute(265, "class", "form-control");
        // min, max and step only guide the browser's input; the binder below parses whatever
        // integer comes back and does not clamp it.
        builder.AddAttribute(266, "min", "0");
        builder.AddAttribute(267, "max", "120");
        builder.AddAttribute(268, "step", "5");
        builder.AddAttribute(269, "value", BindConverter.FormatValue(_moveExtra, CultureInfo.InvariantCulture));
        builder.AddAttribute(270, "onchange", EventCallback.Factory.CreateBinder(this,
            (int value) => _moveExtra = value, _moveExtra, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(271, " ");

        // MoveWhen joins the date at midnight with the time of day; for a date with 18:00 it gives
        // 18:00 on that date. It is compared with the clock on each render, so the alert only
        // updates when the page re-renders.
        var later = MoveWhen > DateTime.Now;
        builder.OpenElement(272, "div");
        builder.AddAttribute(273, "class", "alert " + (later ? "alert-info" : "alert-warning") + " py-2 mb-0");
        builder.AddContent(274, later ? FutureOrderService.Note(MoveWhen) : "Date and time must be later than now.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(275, " ");

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "modal-footer");
        builder.OpenElement(278, "button");
        builder.AddAttribute(279, "class", "btn btn-light");
        builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _moving = null; }));
        builder.AddContent(281, "Close");
        builder.CloseElement();
        builder.AddMarkupContent(282, " ");
        builder.OpenElement(283, "button");
        builder.AddAttribute(284, "class", "btn btn-primary");
        // Disabled when MoveWhen is now or earlier, matching the warning shown in the alert above.
        builder.AddAttribute(285, "disabled", MoveWhen <= DateTime.Now);
        builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmMove));
        builder.AddContent(287, "Move");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the cancel dialog: a note on how paid orders are handled, a reason select when void
    /// reasons exist, a free-text note, and the confirm button that starts ConfirmCancel.
    /// </summary>
    private void BuildCancel(RenderTreeBuilder builder, FutureOrderService.View cancelling)
    {
        builder.OpenElement(288, "div");
        builder.AddAttribute(289, "class", "modal fade show d-block");
        builder.AddAttribute(290, "tabindex", "-1");
        builder.AddAttribute(291, "style", "background-color: rgba(0,0,0,0.6)");
        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "modal-dialog modal-dialog-centered");
        builder.OpenElement(294, "div");
        builder.AddAttribute(295, "class", "modal-content");

        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "modal-header");
        builder.OpenElement(298, "h5");
        builder.AddAttribute(299, "class", "modal-title");
        builder.AddMarkupContent(300, "<i class=\"fa-solid fa-ban me-2 text-danger\"></i>Cancel Ticket #");
        builder.AddContent(301, cancelling.Order.TicketNumber);
        builder.CloseElement();
        builder.AddMarkupContent(302, " ");
        builder.OpenElement(303, "button");
        builder.AddAttribute(304, "type", "button");
        builder.AddAttribute(305, "class", "btn-close");
        builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cancelling = null; }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(307, " ");

        builder.OpenElement(308, "div");
        builder.AddAttribute(309, "class", "modal-body");
        builder.OpenElement(310, "p");
        builder.AddAttribute(311, "class", "fs-7");
        // The explanation depends on IsPaid; for paid orders it states that cash is refunded here
        // and card payments must be refunded from Tickets.
        builder.AddContent(312, cancelling.Order.IsPaid
            ? $"This order was paid ({cancelling.Order.Total:C}). A cash payment is refunded from the drawer now; a card payment has to be refunded on the terminal from Tickets first."
            : "The ticket is voided with the reason below, and the kitchen never gets it.");
        builder.CloseElement();

        // With no void reasons the select is omitted and _cancelReason keeps the value OpenCancel
        // gave it.
        if (_voidReasons.Count > 0)
        {
            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "mb-3");
            builder.AddMarkupContent(315, "<label class=\"form-label fw-bold\">Reason</label> ");
            builder.OpenElement(316, "select");
            builder.AddAttribute(317, "class", "form-select");
            // No culture is passed, so the integer code is formatted and parsed with the binder's
            // default handling.
            builder.AddAttribute(318, "value", BindConverter.FormatValue(_cancelReason, (CultureInfo?)null));
            builder.AddAttribute(319, "onchange", EventCallback.Factory.CreateBinder(this,
                (int value) => _cancelReason = value, _cancelReason, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            foreach (var reason in _voidReasons)
            {
                builder.OpenElement(320, "option");
                builder.AddAttribute(321, "value", reason.ReasonCode);
                builder.AddContent(322, reason.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(323, "div");
        builder.AddAttribute(324, "class", "mb-0");
        builder.AddMarkupContent(325, "<label class=\"form-label fw-bold\">Note</label> ");
        builder.OpenElement(326, "input");
        builder.AddAttribute(327, "type", "text");
        // maxlength limits typing in the browser; DoCancel trims the note but does not shorten it.
        builder.AddAttribute(328, "maxlength", "150");
        builder.AddAttribute(329, "class", "form-control");
        builder.AddAttribute(330, "placeholder", "Customer called to cancel, no-show, ...");
        builder.AddAttribute(331, "value", BindConverter.FormatValue(_cancelNote, (CultureInfo?)null));
        builder.AddAttribute(332, "onchange", EventCallback.Factory.CreateBinder(this,
            (string value) => _cancelNote = value, _cancelNote, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(333, " ");

        builder.OpenElement(334, "div");
        builder.AddAttribute(335, "class", "modal-footer");
        builder.OpenElement(336, "button");
        builder.AddAttribute(337, "class", "btn btn-light");
        builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cancelling = null; }));
        builder.AddContent(339, "Keep the order");
        builder.CloseElement();
        builder.AddMarkupContent(340, " ");
        builder.OpenElement(341, "button");
        builder.AddAttribute(342, "class", "btn btn-danger");
        // Does not cancel directly; ConfirmCancel first checks the signed-in employee's rights.
        builder.AddAttribute(343, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmCancel));
        builder.AddContent(344, "Cancel the order");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sets the page header, prepares the engine, loads lookup lists and the orders, then
    /// subscribes to releases.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("Future Orders");

        // Any failure of engine initialisation is swallowed, so the page still loads and shows
        // whatever the engine can return.
        try { await Engine.InitializeAsync(); } catch { }

        _occasions = Engine.GetOccasions();
        _voidReasons = Engine.GetVoidReasons();
        // The first load happens before subscribing, so a release during startup at most causes an
        // extra reload afterwards.
        Reload();
        Releaser.Released += OnReleased;
    }

    /// <summary>Released on a background thread — marshal onto the render thread before anything
    /// touches component state.</summary>
    private void OnReleased(FutureOrderReleaser.Notice notice)
    {
        // InvokeAsync runs the reload on the component's dispatcher; the returned task is
        // discarded so the releaser's thread is not held up. Any release, whatever the notice
        // says, reloads the whole list.
        _ = InvokeAsync(() =>
        {
            Reload();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribes so the releaser stops calling into this page after it has been removed.
    /// </summary>
    public void Dispose() => Releaser.Released -= OnReleased;

    private void Reload()
    {
        // A negative cook time from the engine is shown as 0, for example -5 becomes 0 in the
        // header note.
        _cookTime = Math.Max(0, Engine.GetCookTime());
        _views = FutureSvc.GetAll();
    }

    /// <summary>
    /// Records an outcome for the alert. ok picks the colour; a non-zero refundTicketId also shows
    /// the Open in Tickets button.
    /// </summary>
    private void Say(string message, bool ok, int refundTicketId = 0)
    {
        _message = message;
        _messageClass = ok ? "alert-success" : "alert-warning";
        _refundTicketId = refundTicketId;
    }

    /// <summary>
    /// Sets the order to show and fetches its items together, so the details modal never shows
    /// another ticket's lines.
    /// </summary>
    private void ViewOrder(FutureOrderService.View v)
    {
        _selected = v;
        // Items are fetched each time View is pressed, so reopening an order shows its current
        // lines.
        _selectedItems = Engine.GetTicketItems(v.Order.TicketId);
    }

    /// <summary>Sends a waiting order to the kitchen now.</summary>
    private async Task SendNow(FutureOrderService.View v)
    {
        // The flag is set before the await so the first render during the call already shows the
        // buttons disabled; finally clears it even if the service throws.
        _busy = true;
        try
        {
            var r = await FutureSvc.SendToKitchenAsync(v.Order.TicketId);
            // Only a successful send is logged; v.Status is the status from before the send,
            // recording whether it was upcoming, due or overdue.
            if (r.Ok) TillLog.Write("future", $"ticket {v.Order.TicketId}: sent to the kitchen from Future Orders ({v.Status})");

            Say(r.Ok
                ? $"Ticket #{v.Order.TicketNumber}: {r.Message}"
                : $"Ticket #{v.Order.TicketNumber}: {r.Message}", r.Ok);

            // Reloads so the sent order's status and the header counts change immediately, without
            // waiting for a releaser event.
            Reload();
        }
        finally { _busy = false; }
    }

    // --- Move ---

    private DateTime MoveWhen => _moveDate.Date + _moveTime.ToTimeSpan();

    /// <summary>
    /// Opens the move dialog for one order with its current schedule as the starting point.
    /// </summary>
    private void OpenMove(FutureOrderService.View v)
    {
        _moving = v;
        // A schedule already in the past is replaced by one hour from now, so the dialog opens on
        // a valid future time.
        var when = v.Scheduled > DateTime.Now ? v.Scheduled : DateTime.Now.AddHours(1);
        _moveDate = when.Date;
        // Minutes round down to a multiple of five, for example 18:47 becomes 18:45; seconds are
        // dropped.
        _moveTime = new TimeOnly(when.Hour, (when.Minute / 5) * 5);
        // Extra minutes start at the order's current value, so a pure date change keeps them.
        _moveExtra = v.Order.ExtraTime;
    }

    /// <summary>
    /// Applies the move through the service, reports the result, closes the dialog either way and
    /// reloads.
    /// </summary>
    private void ConfirmMove()
    {
        var v = _moving;
        if (v is null) return;

        // The ticket id, the combined MoveWhen and the extra minutes are all passed together, so
        // the service receives date and extras in one call.
        var r = FutureSvc.Reschedule(v.Order.TicketId, MoveWhen, _moveExtra);
        if (r.Ok) TillLog.Write("future", $"ticket {v.Order.TicketId}: moved to {MoveWhen:yyyy-MM-dd HH:mm}, extra {_moveExtra}");

        Say($"Ticket #{v.Order.TicketNumber}: {r.Message}", r.Ok);
        // The dialog closes even when the service refused, leaving the reason in the alert.
        _moving = null;

        Reload();
    }

    // --- Cancel ---

    private void OpenCancel(FutureOrderService.View v)
    {
        // Opens the cancel dialog for this order and resets its inputs.
        _cancelling = v;
        // Preselects the first void reason so the select and _cancelReason agree before the user
        // touches it.
        _cancelReason = _voidReasons.FirstOrDefault().ReasonCode;
        _cancelNote = "";
    }

    /// <summary>
    /// Checks who is signed in: with void rights or manager status the cancel runs at once;
    /// otherwise the approval modal is shown and the cancel finishes in ApprovedCancel.
    /// </summary>
    private void ConfirmCancel()
    {
        var v = _cancelling;
        if (v is null) return;

        // The signed-in employee needs void rights or manager status; anyone else needs a manager's
        // approval first.
        var cashier = Engine.GetCurrentEmployee();
        // With nobody signed in, the dialog closes and a warning is shown; nothing is sent to the
        // service.
        if (cashier is null) { Say("Sign in first.", false); _cancelling = null; return; }

        // Both flags are integers; only when both are 0 is approval needed. _cancelling stays set
        // so ApprovedCancel and the approval parameters can still reach the order.
        if (cashier.Value.CanVoid == 0 && cashier.Value.IsManager == 0)
        {
            _approvalAction = $"Cancel future order #{v.Order.TicketNumber} ({v.Order.Total:C})";
            _askApproval = true;
            return;
        }

        // Cancels under the signed-in employee's id.
        DoCancel(v, cashier.Value.Id);
    }

    /// <summary>
    /// Called with the approving manager's id; the cancel is recorded under that id rather than the
    /// cashier's.
    /// </summary>
    private void ApprovedCancel(int approverId)
    {
        _askApproval = false;
        // If the cancel dialog was closed meanwhile, _cancelling is null and nothing is cancelled,
        // but the approval is still cleared.
        if (_cancelling is { } v) DoCancel(v, approverId);
        // Called after DoCancel, whether or not a cancel ran.
        Engine.ClearApproval();
    }

    /// <summary>
    /// Builds the reason text, calls the service's Cancel with the code, text and employee id,
    /// reports the outcome and closes the dialog.
    /// </summary>
    private void DoCancel(FutureOrderService.View v, int employeeId)
    {
        // Looks up the description of the chosen reason code; a null description becomes an empty
        // string.
        var reason = _voidReasons.FirstOrDefault(r => r.ReasonCode == _cancelReason).Description ?? "";
        // The note is appended after a colon, then spaces and colons are trimmed from both ends.
        // With reason "No-show" and note " left early " the text is "No-show: left early"; with an
        // empty reason it is just "left early".
        if (!string.IsNullOrWhiteSpace(_cancelNote))
            reason = (reason + ": " + _cancelNote.Trim()).Trim(' ', ':');

        // The service decides whether the order can be cancelled and how a paid order is refunded;
        // its message is shown as is.
        var r = FutureSvc.Cancel(v.Order.TicketId, _cancelReason, reason, employeeId);

        // A card payment cannot be refunded from here; offer the ticket in Tickets instead.
        bool paidByCard = !r.Ok && r.Message.Contains("paid by card");
        // The refund link depends on the service's failure message containing "paid by card"; if
        // that wording changes, the button no longer appears.
        Say(r.Message, r.Ok, paidByCard ? v.Order.TicketId : 0);

        // Closed on success and failure alike; the alert holds the outcome.
        _cancelling = null;
        Reload();
    }

    // --- Formatting ---

    private string GetOccasionName(int id) =>
        _occasions.FirstOrDefault(o => o.OccasionId == id).Description ?? $"#{id}";

    /// <summary>
    /// DateTime.MinValue stands for no time and shows as empty; otherwise the hour is 12-hour with
    /// AM or PM from the current culture, for example 6:05 PM.
    /// </summary>
    private static string When(DateTime d) => d == DateTime.MinValue ? "" : d.ToString("yyyy/MM/dd h:mm tt");

    // Dates are stored as yyyyMMdd, times as HHmmss.
    private static string FormatDate(int d) =>
        d <= 0 ? "" : $"{d / 10000}/{d / 100 % 100:D2}/{d % 100:D2}";

    /// <summary>
    /// Hours come from t / 10000 unpadded and minutes from the middle two digits, seconds dropped:
    /// 143005 gives "14:30" and 93000 gives "9:30". FormatDate splits its integer the same way into
    /// year, two-digit month and two-digit day.
    /// </summary>
    private static string FormatTime(int t) =>
        t <= 0 ? "" : $"{t / 10000}:{t / 100 % 100:D2}";
}
