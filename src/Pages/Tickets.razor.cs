/*
 * Runs the ticket list screen of the till. It loads tickets for a date range or the most recent
 * ones, shows one ticket with its items and payments, takes further payments on an open ticket,
 * and voids or refunds payment lines. All markup is written by hand in BuildRenderTree, and page
 * fields decide which dialogs show: _selectedTicket for the view, _showTender for the tender,
 * _cardAction with _cardPayment for the void/refund dialog, and _approvalFor for the manager
 * prompt. Ticket and payment data are read and written through the injected engine. Card voids and
 * refunds go to the card terminal first and are normally written to the engine only once the
 * terminal approves. After each change the page reloads the list and, where it is open, the
 * ticket, so badges and payment lines follow the engine's stored state.
 */
using System.Globalization;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Pages.Components;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

[Route("/Tickets")]
public class Tickets
    : CosmicMainLayoutPageComponentBase
{
    /// <summary>
    /// Start and end of the inclusive range that LoadTickets walks one day at a time.
    /// OnInitializedAsync replaces both with the business date, so DateTime.Today holds only until
    /// initialisation runs.
    /// </summary>
    private DateTime _dateFrom = DateTime.Today;
    private DateTime _dateTo = DateTime.Today;
    /// <summary>
    /// True while the list follows _dateFrom/_dateTo. LoadAll sets it false so LoadTickets asks for
    /// the 500 most recent tickets instead. Editing either date, or pressing Today, Week or Month,
    /// sets it back.
    /// </summary>
    private bool _useRange = true;
    /// <summary>
    /// Full result of the last LoadTickets, newest first. _filteredTickets is derived from it, and
    /// _refunds holds totals for its tickets.
    /// </summary>
    private List<InteropTicketInfo> _tickets = new();
    /// <summary>closed/refunded totals per ticket (0 = none), filled with _tickets</summary>
    private Dictionary<int, (double Total, double Refunded)> _refunds = new();
    /// <summary>
    /// What the table shows. With an empty search it is the same list object as _tickets; otherwise
    /// it is a filtered copy.
    /// </summary>
    private List<InteropTicketInfo> _filteredTickets = new();
    private List<InteropOccasionInfo> _occasions = new();
    private List<InteropPayTypeInfo> _payTypes = new();
    private string _searchText = "";
    /// <summary>
    /// Set after the first load, so the empty-list notice is not drawn before any data has been
    /// asked for.
    /// </summary>
    private bool _loaded;

    // View modal
    private InteropTicketInfo? _selectedTicket;
    /// <summary>
    /// Items and payment lines of the ticket in the view dialog. ViewTicket refills them together,
    /// and refund lines sit among the payments they reverse.
    /// </summary>
    private List<InteropItemInfo> _selectedItems = new();
    private List<InteropPaymentInfo> _selectedPayments = new();
    /// <summary>
    /// Card details keyed by PaymentId, holding an entry only for payments the engine has details
    /// for. A payment with no entry is treated as non-card throughout.
    /// </summary>
    private Dictionary<int, InteropCardDetails> _selectedCards = new();
    /// <summary>
    /// Ticket number used in the card dialog, the manager prompt and result messages. Set by
    /// ViewTicket and again by OpenCardAction.
    /// </summary>
    private int _selectedTicketNumber;

    // Card void/refund push to the reader
    private string? _cardAction; // "void" or "refund"
    /// <summary>
    /// Payment line the card dialog acts on. The dialog renders only while _cardAction and
    /// _cardPayment are both set.
    /// </summary>
    private InteropPaymentInfo? _cardPayment;
    /// <summary>
    /// Card details of that payment. When null, a refund skips the terminal and is recorded
    /// straight in the engine.
    /// </summary>
    private InteropCardDetails? _cardDetails;
    /// <summary>
    /// Ticket the card action applies to. It is passed to the engine's void check, the terminal
    /// refund and the manager prompt.
    /// </summary>
    private int _cardTicketId;
    private bool _voidByCard;     // false = by transaction number, true = by card number
    /// <summary>
    /// Refund form values, reset by OpenCardAction. The amount starts at what is still refundable
    /// on the line and is rounded to cents before use.
    /// </summary>
    private double _refundAmount;
    private string _refundReason = "";
    private bool _refundDebit;
    /// <summary>
    /// True while a terminal call runs; it locks the dialog's inputs and both Close buttons.
    /// </summary>
    private bool _cardBusy;
    /// <summary>
    /// Set once the action has finished or cannot go on. It hides the button that would run it
    /// again.
    /// </summary>
    private bool _cardDone;
    /// <summary>
    /// Text of the card dialog's status box; null hides the box. _cardMessageClass holds the alert
    /// style that goes with it.
    /// </summary>
    private string? _cardMessage;
    private string _cardMessageClass;
    /// <summary>
    /// Cancelled by "Cancel on terminal". It is created at the start of each terminal call and
    /// disposed in that call's finally block, so it is null between calls.
    /// </summary>
    private CancellationTokenSource? _cardActionCts;

    /// <summary>The terminal did not have the sale we were asked to void: settled batch or
    /// already voided there.</summary>
    private bool _voidNotFound;
    /// <summary>What a manager is being asked about.</summary>
    private string? _approvalFor;

    /// <summary>
    /// A refund the terminal reversed against a different card than the one on the sale.
    /// The money is already back on the customer's card, but the refund is not recorded yet.
    /// The alternatives are to void the terminal refund and refund again with the original
    /// card, or, with a manager's say-so, to record it as it is.
    /// </summary>
    private PendingRefund? _pendingRefund;

    /// <summary>
    /// Everything needed to record a held refund later, including the terminal result and the
    /// employee who ran it. OriginalCard is the sale card's brand and last four as display text.
    /// </summary>
    private sealed record PendingRefund(
        InteropPaymentInfo Payment, int TicketId, double Amount, string Reason,
        CardChargeResult Result, int EmployeeId, string OriginalCard);

    /// <summary>
    /// Draws the ticket table, then each dialog the page state calls for. The manager approval
    /// component is always emitted and is shown or hidden through its Show parameter.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderTicketList(builder);

        if (_selectedTicket is { } selected)
            RenderTicketModal(builder, selected);

        if (_showTender)
            RenderTenderModal(builder);

        if (_cardAction != null && _cardPayment is { } cardPayment)
            RenderCardActionModal(builder, cardPayment);

        // Sequence numbers 613 to 620 continue past the card dialog's highest (612), so every
        // hand-written frame keeps its own stable number for the renderer's diffing. OnApproved
        // passes the approver id to ManagerApprovedAsync; OnCancel clears _approvalFor, which
        // hides the prompt.
        builder.OpenComponent<ManagerApproval>(613);
        builder.AddComponentParameter(614, "Show", _approvalFor != null);
        builder.AddComponentParameter(615, "Permission", "is_manager");
        builder.AddComponentParameter(616, "Action", ApprovalAction);
        builder.AddComponentParameter(617, "TicketId", _cardTicketId);
        builder.AddComponentParameter(618, "Amount", _pendingRefund?.Amount ?? 0);
        builder.AddComponentParameter(619, "OnApproved", EventCallback.Factory.Create<int>(this, ManagerApprovedAsync));
        builder.AddComponentParameter(620, "OnCancel", EventCallback.Factory.Create(this, CancelManager));
        builder.CloseComponent();
    }

    /// <summary>
    /// Header with the date inputs, quick-range buttons and search box, followed by the table built
    /// from _filteredTickets.
    /// </summary>
    private void RenderTicketList(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header border-0 pt-6");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-title d-flex align-items-center gap-2 flex-wrap");
        builder.AddMarkupContent(6, "<label class=\"fw-bold fs-7\">From:</label>");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "date");
        builder.AddAttribute(9, "class", "form-control form-control-solid w-150px");
        // Date inputs exchange values as yyyy-MM-dd in invariant culture, the format HTML date
        // inputs use. A change stores the date, returns to range mode and reloads at once.
        builder.AddAttribute(10, "value", BindConverter.FormatValue(_dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime value) => { _dateFrom = value; _useRange = true; LoadTickets(); }, _dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer the binder updates "value", so the input's value attribute stays in
        // step with what the user typed between renders.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(13, "<label class=\"fw-bold fs-7\">To:</label>");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "type", "date");
        builder.AddAttribute(16, "class", "form-control form-control-solid w-150px");
        builder.AddAttribute(17, "value", BindConverter.FormatValue(_dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime value) => { _dateTo = value; _useRange = true; LoadTickets(); }, _dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-sm btn-light-primary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadToday));
        builder.AddContent(23, "Today");
        builder.CloseElement();

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn btn-sm btn-light");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadWeek));
        builder.AddContent(28, "Week");
        builder.CloseElement();

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn btn-sm btn-light");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMonth));
        builder.AddContent(33, "Month");
        builder.CloseElement();

        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn btn-sm btn-light");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAll));
        builder.AddContent(38, "All");
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "d-flex align-items-center position-relative ms-2");
        builder.AddMarkupContent(42, "<i class=\"fa-solid fa-magnifying-glass position-absolute ms-4\"></i>");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "type", "text");
        builder.AddAttribute(45, "class", "form-control form-control-solid w-180px ps-12");
        builder.AddAttribute(46, "placeholder", "Search...");
        // Filtering runs on keyup, which comes after the oninput binder below has stored the new
        // text in _searchText.
        builder.AddAttribute(47, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, FilterTickets));
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_searchText, (CultureInfo?)null));
        builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this,
            (string value) => _searchText = value, _searchText, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "card-toolbar");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "text-muted fs-7");
        // Counts the tickets left after filtering, not all the loaded ones.
        builder.AddContent(55, _filteredTickets.Count);
        builder.AddContent(56, " tickets");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "card-body pt-0");
        builder.OpenElement(60, "table");
        builder.AddAttribute(61, "class", "table align-middle table-row-dashed fs-6 gy-5");
        builder.AddMarkupContent(62,
            "<thead><tr class=\"text-start text-muted fw-bold fs-7 text-uppercase gs-0\"><th>Ticket #</th>" +
            "<th>Date</th><th>Time</th><th>Table</th><th>Occasion</th>" +
            "<th class=\"text-end\">Total</th><th class=\"text-center\">Status</th>" +
            "<th class=\"text-end\">Actions</th></tr></thead>");
        builder.OpenElement(63, "tbody");
        builder.AddAttribute(64, "class", "text-gray-600 fw-semibold");
        // One row per filtered ticket. Each view button's lambda captures its own loop variable,
        // so each button opens its own ticket.
        foreach (var ticket in _filteredTickets)
        {
            builder.OpenElement(65, "tr");

            builder.OpenElement(66, "td");
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "fw-bold");
            builder.AddContent(69, ticket.TicketNumber);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(71, "td");
            builder.AddContent(72, FormatDate(ticket.DateCreated));
            builder.CloseElement();

            builder.OpenElement(74, "td");
            builder.AddContent(75, FormatTime(ticket.TimeCreated));
            builder.CloseElement();

            builder.OpenElement(77, "td");
            builder.AddContent(78, ticket.TableNumber);
            builder.CloseElement();

            builder.OpenElement(80, "td");
            builder.AddContent(81, GetOccasionName(ticket.Occasion));
            builder.CloseElement();

            builder.OpenElement(83, "td");
            builder.AddAttribute(84, "class", "text-end fw-bold");
            builder.AddContent(85, ticket.Total.ToString("C"));
            builder.CloseElement();

            builder.OpenElement(87, "td");
            builder.AddAttribute(88, "class", "text-center");
            // Badge order: voided beats everything. A paid ticket then shows fully or partly
            // refunded, using RefundState on _refunds, or else plain paid. Anything neither voided
            // nor paid is Open.
            if (ticket.IsVoided)
                builder.AddMarkupContent(89, "<span class=\"badge badge-light-danger\">Voided</span>");
            else if (ticket.IsPaid && RefundState(ticket.TicketId) == 2)
                builder.AddMarkupContent(90, "<span class=\"badge badge-light-info\">Refunded</span>");
            else if (ticket.IsPaid && RefundState(ticket.TicketId) == 1)
                builder.AddMarkupContent(91, "<span class=\"badge badge-light-primary\">Part refunded</span>");
            else if (ticket.IsPaid)
                builder.AddMarkupContent(92, "<span class=\"badge badge-light-success\">Paid</span>");
            else
                builder.AddMarkupContent(93, "<span class=\"badge badge-light-warning\">Open</span>");
            builder.CloseElement();

            builder.OpenElement(95, "td");
            builder.AddAttribute(96, "class", "text-end");
            builder.OpenElement(97, "button");
            builder.AddAttribute(98, "class", "btn btn-sm btn-light btn-active-light-primary");
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewTicket(ticket)));
            builder.AddMarkupContent(100, "<i class=\"fa-solid fa-eye\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Appears below the table whenever the filtered list is empty after a load, including when
        // only the search excludes everything.
        if (!_filteredTickets.Any() && _loaded)
            builder.AddMarkupContent(101, "<div class=\"text-center text-muted py-5\">No tickets found for this date range.</div>");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// View dialog for one ticket: header facts, items, payment lines with their tip/void/refund
    /// actions, totals with a refund summary, and Pay and order-screen buttons while the ticket is
    /// still open.
    /// </summary>
    private void RenderTicketModal(RenderTreeBuilder builder, InteropTicketInfo selected)
    {
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "modal fade show d-block");
        builder.AddAttribute(104, "tabindex", "-1");
        builder.AddAttribute(105, "style", "background-color: rgba(0,0,0,0.5)");
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "modal-dialog modal-lg");
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "modal-content");

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "modal-header");
        builder.OpenElement(112, "h5");
        builder.AddAttribute(113, "class", "modal-title");
        builder.AddContent(114, "Ticket #");
        builder.AddContent(115, selected.TicketNumber);
        builder.CloseElement();
        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "type", "button");
        builder.AddAttribute(119, "class", "btn-close");
        builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "modal-body");

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "row mb-3");
        // RenderInfoColumn uses six sequence numbers from its base. The bases are therefore spaced
        // seven apart (126, 133, 140, 147), and the next literal starts at 154.
        RenderInfoColumn(builder, 126, "Date:", FormatDate(selected.DateCreated));
        RenderInfoColumn(builder, 133, "Time:", FormatTime(selected.TimeCreated));
        RenderInfoColumn(builder, 140, "Occasion:", GetOccasionName(selected.Occasion));
        RenderInfoColumn(builder, 147, "Table:", selected.TableNumber);
        builder.CloseElement();

        builder.AddMarkupContent(154, "<h6 class=\"fw-bold mb-2\">Items</h6>");
        builder.OpenElement(155, "table");
        builder.AddAttribute(156, "class", "table table-row-dashed gs-0 gy-2 fs-7");
        builder.AddMarkupContent(157,
            "<thead><tr class=\"text-muted fw-bold\"><th>Item</th><th class=\"text-end\">Qty</th>" +
            "<th class=\"text-end\">Price</th><th class=\"text-end\">Total</th></tr></thead>");
        builder.OpenElement(158, "tbody");
        foreach (var item in _selectedItems)
        {
            builder.OpenElement(159, "tr");
            builder.OpenElement(160, "td");
            // Items without a description show their item number instead.
            builder.AddContent(161, string.IsNullOrEmpty(item.Description) ? $"Item #{item.ItemNumber}" : item.Description);
            builder.CloseElement();
            builder.OpenElement(163, "td");
            builder.AddAttribute(164, "class", "text-end");
            builder.AddContent(165, item.Quantity);
            builder.CloseElement();
            builder.OpenElement(167, "td");
            builder.AddAttribute(168, "class", "text-end");
            builder.AddContent(169, item.GrossPrice.ToString("C"));
            builder.CloseElement();
            builder.OpenElement(171, "td");
            builder.AddAttribute(172, "class", "text-end fw-bold");
            builder.AddContent(173, item.SubTotal.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Refund lines are drawn in red with "Refund of" and their reason, in the same list as
        // ordinary payments.
        if (_selectedPayments.Any())
        {
            builder.AddMarkupContent(174, "<h6 class=\"fw-bold mb-2 mt-3\">Payments</h6>");
            foreach (var p in _selectedPayments)
            {
                // Card details exist only for payments the engine holds them for. For other lines
                // card is null, which hides every card-only button below.
                InteropCardDetails? card = _selectedCards.TryGetValue(p.PaymentId, out var found) ? found : null;

                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "d-flex justify-content-between align-items-center py-1 border-bottom fs-7 " + (p.IsRefundLine ? "text-danger" : ""));

                builder.OpenElement(177, "span");
                builder.AddContent(178, p.IsRefundLine ? "Refund of " : "");
                builder.AddContent(179, GetPayTypeName(p.PayType));
                if (card is { } details)
                {
                    builder.OpenElement(180, "span");
                    builder.AddAttribute(181, "class", "text-muted ms-2");
                    builder.AddContent(182, details.CardBrand);
                    builder.AddContent(183, " ••••");
                    builder.AddContent(184, details.LastFour);
                    builder.AddContent(185, details.TransNo.Length > 0 ? " · Trans " + details.TransNo : "");
                    builder.CloseElement();
                    if (details.IsVoided)
                        builder.AddMarkupContent(186, "<span class=\"badge badge-light-danger ms-2\">Voided</span>");
                }
                if (p.IsRefundLine && !string.IsNullOrWhiteSpace(p.RefundReason))
                {
                    builder.OpenElement(187, "span");
                    builder.AddAttribute(188, "class", "text-muted ms-2");
                    builder.AddContent(189, "· ");
                    // Trailing NUL characters are stripped from the stored reason before it is
                    // shown.
                    builder.AddContent(190, p.RefundReason.TrimEnd('\0'));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(192, "span");
                builder.AddAttribute(193, "class", "d-flex align-items-center gap-2");
                builder.OpenElement(194, "span");
                builder.AddAttribute(195, "class", "fw-bold");
                builder.AddContent(196, p.Amount.ToString("C"));
                builder.CloseElement();

                // Tips of half a cent or less are treated as none, and refund lines never show a
                // tip.
                if (p.Tips > 0.004 && !p.IsRefundLine)
                {
                    builder.OpenElement(197, "span");
                    builder.AddAttribute(198, "class", "text-muted fs-8");
                    builder.AddContent(199, "incl. tip ");
                    builder.AddContent(200, p.Tips.ToString("C"));
                    builder.CloseElement();
                }

                // Tip adjustment is offered for a card payment that is not voided, on a ticket
                // that is not voided. It leaves this page for the tips screen.
                if (card is { IsVoided: false } && !p.IsRefundLine && !selected.IsVoided)
                {
                    builder.OpenElement(201, "button");
                    builder.AddAttribute(202, "class", "btn btn-sm btn-light-primary py-1");
                    builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTips(p)));
                    builder.AddContent(204, "Tip");
                    builder.CloseElement();
                }

                // Void needs a card not yet voided and CanActOnCard, meaning terminal support plus
                // a paid, unvoided ticket. Refund lines themselves are never offered a void.
                if (card is { IsVoided: false } && CanActOnCard && !p.IsRefundLine)
                {
                    builder.OpenElement(205, "button");
                    builder.AddAttribute(206, "class", "btn btn-sm btn-light-danger py-1");
                    builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCardAction(p, false)));
                    builder.AddContent(208, "Void");
                    builder.CloseElement();
                }

                // Refund wins when CanRefund allows it. Otherwise, a card already voided on a
                // ticket still paid and not void offers "Void ticket", so the till can be brought
                // in line with the terminal.
                if (!p.IsRefundLine && CanRefund(p, card))
                {
                    builder.OpenElement(209, "button");
                    builder.AddAttribute(210, "class", "btn btn-sm btn-light-warning py-1");
                    builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCardAction(p, true)));
                    builder.AddContent(212, "Refund");
                    builder.CloseElement();
                }
                else if (card is { IsVoided: true } && selected.IsPaid && !selected.IsVoided)
                {
                    builder.OpenElement(213, "button");
                    builder.AddAttribute(214, "class", "btn btn-sm btn-danger py-1");
                    builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VoidTicketOnlyAsync));
                    builder.AddAttribute(216, "title", "The card is already voided; void the ticket to match");
                    builder.AddContent(217, "Void ticket");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "bg-light rounded p-3 mt-3");

        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "d-flex justify-content-between");
        builder.AddMarkupContent(222, "<span class=\"text-muted\">Subtotal</span>");
        builder.OpenElement(223, "span");
        builder.AddContent(224, selected.SubTotal.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "d-flex justify-content-between");
        builder.AddMarkupContent(228, "<span class=\"text-muted\">Tax</span>");
        builder.OpenElement(229, "span");
        builder.AddContent(230, selected.Tax.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();

        if (selected.TotalDiscounts > 0)
        {
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "d-flex justify-content-between");
            builder.AddMarkupContent(233, "<span class=\"text-muted\">Discounts</span>");
            builder.OpenElement(234, "span");
            builder.AddAttribute(235, "class", "text-danger");
            builder.AddContent(236, "-");
            builder.AddContent(237, selected.TotalDiscounts.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(238, "<div class=\"separator my-2\"></div>");
        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "class", "d-flex justify-content-between fw-bold fs-5");
        builder.AddMarkupContent(241, "<span>Total</span>");
        builder.OpenElement(242, "span");
        builder.AddAttribute(243, "class", "text-primary");
        builder.AddContent(244, selected.Total.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();

        // The refund summary appears only above half a cent refunded. Net collected subtracts
        // change and adds every line, refunds included, so tips and tender adjustments are part of
        // it.
        if (RefundedTotal > 0.005)
        {
            builder.OpenElement(245, "div");
            builder.AddAttribute(246, "class", "d-flex justify-content-between text-danger mt-1");
            builder.AddMarkupContent(247, "<span>Refunded</span>");
            builder.OpenElement(248, "span");
            builder.AddContent(249, "-");
            builder.AddContent(250, RefundedTotal.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "d-flex justify-content-between fw-bold");
            builder.AddMarkupContent(254, "<span>Net collected (incl. tips)</span>");
            builder.OpenElement(255, "span");
            builder.AddContent(256, NetCollected.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "modal-footer");
        // A ticket neither paid nor voided can still be finished, either on the order screen or
        // from here through the tender dialog.
        if (!selected.IsPaid && !selected.IsVoided)
        {
            builder.OpenElement(260, "button");
            builder.AddAttribute(261, "type", "button");
            builder.AddAttribute(262, "class", "btn btn-light-primary");
            builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenOnOrderScreen(selected)));
            builder.AddAttribute(264, "title", "Edit, finish or void this ticket on the order screen");
            builder.AddMarkupContent(265, "<i class=\"fa-solid fa-pen-to-square me-1\"></i> Open on order screen");
            builder.CloseElement();

            builder.OpenElement(267, "button");
            builder.AddAttribute(268, "type", "button");
            builder.AddAttribute(269, "class", "btn btn-primary");
            builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTender(selected)));
            builder.AddMarkupContent(271, "<i class=\"fa-solid fa-credit-card me-1\"></i> Pay");
            builder.CloseElement();
        }
        builder.OpenElement(272, "button");
        builder.AddAttribute(273, "type", "button");
        builder.AddAttribute(274, "class", "btn btn-light");
        builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddContent(276, "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one label/value column using sequence numbers sequence to sequence+5, so callers must
    /// leave room for six. The label is inserted as markup, while the value goes through AddContent
    /// as text.
    /// </summary>
    private static void RenderInfoColumn(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "col-3");
        builder.AddMarkupContent(sequence + 2, "<span class=\"text-muted\">" + label + "</span> ");
        builder.OpenElement(sequence + 3, "span");
        builder.AddAttribute(sequence + 4, "class", "fw-bold");
        builder.AddContent(sequence + 5, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Tender dialog for _tenderTicket. The left column holds pay type, quick amounts, the optional
    /// tip row and the amount box; the right column holds totals, payments so far, amount due and
    /// change. Entry controls are disabled once _tenderComplete is set.
    /// </summary>
    private void RenderTenderModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "class", "modal fade show d-block");
        builder.AddAttribute(279, "tabindex", "-1");
        builder.AddAttribute(280, "style", "background-color: rgba(0,0,0,0.6)");
        builder.OpenElement(281, "div");
        builder.AddAttribute(282, "class", "modal-dialog modal-lg modal-dialog-centered");
        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "modal-content");

        builder.OpenElement(285, "div");
        builder.AddAttribute(286, "class", "modal-header");
        builder.OpenElement(287, "h5");
        builder.AddAttribute(288, "class", "modal-title");
        builder.AddMarkupContent(289, "<i class=\"fa-solid fa-cash-register me-2\"></i>Tender Ticket #");
        builder.AddContent(290, _tenderTicket.TicketNumber);
        builder.CloseElement();
        builder.OpenElement(292, "button");
        builder.AddAttribute(293, "type", "button");
        builder.AddAttribute(294, "class", "btn-close");
        builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTender));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(297, "div");
        builder.AddAttribute(298, "class", "modal-body");
        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "row");

        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "class", "col-7");
        builder.AddMarkupContent(303, "<h6 class=\"fw-bold mb-2\">Payment Type</h6>");
        builder.OpenElement(304, "div");
        builder.AddAttribute(305, "class", "d-flex flex-wrap gap-2 mb-4");
        foreach (var pt in _payTypes)
        {
            builder.OpenElement(306, "button");
            builder.AddAttribute(307, "class", "btn btn-sm " + (pt.PayType == _selectedPayType ? "btn-primary" : "btn-light"));
            builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPayType(pt.PayType)));
            builder.AddAttribute(309, "disabled", _tenderComplete);
            builder.AddContent(310, pt.Description);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(312, "<h6 class=\"fw-bold mb-2\">Amount</h6>");
        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "d-flex flex-wrap gap-2 mb-3");
        // When the engine's quote applies to the selected pay type, its label, the size and sign
        // of its adjustment, and the resulting total due are shown above the quick amounts.
        if (_tenderQuote is { Applies: true } quote)
        {
            builder.OpenElement(315, "div");
            builder.AddAttribute(316, "class", "w-100 alert alert-info py-1 mb-2 d-flex justify-content-between");
            builder.OpenElement(317, "span");
            builder.AddContent(318, quote.Label);
            builder.AddContent(319, " ");
            builder.AddContent(320, quote.Adjustment < 0 ? "-" : "+");
            builder.AddContent(321, Math.Abs(quote.Adjustment).ToString("C"));
            builder.CloseElement();
            builder.OpenElement(323, "span");
            builder.AddAttribute(324, "class", "fw-bold");
            builder.AddContent(325, "Due ");
            builder.AddContent(326, quote.Total.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // "Exact" fills the box with _amountToTender, which is the quoted total when a quote
        // applies and otherwise the amount due.
        builder.OpenElement(327, "button");
        builder.AddAttribute(328, "class", "btn btn-sm btn-light-success");
        builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tenderAmount = _amountToTender));
        builder.AddAttribute(330, "disabled", _tenderComplete);
        builder.AddContent(331, "Exact ");
        builder.AddContent(332, _amountToTender.ToString("C"));
        builder.CloseElement();

        // Next-dollar button, for example 18.00 when 17.25 is due. When the amount is already
        // whole, Ceiling returns it unchanged and no button is drawn.
        var nextDollar = Math.Ceiling(_amountToTender);
        if (nextDollar > _amountToTender)
        {
            builder.OpenElement(333, "button");
            builder.AddAttribute(334, "class", "btn btn-sm btn-light");
            builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tenderAmount = nextDollar));
            builder.AddAttribute(336, "disabled", _tenderComplete);
            builder.AddContent(337, nextDollar.ToString("C"));
            builder.CloseElement();
        }

        // Fixed notes no smaller than the amount due: with 17.25 due, 5 and 10 are skipped and 20,
        // 50 and 100 are offered; with exactly 20.00 due, 20 is still offered.
        foreach (var amt in new double[] { 5, 10, 20, 50, 100 })
        {
            if (amt < _amountToTender) continue;
            builder.OpenElement(338, "button");
            builder.AddAttribute(339, "class", "btn btn-sm btn-light");
            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tenderAmount = amt));
            builder.AddAttribute(341, "disabled", _tenderComplete);
            builder.AddContent(342, amt.ToString("C"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Visibility comes from TipRowVisible. The caption states the tip base and whether it
        // includes tax, and the "Other" box writes straight into _tipAmount on every keystroke.
        if (TipRowVisible)
        {
            builder.OpenElement(343, "h6");
            builder.AddAttribute(344, "class", "fw-bold mb-2");
            builder.AddContent(345, "Tip ");
            builder.OpenElement(346, "small");
            builder.AddAttribute(347, "class", "text-muted fw-normal");
            builder.AddContent(348, "on ");
            builder.AddContent(349, TipBase().ToString("C"));
            builder.AddContent(350, " ");
            builder.AddContent(351, _tipOnTotal ? "with tax" : "before tax");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(353, "div");
            builder.AddAttribute(354, "class", "d-flex flex-wrap gap-2 mb-3 align-items-center");
            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "class", "btn btn-sm " + (_tipAmount <= 0 ? "btn-primary" : "btn-light"));
            builder.AddAttribute(357, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTip(0)));
            builder.AddAttribute(358, "disabled", _tenderComplete);
            builder.AddContent(359, "No tip");
            builder.CloseElement();

            // Each preset shows its percent and the tip TipPresets.Suggest works out on TipBase.
            // It looks selected when _tipAmount is within half a cent of that tip.
            foreach (var percent in _tipPresets)
            {
                var tip = TipPresets.Suggest(TipBase(), percent);
                builder.OpenElement(360, "button");
                builder.AddAttribute(361, "class", "btn btn-sm " + (IsTipSelected(tip) ? "btn-primary" : "btn-light"));
                builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTip(tip)));
                builder.AddAttribute(363, "disabled", _tenderComplete);
                builder.AddContent(364, percent);
                builder.AddContent(365, "% ");
                builder.AddContent(366, tip.ToString("C"));
                builder.CloseElement();
            }

            builder.OpenElement(367, "div");
            builder.AddAttribute(368, "class", "input-group input-group-sm");
            builder.AddAttribute(369, "style", "width: 9rem");
            builder.AddMarkupContent(370, "<span class=\"input-group-text\">$</span>");
            builder.OpenElement(371, "input");
            builder.AddAttribute(372, "type", "number");
            builder.AddAttribute(373, "class", "form-control");
            builder.AddAttribute(374, "step", "0.01");
            builder.AddAttribute(375, "min", "0");
            builder.AddAttribute(376, "placeholder", "Other");
            // Locked both after completion and while a card charge is in flight, like the amount
            // box below.
            builder.AddAttribute(377, "disabled", _tenderComplete || _cardInFlight);
            builder.AddAttribute(378, "value", BindConverter.FormatValue(_tipAmount, CultureInfo.InvariantCulture));
            builder.AddAttribute(379, "oninput", EventCallback.Factory.CreateBinder(this,
                (double value) => _tipAmount = value, _tipAmount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(380, "div");
        builder.AddAttribute(381, "class", "input-group mb-3");
        builder.AddMarkupContent(382, "<span class=\"input-group-text\">$</span>");
        builder.OpenElement(383, "input");
        builder.AddAttribute(384, "type", "number");
        builder.AddAttribute(385, "class", "form-control");
        builder.AddAttribute(386, "step", "0.01");
        builder.AddAttribute(387, "min", "0");
        builder.AddAttribute(388, "disabled", _tenderComplete || _cardInFlight);
        builder.AddAttribute(389, "value", BindConverter.FormatValue(_tenderAmount, CultureInfo.InvariantCulture));
        builder.AddAttribute(390, "oninput", EventCallback.Factory.CreateBinder(this,
            (double value) => _tenderAmount = value, _tenderAmount, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // While the reader is working, the apply button is replaced by one that cancels the charge
        // through _cardCts.
        if (_cardInFlight)
        {
            builder.OpenElement(391, "button");
            builder.AddAttribute(392, "class", "btn btn-light-danger");
            builder.AddAttribute(393, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cardCts?.Cancel()));
            builder.AddMarkupContent(394, "<i class=\"fa-solid fa-xmark me-1\"></i> Cancel card");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(395, "button");
            builder.AddAttribute(396, "class", "btn btn-primary");
            builder.AddAttribute(397, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyPaymentAsync));
            // Disabled until a positive amount is entered. Label and icon switch to "Charge card"
            // when the selected pay type goes through the reader.
            builder.AddAttribute(398, "disabled", _tenderComplete || _tenderAmount <= 0);
            builder.OpenElement(399, "i");
            builder.AddAttribute(400, "class", "fa-solid " + (SelectedPayTypeUsesReader ? "fa-credit-card" : "fa-check") + " me-1");
            builder.CloseElement();
            builder.AddContent(402, SelectedPayTypeUsesReader ? "Charge card" : "Apply");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_tenderMessage))
        {
            builder.OpenElement(403, "div");
            builder.AddAttribute(404, "class", "alert " + _tenderMessageClass + " py-2");
            builder.AddContent(405, _tenderMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(407, "div");
        builder.AddAttribute(408, "class", "col-5");
        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "bg-light rounded p-3 mb-3");

        builder.OpenElement(411, "div");
        builder.AddAttribute(412, "class", "d-flex justify-content-between mb-1");
        builder.AddMarkupContent(413, "<span class=\"text-muted\">Subtotal</span>");
        builder.OpenElement(414, "span");
        builder.AddContent(415, _tenderTicket.SubTotal.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(417, "div");
        builder.AddAttribute(418, "class", "d-flex justify-content-between mb-1");
        builder.AddMarkupContent(419, "<span class=\"text-muted\">Tax</span>");
        builder.OpenElement(420, "span");
        builder.AddContent(421, _tenderTicket.Tax.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(422, "<div class=\"separator my-2\"></div>");
        builder.OpenElement(423, "div");
        builder.AddAttribute(424, "class", "d-flex justify-content-between fw-bold fs-5");
        builder.AddMarkupContent(425, "<span>Total</span>");
        builder.OpenElement(426, "span");
        builder.AddAttribute(427, "class", "text-primary");
        builder.AddContent(428, _tenderTicket.Total.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Lists every payment line on the ticket, including those recorded before this dialog was
        // opened.
        if (_tenderPayments.Any())
        {
            builder.AddMarkupContent(429, "<h6 class=\"fw-bold mb-2\">Payments</h6>");
            foreach (var paid in _tenderPayments)
            {
                builder.OpenElement(430, "div");
                builder.AddAttribute(431, "class", "d-flex justify-content-between py-1 border-bottom");
                builder.OpenElement(432, "span");
                builder.AddAttribute(433, "class", "fs-7");
                builder.AddContent(434, GetPayTypeName(paid.PayType));
                builder.CloseElement();
                builder.OpenElement(436, "span");
                builder.AddAttribute(437, "class", "fw-semibold");
                builder.AddContent(438, paid.Amount.ToString("C"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(439, "<div class=\"separator my-2\"></div>");
        }

        builder.OpenElement(440, "div");
        // Red "Amount Due" while _amountDue is above zero, otherwise green "Paid".
        builder.AddAttribute(441, "class", "d-flex justify-content-between fw-bold fs-4 " + (_amountDue > 0 ? "text-danger" : "text-success"));
        builder.OpenElement(442, "span");
        builder.AddContent(443, _amountDue > 0 ? "Amount Due" : "Paid");
        builder.CloseElement();
        builder.OpenElement(445, "span");
        builder.AddContent(446, _amountDue.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();

        // Change from the most recent payment only, as the engine reported it for that line.
        if (_changeDue > 0)
        {
            builder.OpenElement(447, "div");
            builder.AddAttribute(448, "class", "d-flex justify-content-between fw-bold fs-4 text-warning mt-1");
            builder.AddMarkupContent(449, "<span>Change Due</span>");
            builder.OpenElement(450, "span");
            builder.AddContent(451, _changeDue.ToString("C"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(453, "div");
        builder.AddAttribute(454, "class", "modal-footer");
        // Clear Payments stays until the ticket is paid and is disabled when there is nothing to
        // clear. The close button reads Done after completion and Cancel before.
        if (!_tenderComplete)
        {
            builder.OpenElement(455, "button");
            builder.AddAttribute(456, "class", "btn btn-light");
            builder.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPayments));
            builder.AddAttribute(458, "disabled", !_tenderPayments.Any());
            builder.AddMarkupContent(459, "<i class=\"fa-solid fa-eraser me-1\"></i> Clear Payments");
            builder.CloseElement();
        }
        builder.OpenElement(460, "button");
        builder.AddAttribute(461, "class", "btn " + (_tenderComplete ? "btn-success" : "btn-light"));
        builder.AddAttribute(462, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTender));
        builder.AddContent(463, _tenderComplete ? "Done" : "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Void/refund dialog for one payment line. The body depends on _cardAction. The status box,
    /// the held-refund choices and the not-found choices are added as their state requires. The
    /// footer shows cancel, run or close according to _cardBusy, _cardDone and _pendingRefund.
    /// </summary>
    private void RenderCardActionModal(RenderTreeBuilder builder, InteropPaymentInfo payment)
    {
        builder.OpenElement(464, "div");
        builder.AddAttribute(465, "class", "modal fade show d-block");
        builder.AddAttribute(466, "tabindex", "-1");
        builder.AddAttribute(467, "style", "background-color: rgba(0,0,0,0.5)");
        builder.OpenElement(468, "div");
        builder.AddAttribute(469, "class", "modal-dialog");
        builder.OpenElement(470, "div");
        builder.AddAttribute(471, "class", "modal-content");

        builder.OpenElement(472, "div");
        builder.AddAttribute(473, "class", "modal-header");
        builder.OpenElement(474, "h5");
        builder.AddAttribute(475, "class", "modal-title");
        // Without card details the action is a plain refund from the drawer, so the title drops
        // "to card".
        builder.AddContent(476, _cardAction == "void"
            ? "Void card payment"
            : _cardDetails.HasValue ? "Refund to card" : "Refund");
        builder.CloseElement();
        builder.OpenElement(478, "button");
        builder.AddAttribute(479, "type", "button");
        builder.AddAttribute(480, "class", "btn-close");
        builder.AddAttribute(481, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCardAction));
        // The dialog cannot be dismissed while the terminal is busy or while a refund to a
        // different card awaits a decision. CloseCardAction checks the same condition.
        builder.AddAttribute(482, "disabled", _cardBusy || _pendingRefund != null);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(484, "div");
        builder.AddAttribute(485, "class", "modal-body");

        builder.OpenElement(486, "div");
        builder.AddAttribute(487, "class", "fs-7 text-muted mb-3");
        builder.AddContent(488, "Ticket #");
        builder.AddContent(489, _selectedTicketNumber);
        builder.AddContent(490, " · ");
        builder.AddContent(491, GetPayTypeName(payment.PayType));
        builder.AddContent(492, " ");
        builder.AddContent(493, payment.Amount.ToString("C"));
        if (_cardDetails is { } card)
        {
            builder.OpenElement(494, "span");
            builder.AddContent(495, " · ");
            builder.AddContent(496, card.CardBrand);
            builder.AddContent(497, " ••••");
            builder.AddContent(498, card.LastFour);
            builder.AddContent(499, card.TransNo.Length > 0 ? " · Trans " + card.TransNo : "");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Void mode lets the operator pick how the terminal finds the sale. Lookup by transaction
        // number is disabled when the card details have none.
        if (_cardAction == "void")
        {
            builder.AddMarkupContent(500, "<p class=\"fs-7\">Reverses the sale on the terminal. Only a sale still in the terminal's open batch can be voided; after settlement use Refund.</p>");
            builder.OpenElement(501, "div");
            builder.AddAttribute(502, "class", "d-flex gap-2 mb-2");

            builder.OpenElement(503, "button");
            builder.AddAttribute(504, "class", "btn btn-sm " + (_voidByCard ? "btn-light" : "btn-primary"));
            builder.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _voidByCard = false));
            builder.AddAttribute(506, "disabled", _cardBusy || string.IsNullOrEmpty(_cardDetails?.TransNo));
            builder.AddContent(507, "By transaction number");
            builder.CloseElement();

            builder.OpenElement(509, "button");
            builder.AddAttribute(510, "class", "btn btn-sm " + (_voidByCard ? "btn-primary" : "btn-light"));
            builder.AddAttribute(511, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _voidByCard = true));
            builder.AddAttribute(512, "disabled", _cardBusy);
            builder.AddContent(513, "By card number (last four)");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(515, "<p class=\"fs-8 text-muted\">The whole ticket is voided once the terminal confirms.</p>");
        }
        else
        {
            builder.OpenElement(516, "p");
            builder.AddAttribute(517, "class", "fs-7");
            // Explains a card refund through the terminal or a refund from the drawer; both leave
            // the ticket as sold. The limit quoted is RefundableLeft for this line.
            builder.AddContent(518, _cardDetails.HasValue
                ? "Returns money to a card presented on the terminal. The ticket stays as sold; the refund is recorded against this payment."
                : "Money back from the drawer. The ticket stays as sold; the refund is recorded against this payment and the garmeto shows it.");
            builder.AddContent(519, " Up to ");
            builder.AddContent(520, RefundableLeft(payment).ToString("C"));
            builder.AddContent(521, " is left on it.");
            builder.CloseElement();

            builder.OpenElement(523, "div");
            builder.AddAttribute(524, "class", "row g-2 align-items-end");

            builder.OpenElement(525, "div");
            builder.AddAttribute(526, "class", "col-6");
            builder.AddMarkupContent(527, "<label class=\"form-label fs-7\">Amount</label>");
            builder.OpenElement(528, "input");
            builder.AddAttribute(529, "type", "number");
            builder.AddAttribute(530, "step", "0.01");
            builder.AddAttribute(531, "min", "0.01");
            builder.AddAttribute(532, "class", "form-control form-control-sm");
            builder.AddAttribute(533, "disabled", _cardBusy);
            builder.AddAttribute(534, "value", BindConverter.FormatValue(_refundAmount, CultureInfo.InvariantCulture));
            // Amount and reason bind on change rather than on each keystroke. The amount is
            // checked against RefundableLeft only when the refund runs.
            builder.AddAttribute(535, "onchange", EventCallback.Factory.CreateBinder(this,
                (double value) => _refundAmount = value, _refundAmount, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(537, "div");
            builder.AddAttribute(538, "class", "col-6");
            // The debit switch appears only for card refunds. It starts from OpenCardAction's
            // guess and is passed to the terminal refund.
            if (_cardDetails.HasValue)
            {
                builder.OpenElement(539, "div");
                builder.AddAttribute(540, "class", "form-check form-switch");
                builder.OpenElement(541, "input");
                builder.AddAttribute(542, "class", "form-check-input");
                builder.AddAttribute(543, "type", "checkbox");
                builder.AddAttribute(544, "id", "refundDebit");
                builder.AddAttribute(545, "disabled", _cardBusy);
                builder.AddAttribute(546, "checked", BindConverter.FormatValue(_refundDebit));
                builder.AddAttribute(547, "onchange", EventCallback.Factory.CreateBinder(this,
                    (bool value) => _refundDebit = value, _refundDebit));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(549, "<label class=\"form-check-label fs-7\" for=\"refundDebit\">Debit card</label>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(551, "div");
            builder.AddAttribute(552, "class", "col-12");
            builder.AddMarkupContent(553, "<label class=\"form-label fs-7\">Reason</label>");
            builder.OpenElement(554, "input");
            builder.AddAttribute(555, "type", "text");
            builder.AddAttribute(556, "maxlength", "200");
            builder.AddAttribute(557, "class", "form-control form-control-sm");
            builder.AddAttribute(558, "placeholder", "Wrong order, customer request, ...");
            builder.AddAttribute(559, "disabled", _cardBusy);
            builder.AddAttribute(560, "value", BindConverter.FormatValue(_refundReason, (CultureInfo?)null));
            builder.AddAttribute(561, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => _refundReason = value, _refundReason, (CultureInfo?)null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        if (_cardMessage != null)
        {
            builder.OpenElement(562, "div");
            builder.AddAttribute(563, "class", "alert " + _cardMessageClass + " py-2 mt-3 mb-0 fs-7");
            builder.AddContent(564, _cardMessage);
            builder.CloseElement();
        }

        // Shown while a refund that went to another card is held. The operator can void it on the
        // terminal, or ask a manager, which sets _approvalFor to keep-refund and shows the
        // approval prompt.
        if (_pendingRefund != null)
        {
            builder.OpenElement(565, "div");
            builder.AddAttribute(566, "class", "d-flex flex-wrap gap-2 mt-3");
            builder.OpenElement(567, "button");
            builder.AddAttribute(568, "type", "button");
            builder.AddAttribute(569, "class", "btn btn-sm btn-danger");
            builder.AddAttribute(570, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VoidPendingRefundAsync));
            builder.AddAttribute(571, "disabled", _cardBusy);
            builder.AddContent(572, "Void the refund on the terminal");
            builder.CloseElement();
            builder.OpenElement(574, "button");
            builder.AddAttribute(575, "type", "button");
            builder.AddAttribute(576, "class", "btn btn-sm btn-light-warning");
            builder.AddAttribute(577, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskManager("keep-refund")));
            builder.AddAttribute(578, "disabled", _cardBusy);
            builder.AddContent(579, "Keep it (manager approval)");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Shown after the terminal found no such sale to void. The operator can switch to a
        // refund, or, with a manager, void only the ticket.
        if (_voidNotFound)
        {
            builder.OpenElement(580, "div");
            builder.AddAttribute(581, "class", "d-flex flex-wrap gap-2 mt-3");
            builder.OpenElement(582, "button");
            builder.AddAttribute(583, "type", "button");
            builder.AddAttribute(584, "class", "btn btn-sm btn-warning");
            builder.AddAttribute(585, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefundInstead));
            builder.AddContent(586, "Refund instead");
            builder.CloseElement();
            builder.OpenElement(588, "button");
            builder.AddAttribute(589, "type", "button");
            builder.AddAttribute(590, "class", "btn btn-sm btn-light-danger");
            builder.AddAttribute(591, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlreadyVoidedOnTerminalAsync));
            builder.AddAttribute(592, "title", "Only when the terminal's batch report shows this sale voided. Needs a manager.");
            builder.AddContent(593, "Already voided on the terminal: void the ticket only");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(595, "div");
        builder.AddAttribute(596, "class", "modal-footer");
        // Footer: while busy it offers cancel on the terminal. When idle, with the action not done
        // and no held refund, it offers the run button. Close is always drawn but locked like the
        // header close.
        if (_cardBusy)
        {
            builder.OpenElement(597, "button");
            builder.AddAttribute(598, "type", "button");
            builder.AddAttribute(599, "class", "btn btn-light-danger");
            builder.AddAttribute(600, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cardActionCts?.Cancel()));
            builder.AddContent(601, "Cancel on terminal");
            builder.CloseElement();
        }
        else if (!_cardDone && _pendingRefund == null)
        {
            builder.OpenElement(602, "button");
            builder.AddAttribute(603, "type", "button");
            builder.AddAttribute(604, "class", "btn " + (_cardAction == "void" ? "btn-danger" : "btn-warning"));
            builder.AddAttribute(605, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunCardActionAsync));
            builder.AddContent(606, _cardAction == "void"
                ? "Void on terminal"
                : _cardDetails.HasValue ? "Refund on terminal" : "Refund");
            builder.CloseElement();
        }
        builder.OpenElement(607, "button");
        builder.AddAttribute(608, "type", "button");
        builder.AddAttribute(609, "class", "btn btn-light");
        builder.AddAttribute(610, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCardAction));
        builder.AddAttribute(611, "disabled", _cardBusy || _pendingRefund != null);
        builder.AddContent(612, _cardDone ? "Done" : "Close");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Example: total 50.00 with 20.00 refunded gives 1. With 49.996 refunded, within half a cent
    /// of the total, it gives 2. A ticket missing from _refunds, or refunded below half a cent,
    /// gives 0.
    /// </summary>
    private int RefundState(int ticketId)
    {
        if (!_refunds.TryGetValue(ticketId, out var r) || r.Refunded < 0.005) return 0;
        return r.Refunded >= r.Total - 0.005 ? 2 : 1;  // 1 = some, 2 = all
    }

    /// <summary>
    /// Whether a payment line can be refunded now.
    /// </summary>
    private bool CanRefund(InteropPaymentInfo p, InteropCardDetails? card)
    {
        // Only a paid, unvoided ticket whose line has more than half a cent left can be refunded.
        var t = _selectedTicket;
        if (t == null || !t.Value.IsPaid || t.Value.IsVoided || RefundableLeft(p) <= 0.005)
            return false;
        // A card payment is refunded through the reader.
        if (card != null)
            return CardTerminal.SupportsVoidRefund && !card.Value.IsVoided;
        // Lines without card details are refunded straight in the engine, so no terminal support
        // is needed for them.
        return true;
    }

    /// <summary>
    /// Amount already given back against a payment line. A refund line's own Amount is
    /// negative, so this is the sum of |Amount| of the refund lines pointing at it.
    /// </summary>
    private double RefundedOf(int paymentId) =>
        _selectedPayments.Where(x => x.IsRefundLine && x.RefundOf == paymentId).Sum(x => -x.Amount);

    /// <summary>
    /// Example: a payment of 60.00 with 10.00 change given and one 15.00 refund against it leaves
    /// 60 - 10 - 15 = 35.00, rounded to cents.
    /// </summary>
    private double RefundableLeft(InteropPaymentInfo p) => Math.Round(p.Amount - p.ChangeGiven - RefundedOf(p.PaymentId), 2);

    /// <summary>Total returned to customers across all the ticket's refund lines.</summary>
    private double RefundedTotal =>
        _selectedPayments.Where(x => x.IsRefundLine).Sum(x => -x.Amount);

    /// <summary>
    /// What the drawer took in over the ticket's life: every payment line. Refund lines are
    /// negative, so this is money actually received, not merchandise value.
    /// </summary>
    private double NetCollected => _selectedPayments.Sum(x => x.Amount - x.ChangeGiven);

    /// <summary>
    /// Cash is recognised only by a PayKey of CASH, ignoring case and surrounding spaces.
    /// RecordRefund uses this to decide whether a refund opens the drawer.
    /// </summary>
    private bool IsCashPayType(int payType) =>
        _payTypes.Any(p => p.PayType == payType
            && string.Equals(p.PayKey?.Trim(), "CASH", StringComparison.OrdinalIgnoreCase));

    /// <summary>Card voids need a terminal that supports them and a paid, unvoided ticket.</summary>
    private bool CanActOnCard =>
        CardTerminal.SupportsVoidRefund && _selectedTicket is { IsPaid: true, IsVoided: false };

    /// <summary>
    /// Looks for "debit" in any case in the pay type's description or key. The result is passed to
    /// the terminal charge and seeds the refund dialog's debit switch.
    /// </summary>
    private static bool IsDebit(InteropPayTypeInfo pt) =>
        (pt.Description ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase) ||
        (pt.PayKey ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets up the card dialog for a void or refund of one payment line. A missing or unauthorised
    /// employee only puts an error in the dialog; it still opens, and RunCardActionAsync checks
    /// again before doing anything.
    /// </summary>
    private void OpenCardAction(InteropPaymentInfo payment, bool refund)
    {
        if (_selectedTicket is not { } ticket) return;

        // Allowed are employees who can void or who are managers.
        var emp = Engine.GetCurrentEmployee();
        if (emp == null || (emp.Value.CanVoid == 0 && emp.Value.IsManager == 0))
        {
            _cardMessage = "Voids and refunds need a signed-in employee who can void.";
            _cardMessageClass = "alert-danger";
        }
        else
        {
            _cardMessage = null;
        }

        _cardAction = refund ? "refund" : "void";
        _cardPayment = payment;
        // Missing details turn a refund into one recorded without the terminal.
        _cardDetails = _selectedCards.TryGetValue(payment.PaymentId, out var cd) ? cd : null;
        _cardTicketId = ticket.TicketId;
        _selectedTicketNumber = ticket.TicketNumber;
        // Void by transaction number when the card details carry one, otherwise by card number.
        _voidByCard = string.IsNullOrEmpty(_cardDetails?.TransNo);
        // The refund defaults to everything still refundable on this line.
        _refundAmount = RefundableLeft(payment);
        _refundReason = "";
        // Debit is assumed when the pay type looks like debit or the recorded card type mentions
        // debit.
        _refundDebit = _payTypes.Any(p => p.PayType == payment.PayType && IsDebit(p))
            || (_cardDetails?.CardType ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase);
        // Clears what an earlier action in the dialog left behind.
        _cardDone = false;
        _voidNotFound = false;
        _pendingRefund = null;
        _approvalFor = null;

        // Once the batch is settled there is nothing to void at any amount, so offer the
        // refund straight away rather than letting the operator fail twice.
        if (!refund && _cardDetails is { } d && CardTerminal.BatchClosed(d.TerminalId, d.BatchNo))
            SwitchToRefund(payment, SettledMessage(d));
    }

    /// <summary>
    /// Message for a void refused because the sale's batch is settled; the batch number is trimmed
    /// for display.
    /// </summary>
    private static string SettledMessage(InteropCardDetails d) =>
        "This sale was in batch " + d.BatchNo.Trim() + ", which the terminal has settled, so it can " +
        "no longer be voided. Refund it instead: check the amount, press Refund on terminal and " +
        "present the card.";

    /// <summary>
    /// Turns the open dialog into a refund of the remaining amount. It keeps any reason already
    /// typed, or fills a default one, and clears the not-found and done flags so the refund button
    /// shows again.
    /// </summary>
    private void SwitchToRefund(InteropPaymentInfo payment, string message)
    {
        _cardAction = "refund";
        _refundAmount = RefundableLeft(payment);
        if (string.IsNullOrWhiteSpace(_refundReason)) _refundReason = "Settled before it could be voided";
        _voidNotFound = false;
        _cardDone = false;
        _cardMessage = message;
        _cardMessageClass = "alert-warning";
    }

    /// <summary>
    /// Handler for "Refund instead" after the terminal reported no sale to void.
    /// </summary>
    private void RefundInstead()
    {
        if (_cardPayment is not { } payment) return;
        SwitchToRefund(payment,
            "Present the card on the terminal and press Refund on terminal. The ticket stays as " +
            "sold, with the refund against this payment.");
    }

    /// <summary>
    /// The reader reports the batch as a number, the till stores the text given. "02784" and
    /// "2784" are the same batch and must compare equal.
    /// </summary>
    private static bool SameBatchOrTrans(string a, string b)
    {
        // Null counts as empty, and surrounding spaces are ignored. When the two are not both
        // integers they compare case-insensitively, so "A12" equals "a12" but "12" and "12A"
        // differ.
        a = (a ?? "").Trim();
        b = (b ?? "").Trim();
        if (int.TryParse(a, out var ia) && int.TryParse(b, out var ib)) return ia == ib;
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the reader voided the sale we asked about. A sale in a different batch with a
    /// coincidentally equal amount would be real damage.
    /// </summary>
    private static bool VoidMatches(InteropCardDetails asked, InteropPaymentInfo payment, CardChargeResult r)
    {
        // near accepts the reader's amount with or without its tips, within 0.006. Example: the
        // reader reports 25.00 with 3.00 tips against an asked 22.00; 25.00 - 3.00 = 22.00
        // matches.
        bool near(double v) => Math.Abs(r.Amount - v) < 0.006 || Math.Abs(r.Amount - (r.Tips) - v) < 0.006;

        // Batch and transaction are compared only when both sides carry one, so a blank side never
        // counts as a mismatch.
        if (r.BatchNo.Trim().Length > 0 && asked.BatchNo.Trim().Length > 0
            && !SameBatchOrTrans(r.BatchNo, asked.BatchNo))
            return false;
        if (r.TransNo.Trim().Length > 0 && asked.TransNo.Trim().Length > 0
            && !SameBatchOrTrans(r.TransNo, asked.TransNo))
            return false;
        // Amounts are compared only when both exceed half a cent. With an asked 103.00 and an
        // adjustment of 3.00, a reversal of 103.00 and one of 100.00 both match.
        if (r.Amount > 0.005 && asked.Amount > 0.005)
        {
            // the reader reversed either the total charged or the amount without the adjustment
            var adjustment = payment.Adjustment;
            if (!near(asked.Amount) && !near(asked.Amount - adjustment)) return false;
        }
        return true;
    }

    /// <summary>
    /// Prompt text for the approval component. Any value other than keep-refund is described as
    /// voiding a ticket whose card the terminal already reversed.
    /// </summary>
    private string ApprovalAction => _approvalFor == "keep-refund"
        ? $"Keep a {_pendingRefund?.Amount ?? 0:C} refund on ticket #{_selectedTicketNumber} that went to a different card"
        : $"Void ticket #{_selectedTicketNumber} whose card the terminal already reversed";

    /// <summary>
    /// Setting _approvalFor shows the approval prompt, and its value picks what
    /// ManagerApprovedAsync does afterwards.
    /// </summary>
    private void AskManager(string what) => _approvalFor = what;
    private void CancelManager() => _approvalFor = null;

    /// <summary>
    /// _approvalFor is cleared first, which hides the prompt before the approved action runs.
    /// Values other than the two known ones do nothing.
    /// </summary>
    private Task ManagerApprovedAsync(int approverId)
    {
        var what = _approvalFor;
        _approvalFor = null;
        if (what == "keep-refund") KeepPendingRefund(approverId);
        else if (what == "void-only") VoidTicketOnlyApproved(approverId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps only digit characters, so masked text such as "••••1234" becomes "1234". Null gives an
    /// empty string.
    /// </summary>
    private static string Digits(string? s) => new(((s ?? "").Where(char.IsDigit)).ToArray());

    /// <summary>
    /// Whether the refund went back to the card the sale was on. Matching on the masked
    /// numbers; an unknown brand on either side is not treated as a mismatch.
    /// </summary>
    private static bool SameCard(InteropCardDetails orig, CardChargeResult r)
    {
        // Both sides are reduced to digits before comparing.
        var a = Digits(orig.LastFour);
        var b = Digits(r.LastFour);
        // With fewer than four digits on either side there is nothing to compare, and the cards
        // are taken as the same.
        if (a.Length < 4 || b.Length < 4) return true;
        // Only the last four digits are compared, even when one side carries more.
        if (a[^4..] != b[^4..]) return false;
        var ba = (orig.CardBrand ?? "").Trim();
        var bb = (r.CardBrand ?? "").Trim();
        // Brands decide only when both are known. Brands differing only in case or surrounding
        // spaces match, and a blank brand on either side matches anything.
        return ba.Length == 0 || bb.Length == 0 || string.Equals(ba, bb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Record a refund against the line and remember the terminal's transaction.</summary>
    private bool RecordRefund(InteropPaymentInfo payment, int ticketId, double amount, string reason,
        CardChargeResult? r, int employeeId, bool isCard, string note)
    {
        // Writes the refund line in the engine first. The terminal transaction and the drawer are
        // touched only after that succeeds.
        var line = Engine.RefundPayment(ticketId, payment.PaymentId, amount, reason, employeeId);

        // A failed write is handled by whether money already left through the terminal. For a
        // card, the dialog is marked done with a warning and the list reloads. Otherwise an error
        // shows and the form stays open for another try.
        if (line is not { } lineVal)
        {
            var error = Engine.GetLastError();
            TillLog.Write("refund", $"ticket {ticketId} payment {payment.PaymentId}: {amount:F2} NOT recorded: {error}" +
                (isCard ? " (card already refunded on the terminal)" : ""));
            _cardMessage = isCard ? "Refunded on the terminal, but it could not be recorded here: " + error : "Not refunded: " + error;
            _cardMessageClass = isCard ? "alert-warning" : "alert-danger";
            _cardDone = isCard;
            if (isCard) LoadTickets();
            return false;
        }
        // A terminal refund is attached to the new refund line's PaymentId, not the original
        // payment's. A non-card refund opens the drawer only for cash pay types.
        if (r != null)
            Engine.RecordCardRefund(ticketId, lineVal.PaymentId, amount, r);
        else if (IsCashPayType(payment.PayType))
            Engine.OpenCashDrawer();

        // Both callers in view pass a terminal result whenever isCard is true, so r is set
        // wherever it is dereferenced here.
        var where = isCard ? "to " + r!.CardBrand + " ••••" + r.LastFour : GetPayTypeName(payment.PayType);
        TillLog.Write("refund", $"ticket {ticketId} payment {payment.PaymentId}: {amount:F2} {where} by employee {employeeId}: {reason}{note}");

        _cardMessage = isCard
            ? $"Refunded {amount:C} {where} on the terminal."
            : $"Refunded {amount:C} ({where}).";
        _cardMessageClass = "alert-success";
        return true;
    }

    /// <summary>A manager accepted a refund that went to a different card. Record it.</summary>
    private void KeepPendingRefund(int approverId)
    {
        // The held refund is cleared before recording, so the dialog can be closed afterwards
        // whether recording succeeds or not.
        if (_pendingRefund is not { } p) return;
        _pendingRefund = null;
        if (RecordRefund(p.Payment, p.TicketId, p.Amount, p.Reason, p.Result, p.EmployeeId, true,
            $" [different card from the sale ({p.OriginalCard}); kept with manager {approverId}'s approval]"))
        {
            // On success the other-card note is added to the success message. The manager's id
            // went into the log note passed above.
            _cardMessage += " Kept with a manager's approval: the sale was on " + p.OriginalCard + ".";
            _cardMessageClass = "alert-warning";
            _cardDone = true;
            LoadTickets();
        }
    }

    /// <summary>The refund went to a different card than the sale's. Voiding it on the
    /// terminal records nothing here, and the same refund can then be run against the
    /// sale's own card.</summary>
    private async Task VoidPendingRefundAsync()
    {
        // Ignored while another terminal call runs. It voids the terminal's refund by transaction
        // number, or by last four when the refund has none. Nothing is written to the engine on
        // any path here.
        if (_pendingRefund is not { } p || _cardBusy) return;

        var r = p.Result;
        _cardBusy = true;
        _cardActionCts = new CancellationTokenSource();
        try
        {
            var v = await CardTerminal.VoidAsync(r.TransNo,
                r.TransNo.Trim().Length > 0 ? "" : r.LastFour,
                s => { _cardMessage = s; _cardMessageClass = "alert-info"; InvokeAsync(StateHasChanged); },
                _cardActionCts.Token);

            // A decline leaves the held refund in place, with both ways out still offered.
            if (!v.Approved)
            {
                _cardMessage = $"The terminal did not void the refund ({v.Message}). The refund to {r.CardBrand} ••••{r.LastFour} " +
                    "still stands; try again, or have a manager approve keeping it.";
                _cardMessageClass = "alert-danger";
                return;
            }

            // The reversal must match the held refund. Batch and transaction are compared only
            // when both sides have one. The amount counts as wrong only when it is at least half a
            // cent and differs by 0.006 or more from both the requested amount and the amount the
            // terminal refunded.
            bool mismatch =
                (v.BatchNo.Trim().Length > 0 && r.BatchNo.Trim().Length > 0 && !SameBatchOrTrans(v.BatchNo, r.BatchNo)) ||
                (v.TransNo.Trim().Length > 0 && r.TransNo.Trim().Length > 0 && !SameBatchOrTrans(v.TransNo, r.TransNo)) ||
                (v.Amount >= 0.005 && Math.Abs(v.Amount - p.Amount) >= 0.006                // the refund was for p.Amount;
                    && Math.Abs(v.Amount - r.Amount) >= 0.006);                             // the terminal refunded r.Amount

            // A mismatch is logged with both sides and the held refund stays, so the dialog stays
            // locked until it is resolved.
            if (mismatch)
            {
                TillLog.Write("refund", $"MISMATCH voiding the refund on ticket {p.TicketId}: asked batch {r.BatchNo} trans {r.TransNo} {p.Amount:F2}; " +
                    $"terminal reversed batch {v.BatchNo} trans {v.TransNo} {v.Amount:F2}");
                _cardMessage = $"The terminal reversed something else: batch {v.BatchNo.Trim()}, trans {v.TransNo.Trim()}, {v.Amount:C}. " +
                    $"The refund to {r.CardBrand} ••••{r.LastFour} may still stand. Call a manager and check the terminal's batch report.";
                _cardMessageClass = "alert-danger";
                return;
            }

            TillLog.Write("refund", $"ticket {p.TicketId} payment {p.Payment.PaymentId}: refund of {p.Amount:F2} to {r.CardBrand} {r.LastFour} " +
                $"voided on the terminal (batch {v.BatchNo} trans {v.TransNo}); nothing recorded");

            // Success returns the dialog to its refund form, so the operator can run the refund
            // again against the original card.
            _pendingRefund = null;
            _cardDone = false;    // back to the form, with the payment line still on it
            _cardMessage = $"The refund to {r.CardBrand} ••••{r.LastFour} is voided on the terminal. " +
                $"Press Refund on terminal again and present {p.OriginalCard}.";
            _cardMessageClass = "alert-success";
        }
        finally
        {
            // Unlocks the dialog and releases the token on every exit, including the early returns
            // above.
            _cardBusy = false;
            _cardActionCts?.Dispose();
            _cardActionCts = null;
        }
    }

    /// <summary>
    /// The terminal had no such sale because it was already voided there, so only the
    /// ticket is left to void. That needs a manager's approval.
    /// </summary>
    private Task AlreadyVoidedOnTerminalAsync()
    {
        // Usable only while the card dialog has a payment. The engine's void check runs before a
        // manager is asked, so no approval is sought for a ticket the engine would refuse.
        if (_cardPayment is not { } payment) return Task.CompletedTask;
        if (!Engine.CanVoidTicket(_cardTicketId))
        {
            _cardMessage = "The till will not void this ticket: " + Engine.GetLastError();
            _cardMessageClass = "alert-danger";
            return Task.CompletedTask;
        }
        AskManager("void-only");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs after manager approval. It marks the card payment voided with an empty terminal
    /// reference, then voids the ticket with the first configured void reason, or with none when
    /// the list is empty, noting the approver.
    /// </summary>
    private void VoidTicketOnlyApproved(int approverId)
    {
        if (_cardPayment is not { } payment) return;

        var note = $"Card payment already voided on the terminal (no such sale to void); approved by manager {approverId}";
        Engine.RecordCardVoid(payment.PaymentId, "");
        var reasons = Engine.GetVoidReasons();
        var result = reasons.Count > 0
            ? Engine.VoidTicketWithReason(_cardTicketId, reasons[0].ReasonCode, approverId, note)
            : Engine.VoidTicket(_cardTicketId, approverId, note);

        TillLog.Write("void", $"ticket {_cardTicketId} payment {payment.PaymentId}: marked voided on the terminal, approved by " +
            $"manager {approverId}; ticket {(result ? "voided" : "NOT voided: " + Engine.GetLastError())}");

        _cardMessage = result
            ? $"Ticket #{_selectedTicketNumber} is void, matching the terminal."
            : "The card is marked voided, but the ticket could not be voided: " + Engine.GetLastError();
        _cardMessageClass = result ? "alert-success" : "alert-warning";
        _voidNotFound = false;
        _cardDone = true;
        LoadTickets();
    }

    /// <summary>
    /// Clears the dialog state. If the view dialog is open, it reloads the ticket from the engine,
    /// falling back to the copy held, so new refund or void lines show.
    /// </summary>
    private void CloseCardAction()
    {
        // Same condition that disables both Close buttons.
        if (_cardBusy || _pendingRefund != null) return;
        _cardAction = null;
        _cardPayment = null;
        _cardDetails = null;

        // Reload the ticket so its modal shows the updated payment lines.
        if (_selectedTicket is { } ticket)
        {
            var fresh = Engine.GetTicket(ticket.TicketId);
            ViewTicket(fresh ?? ticket);
        }
    }

    /// <summary>
    /// Handler for "Void ticket" on a payment whose card is already voided. It voids the ticket
    /// under the signed-in employee without a manager. A problem is shown by opening the card
    /// dialog in a finished void state, where the message shows and the run button is hidden.
    /// </summary>
    private Task VoidTicketOnlyAsync()
    {
        if (_selectedTicket is not { } ticket) return Task.CompletedTask;

        var emp = Engine.GetCurrentEmployee();
        if (emp == null || !Engine.CanVoidTicket(ticket.TicketId))
        {
            _cardMessage = "Cannot void this ticket: " + (emp == null ? "sign in first." : Engine.GetLastError());
            _cardMessageClass = "alert-danger";
            _cardAction = "void";
            // The button sits on a payment row, so the list has at least one line to give the
            // dialog a payment to render for.
            _cardPayment = _selectedPayments.FirstOrDefault();
            _cardDone = true;
            return Task.CompletedTask;
        }

        // The first configured void reason is used when there is one, as on the other void paths.
        var reasons = Engine.GetVoidReasons();
        bool ok = reasons.Count > 0
            ? Engine.VoidTicketWithReason(ticket.TicketId, reasons[0].ReasonCode, emp.Value.Id, "Card payment already voided on terminal")
            : Engine.VoidTicket(ticket.TicketId, emp.Value.Id, "Card payment already voided on terminal");

        // On success the list and the open ticket are reloaded, so the badge and buttons switch to
        // voided.
        if (ok)
        {
            LoadTickets();
            var t = Engine.GetTicket(ticket.TicketId);
            ViewTicket(t ?? ticket);
        }
        else
        {
            _cardMessage = "Could not void the ticket: " + Engine.GetLastError();
            _cardMessageClass = "alert-danger";
            _cardAction = "void";
            _cardPayment = _selectedPayments.FirstOrDefault();
            _cardDone = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>Shows the terminal's progress text in the card dialog.</summary>
    private void Progress(string message)
    {
        // Passed to the terminal as its progress callback. The re-render is requested through
        // InvokeAsync, which runs StateHasChanged on the component's dispatcher.
        _cardMessage = message;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs the void or refund set up by OpenCardAction. Permission and the engine's void check
    /// come first; then _cardBusy locks the dialog for the terminal call, and the finally block
    /// unlocks it on every exit.
    /// </summary>
    private async Task RunCardActionAsync()
    {
        if (_cardPayment is not { } payment || _cardBusy) return;

        var emp = Engine.GetCurrentEmployee();
        if (emp == null || (emp.Value.CanVoid == 0 && emp.Value.IsManager == 0))
        {
            _cardMessage = "Voids and refunds need a signed-in employee who can void.";
            _cardMessageClass = "alert-danger";
            return;
        }
        // The refund path goes through CanVoidTicket too, so a ticket the engine will not void
        // cannot be refunded here either.
        if (!Engine.CanVoidTicket(_cardTicketId))
        {
            _cardMessage = "The till will not " + _cardAction + " this ticket: " + Engine.GetLastError();
            _cardMessageClass = "alert-danger";
            return;
        }

        _cardBusy = true;
        _cardActionCts = new CancellationTokenSource();
        _cardMessage = "Contacting the card terminal…";
        _cardMessageClass = "alert-info";
        try
        {
            if (_cardAction == "void")
            {
                // Once the batch is settled the terminal has nothing of this sale to reverse.
                // Say so instead of letting the operator find out by failing.
                if (_cardDetails is { } known && CardTerminal.BatchClosed(known.TerminalId, known.BatchNo))
                {
                    TillLog.Write("void", $"ticket {_cardTicketId} payment {payment.PaymentId}: batch {known.BatchNo.Trim()} is settled, void refused, offered a refund");
                    SwitchToRefund(payment, SettledMessage(known));
                    return;
                }

                // By card number sends an empty transaction number. The last four are sent either
                // way when they are known.
                var r = await CardTerminal.VoidAsync(_voidByCard ? "" : _cardDetails?.TransNo ?? "",
                    _cardDetails?.LastFour ?? "", Progress, _cardActionCts.Token);
                // A decline whose message contains "No Transaction" is treated as the sale being
                // missing from the open batch: _cardDone hides the run button and _voidNotFound
                // offers the two ways out. Other declines show the terminal's message and leave
                // the button for another try.
                if (!r.Approved)
                {
                    // No such sale in the open batch: either the batch was settled or the sale
                    // was already voided there. Offer both ways out.
                    if (r.Message.Contains("No Transaction", StringComparison.OrdinalIgnoreCase))
                    {
                        TillLog.Write("void", $"ticket {_cardTicketId} payment {payment.PaymentId}: terminal has no such sale " +
                            $"(batch {_cardDetails?.BatchNo.Trim()} trans {_cardDetails?.TransNo.Trim()})");
                        _cardMessage = "The terminal has no such sale in its open batch. " +
                            "Either the batch was settled, and the money is still on the card, so refund it; " +
                            "or the sale was already voided on the terminal, and only the ticket is left to void, which needs a manager.";
                        _cardMessageClass = "alert-warning";
                        _voidNotFound = true;
                        _cardDone = true;
                        return;
                    }
                    _cardMessage = "Not voided: " + r.Message;
                    _cardMessageClass = "alert-danger";
                    return;
                }

                // Did the terminal reverse the sale we asked about? A different batch or
                // amount means the lookup landed elsewhere, and recording it would void the
                // wrong ticket's card payment while leaving this one with no card left.
                if (_cardDetails is { } asked && !VoidMatches(asked, payment, r))
                {
                    // The reversed sale is looked up by the terminal's batch, or the asked batch
                    // when the terminal gave none, plus its transaction number. If this till has
                    // it, that payment's card is marked voided so its ticket can then be voided to
                    // match.
                    var reversedBatch = r.BatchNo.Trim().Length > 0 ? r.BatchNo.Trim() : asked.BatchNo.Trim();
                    var other = Engine.FindCardPayment(asked.TerminalId, reversedBatch, r.TransNo.Trim());
                    if (other is { } o)
                        Engine.RecordCardVoid(o.PaymentId, r.Reference);
                    // 0 when no other payment was found. Otherwise it is that ticket's number, or
                    // its id when the ticket cannot be loaded.
                    var otherNumber = other is { } found ? Engine.GetTicket(found.TicketId)?.TicketNumber ?? found.TicketId : 0;

                    TillLog.Write("void", $"MISMATCH ticket {_cardTicketId} payment {payment.PaymentId} is batch {asked.BatchNo.Trim()} trans {asked.TransNo.Trim()} {asked.Amount:F2}; " +
                        $"terminal reversed batch {r.BatchNo.Trim()} trans {r.TransNo.Trim()} {r.Amount:F2}" +
                        (other is { } o2 ? $" = ticket {o2.TicketId} payment {o2.PaymentId}, card marked voided"
                            : " (no such sale on this till)"));

                    _cardMessage = $"The terminal reversed a different sale: batch {r.BatchNo.Trim()}, trans {r.TransNo.Trim()}, {r.Amount:C}. " +
                        $"Ticket #{_selectedTicketNumber} was NOT voided and its card payment still stands. " +
                        (other != null
                            ? $"Ticket #{otherNumber} is the one reversed: its card is marked voided; open it and press Void ticket."
                            : "This till has no record of that sale; check the terminal's batch report.");
                    _cardMessageClass = "alert-danger";
                    _cardDone = true;
                    LoadTickets();
                    return;
                }

                // A matched reversal marks this payment's card voided with the terminal reference,
                // then voids the whole ticket.
                Engine.RecordCardVoid(payment.PaymentId, r.Reference);
                TillLog.Write("void", $"ticket {_cardTicketId} payment {payment.PaymentId}: card voided on the terminal " +
                    $"(batch {r.BatchNo.Trim()} trans {r.TransNo.Trim()} {r.Amount:F2})");

                var reasons = Engine.GetVoidReasons();
                var note = "Card payment voided on terminal" + (string.IsNullOrEmpty(r.TransNo) ? "" : " (Trans " + r.TransNo + ")");
                var voided = reasons.Count > 0
                    ? Engine.VoidTicketWithReason(_cardTicketId, reasons[0].ReasonCode, emp.Value.Id, note)
                    : Engine.VoidTicket(_cardTicketId, emp.Value.Id, note);

                // When the ticket void fails, the message says only the terminal side is done and
                // includes the engine's error.
                _cardMessage = voided
                    ? $"Voided on the terminal. {r.CardBrand} ••••{r.LastFour}. Ticket #{_selectedTicketNumber} is void."
                    : "Voided on the terminal, but the ticket could not be voided here: " + Engine.GetLastError();
                _cardMessageClass = voided ? "alert-success" : "alert-warning";
            }
            else
            {
                // Example with 35.00 left: 35.004 rounds to 35.00 and passes, while 35.01 is
                // refused, and so are zero and negative amounts.
                var amount = Math.Round(_refundAmount, 2);
                var left = RefundableLeft(payment);
                if (amount <= 0 || amount > left + 0.005)
                {
                    _cardMessage = $"Enter an amount up to {left:C}.";
                    _cardMessageClass = "alert-danger";
                    return;
                }

                // Ask the reader first when the sale was on a card, so a declined refund
                // records nothing. Anything else is recorded straight away.
                CardChargeResult? r = null;
                // A refund goes to the terminal only when the line has card details and the
                // terminal supports refunds. Otherwise r stays null and the refund is recorded
                // directly.
                var isCard = _cardDetails != null && CardTerminal.SupportsVoidRefund;
                if (isCard)
                {
                    r = await CardTerminal.RefundAsync(amount, _cardTicketId, _refundDebit, Progress, _cardActionCts.Token);
                    if (!r.Approved)
                    {
                        _cardMessage = "Not refunded: " + r.Message;
                        _cardMessageClass = "alert-danger";
                        return;
                    }

                    // The terminal takes the refund to whichever card is presented, so check it
                    // is the card the sale was paid on before recording anything.
                    if (_cardDetails is { } sold && !SameCard(sold, r))
                    {
                        // The sale card's text is kept for the messages and for the manager's
                        // record if the refund is kept.
                        var original = sold.CardBrand.Trim() + " ••••" + sold.LastFour.Trim();
                        _pendingRefund = new PendingRefund(payment, _cardTicketId, amount, _refundReason,
                            r, emp.Value.Id, original);
                        TillLog.Write("refund", $"ticket {_cardTicketId} payment {payment.PaymentId}: {amount:F2} refunded on the terminal to " +
                            $"{r.CardBrand} {r.LastFour} (batch {r.BatchNo} trans {r.TransNo}) but the sale was on {sold.CardBrand.Trim()} {sold.LastFour.Trim()}: NOT recorded yet, awaiting a void or a manager");

                        _cardMessage = $"This refund went to {r.CardBrand} ••••{r.LastFour}, but the sale was paid with {original}. " +
                            "Void the refund on the terminal and refund again to the original card, " +
                            "or have a manager approve keeping it.";
                        _cardMessageClass = "alert-danger";
                        return;
                    }
                }

                // On failure RecordRefund has already set the message and, for a card, the done
                // flag and reload, so this just returns.
                if (!RecordRefund(payment, _cardTicketId, amount, _refundReason, r, emp.Value.Id, isCard, ""))
                    return;
            }

            // Reached only after a matched void or a recorded refund; every early return above
            // skips it.
            _cardDone = true;
            LoadTickets();
        }
        finally
        {
            _cardBusy = false;
            _cardActionCts?.Dispose();
            _cardActionCts = null;
        }
    }

    // Pay action in modal
    private bool _showTender;
    /// <summary>
    /// Ticket being tendered. It is refreshed from the engine after each payment, so Total and
    /// IsPaid follow what was recorded.
    /// </summary>
    private InteropTicketInfo _tenderTicket;
    /// <summary>
    /// Pay type chosen in the tender dialog; it starts at the first loaded pay type.
    /// </summary>
    private int _selectedPayType;
    /// <summary>
    /// Amount in the tender box, cleared after each recorded payment and by Clear Payments.
    /// </summary>
    private double _tenderAmount;
    /// <summary>
    /// What is still owed, set by RecalcAmountDue. When the engine returns a quote, the quote's
    /// Base replaces it.
    /// </summary>
    private double _amountDue;
    /// <summary>
    /// Change the engine gave on the most recent payment, floored at zero.
    /// </summary>
    private double _changeDue;
    /// <summary>The price the engine quotes for the selected pay type, if any.</summary>
    private InteropTenderPrice? _tenderQuote;
    private string? _tenderMessage;
    private string _tenderMessageClass = "alert-info";
    /// <summary>
    /// Set once the refreshed ticket reports paid; it locks the tender entry controls.
    /// </summary>
    private bool _tenderComplete;
    /// <summary>
    /// Payment lines on the tender ticket, loaded when the dialog opens and added to as payments
    /// are recorded.
    /// </summary>
    private List<InteropPaymentInfo> _tenderPayments = new();
    /// <summary>
    /// True while a card charge runs. _cardCts lives only for that charge and is what "Cancel card"
    /// cancels.
    /// </summary>
    private bool _cardInFlight;
    private CancellationTokenSource? _cardCts;
    /// <summary>
    /// Tip typed or picked in the tender dialog, reset on pay type change and after each payment.
    /// </summary>
    private double _tipAmount;

    /// <summary>
    /// What to take for the selected pay type: the quoted total when a tender price applies,
    /// otherwise the amount due.
    /// </summary>
    private double _amountToTender =>
        _tenderQuote is { Applies: true } q ? q.Total : _amountDue;

    private void RecalcAmountDue()
    {
        // The tip and tender adjustment are taken off each payment, so only the part that counts
        // toward the ticket reduces what is due; the result is never below zero.
        _amountDue = _tenderTicket.Total - _tenderPayments.Sum(p => p.Amount - p.Tips - p.Adjustment);
        // Example: a total of 80.00 and one payment of 55.00 with 5.00 tip and no adjustment
        // counts 50.00, leaving 30.00 due. Overpaying floors the result at 0.
        if (_amountDue < 0) _amountDue = 0;

        // A quote is fetched for the current pay type on every recalculation. When the engine
        // returns one, its Base becomes the amount due whether or not it applies.
        _tenderQuote = Engine.PriceForTender(_tenderTicket.TicketId, _selectedPayType);
        if (_tenderQuote is { } quote) _amountDue = quote.Base;
    }

    /// <summary>
    /// Changing pay type clears the tip and requotes.
    /// </summary>
    private void SelectPayType(int payType)
    {
        _selectedPayType = payType;
        _tipAmount = 0;

        // keep following the amount due only while the amount is following this selection
        bool followsDue = _tenderAmount > 0 && Math.Abs(_tenderAmount - _amountToTender) < 0.005;
        // followsDue is taken before the requote, against the old pay type's amount. Example: with
        // 30.00 due and 30.00 in the box, switching to a pay type quoted at 31.00 moves the box to
        // 31.00; a typed 40.00 stays put when switching to cash.
        RecalcAmountDue();

        // Any pay type other than cash starts at its balance, not the last cash figure typed.
        var pt = _payTypes.FirstOrDefault(p => p.PayType == payType);
        // Comparing pt.PayType with payType confirms a match was found before IsCash is consulted.
        // Any non-cash pay type starts at its balance.
        if (followsDue || (pt.PayType == payType && !IsCash(pt)))
            _tenderAmount = _amountToTender;
    }

    /// <summary>
    /// Sets the header and initialises the engine, ignoring any error so the page still renders. It
    /// starts on the business date and loads the lookups, then either opens the ticket named in the
    /// query on its own day or loads the business date's tickets.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("Tickets");

        try { await Engine.InitializeAsync(); } catch { }

        // start on the business date
        _dateFrom = _dateTo = Engine.GetBusinessDateAsDate();

        // Occasions and pay types are loaded once here. They supply names, tender buttons and the
        // cash and debit checks.
        _occasions = Engine.GetOccasions();
        _payTypes = Engine.GetPayTypes();

        if (TicketIdParam is > 0)
        {
            var t = Engine.GetTicket(TicketIdParam.Value);
            // The query ticket is opened only if the engine finds it with a positive creation
            // date. Otherwise the page falls through to the business date.
            if (t is { DateCreated: > 0 } one)
            {
                // DateCreated is packed as year*10000 + month*100 + day, the layout ToIntDate
                // produces.
                _dateFrom = _dateTo = new DateTime(one.DateCreated / 10000, (one.DateCreated / 100) % 100, one.DateCreated % 100);
                LoadTickets();
                ViewTicket(one);
                return;
            }
        }

        LoadTickets();
    }

    /// <summary>
    /// Read from ticketId in the page's query string, the same form this page uses to open the tips
    /// and order screens.
    /// </summary>
    [SupplyParameterFromQuery(Name = "ticketId")]
    public int? TicketIdParam { get; set; }

    /// <summary>
    /// Reloads _tickets, then the refund totals for the dates they span, then reapplies the search.
    /// </summary>
    private void LoadTickets()
    {
        if (_useRange)
        {
            // inclusive on both ends, one business date at a time
            var list = new List<InteropTicketInfo>();
            // One engine call per calendar day, both ends included, so a Week range makes seven
            // calls. A From date after the To date loads nothing.
            for (var d = _dateFrom; d <= _dateTo; d = d.AddDays(1))
                list.AddRange(Engine.GetTicketsByDate(ToIntDate(d)));

            // Newest first by date, then by time within the day.
            _tickets = list.OrderByDescending(t => t.DateCreated).ThenByDescending(t => t.TimeCreated).ToList();
        }
        else
        {
            _tickets = Engine.GetRecentTickets(500);
        }
        // Refund totals are fetched once, from the earliest to the latest loaded ticket date. With
        // no tickets no call is made.
        _refunds = _tickets.Count == 0
            ? new Dictionary<int, (double, double)>()
            : Engine.GetTicketRefunds(_tickets.Min(t => t.DateCreated), _tickets.Max(t => t.DateCreated));

        _loaded = true;
        FilterTickets();
    }

    /// <summary>
    /// Today, Week and Month all measure from the engine's business date, not the machine clock.
    /// </summary>
    private void LoadToday()
    {
        _useRange = true;
        _dateFrom = _dateTo = Engine.GetBusinessDateAsDate();
        LoadTickets();
    }

    private void LoadWeek()
    {
        _useRange = true;
        var d = Engine.GetBusinessDateAsDate();
        _dateTo = d;
        // Week covers the business date and the six days before it.
        _dateFrom = d.AddDays(-6);
        LoadTickets();
    }

    private void LoadMonth()
    {
        _useRange = true;
        var d = Engine.GetBusinessDateAsDate();
        _dateTo = d;
        // Month runs from the first of the business date's month up to the business date.
        _dateFrom = new DateTime(d.Year, d.Month, 1);
        LoadTickets();
    }

    /// <summary>
    /// All switches to the recent-tickets list. The date inputs keep their values, unused until one
    /// changes.
    /// </summary>
    private void LoadAll()
    {
        _useRange = false;
        LoadTickets();
    }

    private void FilterTickets()
    {
        if (string.IsNullOrWhiteSpace(_searchText))
        {
            // With no search text the full list is used as is.
            _filteredTickets = _tickets;
            return;
        }

        // Ticket numbers match by substring of their decimal text, so "12" finds 112 and 1203.
        // Table numbers match case-insensitively, and a ticket with no table number never matches
        // on it.
        _filteredTickets = _tickets.Where(t =>
            t.TicketNumber.ToString().Contains(_searchText) ||
            t.TableNumber?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) == true
        ).ToList();
    }

    /// <summary>
    /// Points the view dialog at a ticket and reloads its items, payments and card details from the
    /// engine, with one card-details call per payment line.
    /// </summary>
    private void ViewTicket(InteropTicketInfo ticket)
    {
        _selectedTicket = ticket;
        _selectedItems = Engine.GetTicketItems(ticket.TicketId);
        _selectedPayments = Engine.GetTicketPayments(ticket.TicketId);
        _selectedTicketNumber = ticket.TicketNumber;

        // A new dictionary each time, so details from the previously viewed ticket cannot linger.
        _selectedCards = new();
        foreach (var p in _selectedPayments)
        {
            var d = Engine.GetCardDetails(p.PaymentId);
            if (d != null) _selectedCards[p.PaymentId] = d.Value;
        }
    }

    private void CloseModal()
    {
        _selectedTicket = null;
    }

    /// <summary>
    /// Opens the tips screen for the payment's ticket.
    /// </summary>
    private void OpenTips(InteropPaymentInfo payment)
    {
        // The view dialog is closed before leaving for the tips screen.
        _selectedTicket = null;
        Navigation.NavigateTo($"/Tips?ticketId={payment.TicketId}");
    }

    /// <summary>
    /// Opens the ticket on the order screen to edit, finish or void it.
    /// </summary>
    private void OpenOnOrderScreen(InteropTicketInfo ticket)
    {
        // Same as the tips link, but to the order screen for this ticket.
        _selectedTicket = null;
        Navigation.NavigateTo($"/PosMenu?ticketId={ticket.TicketId}");
    }

    /// <summary>
    /// Closes the view dialog and opens the tender dialog with fresh state. RecalcAmountDue runs
    /// last, once pay type and payments are set, so the first quote is for the default pay type.
    /// </summary>
    private void OpenTender(InteropTicketInfo ticket)
    {
        _selectedTicket = null;
        _tenderTicket = ticket;
        // Defaults to the first pay type loaded.
        _selectedPayType = _payTypes.FirstOrDefault().PayType;
        _tenderPayments = Engine.GetTicketPayments(ticket.TicketId);
        _tenderAmount = 0;
        _changeDue = 0;
        _tipAmount = 0;
        LoadTipSettings();
        _tenderMessage = null;
        _tenderComplete = false;
        RecalcAmountDue();
        _showTender = true;
    }

    /// <summary>Whether the selected pay type is charged through the configured card reader.</summary>
    private bool SelectedPayTypeUsesReader =>
        _payTypes.Any(p => p.PayType == _selectedPayType && p.IsCreditCard) && CardTerminal.IsConfigured;

    /// <summary>
    /// Non-reader pay types are recorded at once through ApplyPayment. Reader pay types send
    /// AmountForTerminal to the terminal, let it ask for a tip when AskTipOnTerminal holds, and
    /// pass the debit flag and any tip already chosen. Then the amount and tips the terminal
    /// reports as approved are recorded.
    /// </summary>
    private async Task ApplyPaymentAsync()
    {
        // Ignores a zero amount and a second click while a card is at the reader.
        if (_tenderAmount <= 0 || _cardInFlight) return;

        // Pay types that do not use the reader are applied directly.
        if (!SelectedPayTypeUsesReader)
        {
            ApplyPayment();
            return;
        }

        var payType = _payTypes.FirstOrDefault(p => p.PayType == _selectedPayType);

        // Block the tender box while the customer is at the reader; the card can be
        // cancelled from here if the terminal never answers.
        _cardInFlight = true;
        _cardCts = new CancellationTokenSource();
        _tenderMessage = "Contacting the card reader…";
        _tenderMessageClass = "alert-info";

        try
        {
            var r = await CardTerminal.ChargeAsync(AmountForTerminal(), _tenderTicket.TicketId,
                AskTipOnTerminal, s =>
                {
                    _tenderMessage = s;
                    InvokeAsync(StateHasChanged);
                }, _cardCts.Token, IsDebit(payType), TipToRecord());

            // A decline records nothing and leaves the tender open with the terminal's message.
            if (!r.Approved) { _tenderMessage = "Card not approved: " + r.Message; _tenderMessageClass = "alert-danger"; return; }

            RecordPayment(r.Amount, r.Tips, r);
        }
        finally
        {
            // Runs on approval, decline, cancel or error, so the tender box always unlocks and the
            // token is released.
            _cardInFlight = false;
            _cardCts?.Dispose();
            _cardCts = null;
        }
    }

    /// <summary>
    /// The amount to send to the reader. A reader that prices the sale itself gets the base
    /// before the tender adjustment; a different amount keeps its share of the quote.
    /// </summary>
    private double AmountForTerminal()
    {
        // The tender amount goes through unchanged unless the terminal prices sales itself and an
        // applying quote with a positive total exists.
        if (!(CardTerminal.PricesOnTerminal && _tenderQuote is { } q && q.Applies && q.Total > 0))
            return _tenderAmount;
        // Example with Base 100.00 and Total 103.00: tendering 103.00 sends 100.00. Tendering
        // 51.50 sends 51.50 × 100 / 103 = 50.00, rounded away from zero at the half cent.
        if (Math.Abs(_tenderAmount - q.Total) < 0.005) return q.Base;
        return Math.Round(_tenderAmount * q.Base / q.Total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Records the tender amount plus any tip, with the tip stated apart. 20.00 with a 3.00 tip
    /// records 23.00 of which 3.00 is tip, and RecalcAmountDue counts only 20.00 toward the ticket.
    /// </summary>
    private void ApplyPayment()
    {
        var tips = TipToRecord();
        RecordPayment(_tenderAmount + tips, tips);
    }

    // Tip settings, loaded when the tender opens
    private string _tipMode = "terminal";
    /// <summary>
    /// The tip modes checked in this file are off, till, terminal and receipt. Presets come from
    /// the receipt_tip_percents setting, parsed by TipPresets.
    /// </summary>
    private IReadOnlyList<int> _tipPresets = Array.Empty<int>();
    /// <summary>
    /// True only when the tip_basis setting, trimmed, is exactly "total"; TipBase then includes
    /// tax.
    /// </summary>
    private bool _tipOnTotal;

    /// <summary>
    /// Read again each time the tender opens, so changed settings apply to the next ticket
    /// tendered.
    /// </summary>
    private void LoadTipSettings()
    {
        _tipMode = Engine.TipMode;
        _tipOnTotal = (Engine.GetConfig("tip_basis") ?? "").Trim() == "total";
        _tipPresets = TipPresets.Parse(Engine.GetConfig("receipt_tip_percents"));
    }

    /// <summary>Whether the tender shows the tip row: tips are on, the pay type takes them, and the till asks for them or the reader is not used.</summary>
    private bool TipRowVisible =>
        _tipMode != "off" && SelectedPayTypeHasTips && (_tipMode == "till" || !SelectedPayTypeUsesReader);

    /// <summary>Whether the selected pay type takes tips.</summary>
    private bool SelectedPayTypeHasTips =>
        _payTypes.Any(p => p.PayType == _selectedPayType && p.HasTips);

    /// <summary>
    /// Broader than IsCashPayType: a CASH key, or a description containing "cash" in any case. Used
    /// to decide whether the tender box jumps to the balance on pay type change.
    /// </summary>
    private static bool IsCash(InteropPayTypeInfo pt) =>
        string.Equals(pt.PayKey?.Trim(), "CASH", StringComparison.OrdinalIgnoreCase)
        || (pt.Description ?? "").Contains("cash", StringComparison.OrdinalIgnoreCase);

    /// <summary>The amount the suggested tips are worked out on: the subtotal, with tax when
    /// the till is set to tip on the total.</summary>
    private double TipBase()
        => TipPresets.Base(_tenderTicket.SubTotal + (_tipOnTotal ? _tenderTicket.Tax : 0),
            _tenderTicket.TotalDiscounts, _tenderAmount, _amountToTender);

    /// <summary>
    /// Within half a cent counts as selected. A zero tip never counts, leaving that to the No tip
    /// button.
    /// </summary>
    private bool IsTipSelected(double tip) => tip > 0 && Math.Abs(_tipAmount - tip) < 0.005;

    /// <summary>
    /// Preset and No tip buttons set the tip directly; the Other box binds to the same field.
    /// </summary>
    private void SetTip(double tip) => _tipAmount = tip;

    /// <summary>What to record against the payment; 0 when the customer is not being asked.</summary>
    private double TipToRecord() => TipRowVisible && _tipAmount > 0 ? Math.Round(_tipAmount, 2) : 0;

    /// <summary>
    /// In terminal mode the reader asks the customer for a tip, but only for pay types that take
    /// tips.
    /// </summary>
    private bool AskTipOnTerminal => _tipMode == "terminal" && SelectedPayTypeHasTips;

    /// <summary>
    /// Records one payment on the tender ticket and refreshes the dialog. Zero or negative amounts
    /// are ignored.
    /// </summary>
    private void RecordPayment(double amount, double tips, CardChargeResult? terminal = null)
    {
        if (amount <= 0) return;

        // A reader that priced the sale records its own adjustment with the payment.
        InteropPaymentInfo? result = terminal is { TerminalPriced: true }
            ? Engine.AddTerminalPayment(_tenderTicket.TicketId, _selectedPayType, amount, tips,
                terminal.Adjustment, terminal.AdjustmentLabel)
            : Engine.AddPayment(_tenderTicket.TicketId, _selectedPayType, amount, tips, 1);

        // A failed write shows the engine's error and leaves the amount and tip in place.
        if (result is not { } payment)
        {
            _tenderMessage = "Payment failed: " + Engine.GetLastError();
            _tenderMessageClass = "alert-danger";
            return;
        }

        // Appended locally so the payments list updates without reloading all lines.
        _tenderPayments.Add(payment);

        // Only an approved sale's details attach to its payment.
        if (terminal is { Approved: true })
        {
            // Card details are attached with the amount the terminal approved.
            Engine.RecordCardDetails(_tenderTicket.TicketId, payment.PaymentId, amount, terminal);

            if (_tipMode == "receipt")
            {
                // In receipt mode a tip slip is printed. The ids are copied first, and the print
                // is started without awaiting, so the dialog updates while it prints.
                var ticketId = _tenderTicket.TicketId;
                var paymentId = payment.PaymentId;
                _ = InvokeAsync(() => PrintTipSlipAsync(ticketId, paymentId));
            }
        }

        // Change comes from the engine's line; the box and tip are cleared for the next payment.
        _changeDue = payment.ChangeGiven;
        if (_changeDue < 0) _changeDue = 0;
        _tenderAmount = 0;
        _tipAmount = 0;

        // Refresh ticket
        var updated = Engine.GetTicket(_tenderTicket.TicketId);
        if (updated is { } u) _tenderTicket = u;
        RecalcAmountDue();

        // Completion is read from the engine's refreshed ticket, not from the local amount due.
        if (_tenderTicket.IsPaid)
        {
            _tenderComplete = true;
            _tenderMessage = _changeDue > 0 ? $"Ticket PAID — Change Due: {_changeDue:C}" : "Ticket PAID";
            _tenderMessageClass = "alert-success";
        }
        else
        {
            _tenderMessage = null;
        }
    }

    /// <summary>
    /// Prints the tip slip for a card payment through the page's receipt printing script.
    /// </summary>
    private async Task PrintTipSlipAsync(int ticketId, int paymentId)
    {
        // Nothing prints when the engine reports an error or returns no lines. The lines are
        // reduced to plain text and joined with newlines for the page's printReceiptText script.
        var (err, lines, ip) = Engine.PrintTipSlip(ticketId, paymentId);
        if (lines.Count == 0 || err != null) return;

        await JS.InvokeVoidAsync("printReceiptText", string.Join("\n", EscPos.PlainLines(lines)));
    }

    /// <summary>
    /// Removes every payment line in the tender list from the engine, including lines recorded
    /// before the dialog opened, then resets the dialog and refreshes the ticket.
    /// </summary>
    private void ClearPayments()
    {
        foreach (var p in _tenderPayments.ToList())
            Engine.RemovePayment(p.PaymentId);

        _tenderPayments.Clear();
        _changeDue = 0;
        _tenderAmount = 0;
        _tenderComplete = false;
        _tenderMessage = null;

        // Refresh ticket
        var updated = Engine.GetTicket(_tenderTicket.TicketId);
        if (updated is { } u) _tenderTicket = u;
        RecalcAmountDue();
    }

    /// <summary>
    /// Reloads the list so the ticket's status badge reflects what was paid.
    /// </summary>
    private void CloseTender()
    {
        _showTender = false;
        LoadTickets();
    }

    /// <summary>
    /// Packs a date as year*10000 + month*100 + day, the form the engine's date lookups take.
    /// </summary>
    private static int ToIntDate(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// Unpacks that form as month/day/year with two-digit month and day. Zero or negative gives an
    /// empty string.
    /// </summary>
    private static string FormatDate(int d)
    {
        if (d <= 0) return "";
        int y = d / 10000;
        int m = (d / 100) % 100;
        int day = d % 100;
        return $"{m:D2}/{day:D2}/{y}";
    }

    /// <summary>
    /// Times are packed as hours*10000 + minutes*100 + seconds, and seconds are dropped. Example:
    /// 143000 gives "2:30 PM", 120000 gives "12:00 PM", and 500 gives "12:05 AM". Zero or negative
    /// gives an empty string.
    /// </summary>
    private static string FormatTime(int t)
    {
        if (t <= 0) return "";
        int h = t / 10000;
        int m = (t / 100) % 100;
        string ap = h >= 12 ? "PM" : "AM";
        if (h > 12) h -= 12;
        if (h == 0) h = 12;
        return $"{h}:{m:D2} {ap}";
    }

    /// <summary>
    /// When no occasion matches, the id with a # prefix is shown instead.
    /// </summary>
    private string GetOccasionName(int id)
    {
        return _occasions.FirstOrDefault(o => o.OccasionId == id).Description ?? $"#{id}";
    }

    /// <summary>
    /// When no pay type matches, "Type" and the number are shown instead.
    /// </summary>
    private string GetPayTypeName(int pt)
    {
        return _payTypes.FirstOrDefault(p => p.PayType == pt).Description ?? $"Type {pt}";
    }

    /// <summary>
    /// NavigationManager opens the tips and order screens.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// The card terminal handles charges, voids, refunds and settled-batch checks.
    /// </summary>
    [Inject] private ICardTerminal CardTerminal { get; set; } = default!;
    /// <summary>
    /// The engine holds all ticket, payment, employee and configuration data this page reads and
    /// writes.
    /// </summary>
    [Inject] private GarmeTo.POS.Services.Interop.PosEngine Engine { get; set; } = default!;
}
