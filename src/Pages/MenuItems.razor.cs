/*
 * Drives the till's menu item page. It lists the catalogue with search, a labelled-only filter and
 * paging, and lets a user who passes the security check attach, change or clear an item's barcode.
 * A barcode arrives from the JavaScript watcher through OnBarcodeScanned or from the typed box,
 * and TakeBarcode either finds the item that already carries it or holds it in _pending until
 * Assign is tapped on a row. WriteBarcode sends the change to Back Office first and only then
 * writes it to the till, queuing it in the outbox when Back Office did not store it. Every view
 * change goes through FilterItems and UpdatePaging, which rebuild _filteredItems and _pagedItems
 * for BuildRenderTree to draw.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Sync;
using GarmeTo.POS.Shared;

namespace GarmeTo.POS.Pages {
    /// <summary>
    /// The page answers at /MenuItems. IAsyncDisposable lets it stop the JavaScript barcode watcher
    /// when the component is torn down.
    /// </summary>
    [Route("/MenuItems")]
    public class MenuItems: CosmicMainLayoutPageComponentBase, IAsyncDisposable {

        /// <summary>
        /// Talks to Back Office: PushItemBarcodeAsync for a single change and
        /// FlushBarcodeOutboxAsync for everything queued.
        /// </summary>
        [Inject] private BackofficeSyncService Sync { get; set; } = default!;
        /// <summary>
        /// Till-side store. It supplies the catalogue, the barcode map, the outbox, the topping
        /// check and the security check, and it takes the local barcode writes.
        /// </summary>
        [Inject] private PosEngine Engine { get; set; } = default!;

        /// <summary>
        /// Full catalogue, read once in OnInitializedAsync and not reloaded on this page. NameOf
        /// and the scan results take item names from here.
        /// </summary>
        List<InteropMenuItemInfo> _items = new();
        /// <summary>
        /// The result of the labelled filter and the search over _items. At start, before any
        /// filtering, it is the same list object as _items.
        /// </summary>
        List<InteropMenuItemInfo> _filteredItems = new();
        /// <summary>
        /// The rows drawn for the current page. With page size 0 it is the same list object as
        /// _filteredItems.
        /// </summary>
        List<InteropMenuItemInfo> _pagedItems = new();
        string _searchText = "";
        /// <summary>
        /// One-based. UpdatePaging pulls it back to _totalPages when the filtered list shrinks.
        /// </summary>
        int _currentPage = 1;
        /// <summary>
        /// Zero means all rows on one page; 25, 50 and 100 are the other sizes the buttons offer.
        /// </summary>
        int _pageSize = 25;
        /// <summary>
        /// Kept at 1 or more, even for an empty list, so the pager maths and LastPage never produce
        /// page 0.
        /// </summary>
        int _totalPages = 1;

        // What is already on the shared catalogue, and what is waiting for
        // Back Office.
        Dictionary<int, string> _barcodes = new();
        /// <summary>
        /// Outbox rows Back Office has not taken yet. The sync sends them on its own, and RetryNow
        /// sends them at once.
        /// </summary>
        List<InteropBarcodeOutbox> _waiting = new();
        /// <summary>
        /// Outbox rows Back Office refused. Each stays on screen until its OK button clears it from
        /// the outbox.
        /// </summary>
        List<InteropBarcodeOutbox> _refused = new();
        /// <summary>
        /// Set once from the security check in OnInitializedAsync. When false it hides every
        /// assign, clear, typed-barcode and outbox control and keeps the watcher from starting.
        /// Assign and Clear test it again before writing.
        /// </summary>
        bool _canAssign;

        /// <summary>
        /// When true, FilterItems keeps only items that have an entry in _barcodes.
        /// </summary>
        bool _labelledOnly;
        /// <summary>
        /// True while a Back Office call is awaited. Buttons bound to it are disabled, and Assign
        /// and Clear return at once, so a second write cannot start while one is running.
        /// </summary>
        bool _busy;

        /// <summary>
        /// The barcode waiting to be put on an item. Empty means nothing is waiting, which hides
        /// the Assign buttons and the scan banner.
        /// </summary>
        string _pending = "";
        /// <summary>
        /// Bound to the manual barcode box. It is emptied after being handed to TakeBarcode, and
        /// also when any code becomes pending.
        /// </summary>
        string _typedBarcode = "";
        /// <summary>
        /// Empty hides the message banner. Say sets it together with its alert class.
        /// </summary>
        string _message = "";
        string _messageClass = "alert-primary";
        /// <summary>
        /// True when _searchText was filled in by a scan that found an item. A later unknown scan
        /// or the labelled toggle can then clear that search without wiping text the user typed.
        /// Typing in the search box sets it false.
        /// </summary>
        bool _searchFromScan;

        // The row last found or changed, so it can be highlighted.
        int _justTouched;

        /// <summary>
        /// The item a topping warning is asking about; null when no question is open. Assign sets
        /// it when the target is a pizza topping, and AssignAnyway reads it back to finish the
        /// write with confirmation.
        /// </summary>
        InteropMenuItemInfo? _confirmItem;
        /// <summary>
        /// Handed to the JavaScript watcher so it can call OnBarcodeScanned. It is created only
        /// after the first render, and only for users who can assign.
        /// </summary>
        DotNetObjectReference<MenuItems>? _selfRef;
        /// <summary>
        /// Returned by BarcodeWatch.start and passed back to BarcodeWatch.stop. It stays 0 when the
        /// watcher never started.
        /// </summary>
        int _watchToken;

        /// <summary>
        /// Builds the page markup on each render, top to bottom: the header with search, the
        /// typed-barcode box and page-size buttons; banners for the pending scan, the message, the
        /// topping question, and waiting and refused outbox rows; then the item table and pager.
        /// The integer in each call is a sequence number Blazor uses to match elements between
        /// renders, so each must stay fixed to its call site and never be computed.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "card");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "card-header border-0 pt-6");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "card-title");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "d-flex align-items-center position-relative my-1");
            __builder.AddMarkupContent(8, "<i class=\"fa-solid fa-magnifying-glass position-absolute ms-6\"></i>\r\n                ");
            __builder.OpenElement(9, "input");
            __builder.AddAttribute(10, "type", "text");
            __builder.AddAttribute(11, "class", "form-control form-control-solid w-250px ps-14");
            __builder.AddAttribute(12, "placeholder", "Search items, or scan to find one...");
            // The keyup handler runs the filter. By then the oninput binder below has already
            // copied the box into _searchText, because the input event comes before keyup, so
            // FilterItems sees the current text.
            __builder.AddAttribute(13, "onkeyup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnSearchKey));
            __builder.AddAttribute(14, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_searchText));
            __builder.AddAttribute(15, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => {_searchText = __value;}, _searchText));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n        ");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "card-toolbar d-flex align-items-center gap-3");
            // Only users who passed the security check get the typed-barcode box and the labelled
            // filter.
            if (_canAssign) {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "d-flex align-items-center gap-2");
            __builder.OpenElement(21, "input");
            __builder.AddAttribute(22, "type", "text");
            __builder.AddAttribute(23, "class", "form-control form-control-solid form-control-sm w-175px");
            __builder.AddAttribute(24, "placeholder", "Barcode to assign");
            __builder.AddAttribute(25, "onkeyup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnTypedBarcodeKey));
            __builder.AddAttribute(26, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_typedBarcode));
            __builder.AddAttribute(27, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => {_typedBarcode = __value;}, _typedBarcode));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n                    ");
            __builder.OpenElement(29, "button");
            __builder.AddAttribute(30, "class", "btn btn-sm btn-light-primary");
            // Use stays disabled while the box is blank, so this button never feeds TakeBarcode an
            // empty code.
            __builder.AddAttribute(31, "disabled", string.IsNullOrWhiteSpace(_typedBarcode));
            __builder.AddAttribute(32, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, UseTypedBarcode));
            __builder.AddMarkupContent(33, "\r\n                        Use\r\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\r\n                ");
            __builder.OpenElement(35, "button");
            // The labelled button shows as primary while the filter is on.
            __builder.AddAttribute(36, "class", "btn btn-sm " + (_labelledOnly ? "btn-primary" : "btn-light"));
            __builder.AddAttribute(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleLabelledOnly));
            __builder.AddMarkupContent(38, "<i class=\"fa-solid fa-barcode me-1\"></i> Labelled (");
            // Counts every barcode the till holds, not only those matching the current search.
            __builder.AddContent(39, _barcodes.Count);
            __builder.AddMarkupContent(40, ")\r\n                ");
            __builder.CloseElement();
            }
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "class", "btn-group btn-group-sm");
            __builder.OpenElement(43, "button");
            // Each size button is highlighted when it matches _pageSize. The All button below
            // passes 0.
            __builder.AddAttribute(44, "class", "btn " + (_pageSize == 25 ? "btn-primary" : "btn-light"));
            __builder.AddAttribute(45, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPageSize(25)));
            __builder.AddContent(46, "25");
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\r\n                ");
            __builder.OpenElement(48, "button");
            __builder.AddAttribute(49, "class", "btn " + (_pageSize == 50 ? "btn-primary" : "btn-light"));
            __builder.AddAttribute(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPageSize(50)));
            __builder.AddContent(51, "50");
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\r\n                ");
            __builder.OpenElement(53, "button");
            __builder.AddAttribute(54, "class", "btn " + (_pageSize == 100 ? "btn-primary" : "btn-light"));
            __builder.AddAttribute(55, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPageSize(100)));
            __builder.AddContent(56, "100");
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\r\n                ");
            __builder.OpenElement(58, "button");
            __builder.AddAttribute(59, "class", "btn " + (_pageSize == 0 ? "btn-primary" : "btn-light"));
            __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPageSize(0)));
            __builder.AddContent(61, "All");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(62, "\r\n            ");
            __builder.OpenElement(63, "span");
            __builder.AddAttribute(64, "class", "text-muted fs-7");
            // Reads as filtered count of catalogue count, for example "12 of 340 items" after a
            // search.
            __builder.AddContent(65, _filteredItems.Count);
            __builder.AddContent(66, " of ");
            __builder.AddContent(67, _items.Count);
            __builder.AddContent(68, " items");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The scan banner shows only while a barcode is pending and the user can assign it.
            if (_canAssign && _pending.Length > 0) {
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "card-body pt-0 pb-0");
            __builder.OpenElement(71, "div");
            __builder.AddAttribute(72, "class", "alert alert-primary d-flex align-items-center justify-content-between mb-4");
            __builder.OpenElement(73, "div");
            __builder.AddMarkupContent(74, "<i class=\"fa-solid fa-barcode me-2\"></i>\r\n                    Scanned ");
            __builder.OpenElement(75, "code");
            __builder.AddAttribute(76, "class", "fs-5");
            __builder.AddContent(77, _pending);
            __builder.CloseElement();
            __builder.AddMarkupContent(78, " — tap\r\n                    ");
            __builder.AddMarkupContent(79, "<span class=\"fw-bold\">Assign</span> on the item it belongs to.\r\n                ");
            __builder.CloseElement();
            __builder.AddMarkupContent(80, "\r\n                ");
            __builder.OpenElement(81, "button");
            __builder.AddAttribute(82, "class", "btn btn-sm btn-light");
            __builder.AddAttribute(83, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelPending));
            __builder.AddContent(84, "Cancel");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (_message.Length > 0) {
            __builder.OpenElement(85, "div");
            __builder.AddAttribute(86, "class", "card-body pt-0 pb-0");
            __builder.OpenElement(87, "div");
            // _messageClass holds the alert colour that Say chose along with the text.
            __builder.AddAttribute(88, "class", "alert " + (_messageClass) + " d-flex align-items-center justify-content-between mb-4");
            __builder.OpenElement(89, "div");
            __builder.AddContent(90, _message);
            __builder.CloseElement();
            __builder.AddMarkupContent(91, "\r\n                ");
            __builder.OpenElement(92, "button");
            __builder.AddAttribute(93, "class", "btn btn-sm btn-light");
            // Dismiss only empties the message. The pending barcode and the filters are untouched.
            __builder.AddAttribute(94, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => { _message = ""; }));
            __builder.AddContent(95, "Dismiss");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            }
            // Shown while Assign has parked a topping in _confirmItem. It names the pending
            // barcode that would be written.
            if (_confirmItem.HasValue) {
            __builder.OpenElement(96, "div");
            __builder.AddAttribute(97, "class", "card-body pt-0 pb-0");
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "alert alert-warning d-flex align-items-center justify-content-between mb-4");
            __builder.OpenElement(100, "div");
            __builder.AddMarkupContent(101, "<i class=\"fa-solid fa-pizza-slice me-2\"></i>\r\n                    ");
            __builder.OpenElement(102, "span");
            __builder.AddAttribute(103, "class", "fw-bold");
            __builder.AddContent(104, _confirmItem.Value.Description);
            __builder.CloseElement();
            __builder.AddMarkupContent(105, " looks like a\r\n                    pizza topping — the builder puts it on a crust rather than selling it\r\n                    on its own.\r\n                    ");
            __builder.OpenElement(106, "span");
            __builder.AddAttribute(107, "class", "d-block fs-7 mt-1");
            __builder.AddMarkupContent(108, "\r\n                        Scanning ");
            __builder.OpenElement(109, "code");
            __builder.AddContent(110, _pending);
            __builder.CloseElement();
            __builder.AddMarkupContent(111, " would put it on a ticket with no pizza\r\n                        under it. Assign it anyway only if this really is something you sell\r\n                        by itself.\r\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\r\n                ");
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "text-nowrap");
            __builder.OpenElement(115, "button");
            __builder.AddAttribute(116, "class", "btn btn-sm btn-light me-1");
            __builder.AddAttribute(117, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelConfirm));
            __builder.AddContent(118, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(119, "\r\n                    ");
            __builder.OpenElement(120, "button");
            __builder.AddAttribute(121, "class", "btn btn-sm btn-warning");
            // Disabled while busy, so a second tap cannot start a second write.
            __builder.AddAttribute(122, "disabled", _busy);
            __builder.AddAttribute(123, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, AssignAnyway));
            __builder.AddMarkupContent(124, "\r\n                        Assign anyway\r\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            }
            // Names at most five waiting items, then an ellipsis. With 7 waiting rows it reads "7
            // barcodes", five names and ", …".
            if (_canAssign && _waiting.Count > 0) {
            __builder.OpenElement(125, "div");
            __builder.AddAttribute(126, "class", "card-body pt-0 pb-0");
            __builder.OpenElement(127, "div");
            __builder.AddAttribute(128, "class", "alert alert-light-primary d-flex align-items-center justify-content-between mb-4");
            __builder.OpenElement(129, "div");
            __builder.AddMarkupContent(130, "<i class=\"fa-solid fa-cloud-arrow-up me-2\"></i>\r\n                    ");
            __builder.OpenElement(131, "span");
            __builder.AddAttribute(132, "class", "fw-bold");
            __builder.AddContent(133, _waiting.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(134, "\r\n                    barcode");
            __builder.AddContent(135, _waiting.Count == 1 ? "" : "s");
            __builder.AddMarkupContent(136, " waiting for Back Office.\r\n                    They go up on their own — nothing to do.\r\n                    ");
            __builder.OpenElement(137, "span");
            __builder.AddAttribute(138, "class", "text-muted fs-7 d-block mt-1");
            __builder.AddContent(139, string.Join(", ", _waiting.Take(5).Select(r => NameOf(r.ItemNo))));
            __builder.AddContent(140, _waiting.Count > 5 ? ", …" : "");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(141, "\r\n                ");
            __builder.OpenElement(142, "button");
            __builder.AddAttribute(143, "class", "btn btn-sm btn-light");
            __builder.AddAttribute(144, "disabled", _busy);
            __builder.AddAttribute(145, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RetryNow));
            __builder.AddContent(146, "Try now");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            }
            if (_canAssign && _refused.Count > 0) {
            __builder.OpenElement(147, "div");
            __builder.AddAttribute(148, "class", "card-body pt-0 pb-0");
            // One warning per refused outbox row, each carrying Back Office's error text for that
            // row.
            foreach (var row in _refused) {
            __builder.OpenElement(149, "div");
            __builder.AddAttribute(150, "class", "alert alert-warning d-flex align-items-center justify-content-between mb-4");
            __builder.OpenElement(151, "div");
            __builder.AddMarkupContent(152, "<i class=\"fa-solid fa-triangle-exclamation me-2\"></i>\r\n                        Back Office would not take ");
            __builder.OpenElement(153, "code");
            __builder.AddContent(154, row.Barcode);
            __builder.CloseElement();
            __builder.AddMarkupContent(155, " for\r\n                        ");
            __builder.AddContent(156, NameOf(row.ItemNo));
            __builder.AddMarkupContent(157, ".\r\n                        ");
            __builder.OpenElement(158, "span");
            __builder.AddAttribute(159, "class", "d-block fs-7 mt-1");
            __builder.AddContent(160, row.LastError);
            __builder.CloseElement();
            __builder.AddMarkupContent(161, "\r\n                        ");
            __builder.AddMarkupContent(162, "<span class=\"text-muted fs-7 d-block\">\r\n                            This till still shows it; the next catalogue sync will put\r\n                            back whatever Back Office holds.\r\n                        </span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(163, "\r\n                    ");
            __builder.OpenElement(164, "button");
            __builder.AddAttribute(165, "class", "btn btn-sm btn-light");
            // Each lambda captures its own iteration's row, so every OK button clears the outbox
            // entry of its own item.
            __builder.AddAttribute(166, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DismissRefusal(row.ItemNo)));
            __builder.AddContent(167, "OK");
            __builder.CloseElement();
            __builder.CloseElement();
            }
            __builder.CloseElement();
            }
            __builder.OpenElement(168, "div");
            __builder.AddAttribute(169, "class", "card-body pt-0");
            // Users who fail the security check see the catalogue read-only, with this notice and
            // without the assign column.
            if (!_canAssign) {
            __builder.AddMarkupContent(170, "<div class=\"alert alert-light-warning d-flex align-items-center py-3 mb-4\"><i class=\"fa-solid fa-lock me-2\"></i>\r\n                <span class=\"fs-7\">\r\n                    Assigning barcodes is manager-only — it changes the item catalogue\r\n                    for every till in the store.\r\n                </span></div>");
            }
            __builder.OpenElement(171, "table");
            __builder.AddAttribute(172, "class", "table align-middle table-row-dashed fs-6 gy-5");
            __builder.OpenElement(173, "thead");
            __builder.OpenElement(174, "tr");
            __builder.AddAttribute(175, "class", "text-start text-muted fw-bold fs-7 text-uppercase gs-0");
            __builder.AddMarkupContent(176, "<th>Item #</th>\r\n                    ");
            __builder.AddMarkupContent(177, "<th>Description</th>\r\n                    ");
            __builder.AddMarkupContent(178, "<th>Ticket Desc</th>\r\n                    ");
            __builder.AddMarkupContent(179, "<th class=\"text-end\">Price</th>\r\n                    ");
            __builder.AddMarkupContent(180, "<th>Class</th>\r\n                    ");
            __builder.AddMarkupContent(181, "<th>Barcode</th>");
            if (_canAssign) {
            __builder.OpenElement(182, "th");
            __builder.AddAttribute(183, "class", "text-end");
            // The last column is headed "Assign to" only while a barcode is pending.
            __builder.AddContent(184, _pending.Length > 0 ? "Assign to" : "");
            __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(185, "\r\n            ");
            __builder.OpenElement(186, "tbody");
            __builder.AddAttribute(187, "class", "text-gray-600 fw-semibold");
            // Each row's barcode is looked up once and reused for the barcode cell and both
            // buttons.
            foreach (var item in _pagedItems) {
            var barcode = BarcodeOf(item.ItemNo);
            __builder.OpenElement(188, "tr");
            // The row that TakeBarcode or WriteBarcode last touched gets a green background.
            __builder.AddAttribute(189, "class", _justTouched == item.ItemNo ? "bg-light-success" : "");
            __builder.OpenElement(190, "td");
            __builder.AddContent(191, item.ItemNo);
            __builder.CloseElement();
            __builder.AddMarkupContent(192, "\r\n                        ");
            __builder.OpenElement(193, "td");
            __builder.AddAttribute(194, "class", "fw-bold");
            __builder.AddContent(195, item.Description);
            __builder.CloseElement();
            __builder.AddMarkupContent(196, "\r\n                        ");
            __builder.OpenElement(197, "td");
            __builder.AddContent(198, item.TicketDescription);
            __builder.CloseElement();
            __builder.AddMarkupContent(199, "\r\n                        ");
            __builder.OpenElement(200, "td");
            __builder.AddAttribute(201, "class", "text-end fw-bold");
            // "C" formats the price as currency in the current culture.
            __builder.AddContent(202, item.Price.ToString("C"));
            __builder.CloseElement();
            __builder.AddMarkupContent(203, "\r\n                        ");
            __builder.OpenElement(204, "td");
            __builder.AddContent(205, item.ClassNo);
            __builder.CloseElement();
            __builder.AddMarkupContent(206, "\r\n                        ");
            __builder.OpenElement(207, "td");
            if (barcode.Length > 0) {
            __builder.OpenElement(208, "code");
            __builder.AddContent(209, barcode);
            __builder.CloseElement();
            } else {
            __builder.AddMarkupContent(210, "<span class=\"text-muted\">—</span>");
            }
            __builder.CloseElement();
            if (_canAssign) {
            __builder.OpenElement(211, "td");
            __builder.AddAttribute(212, "class", "text-end text-nowrap");
            // Assign shows only when a barcode is pending and this item does not already carry it.
            // An item that already has that exact barcode gets no Assign button.
            if (_pending.Length > 0 && barcode != _pending) {
            __builder.OpenElement(213, "button");
            __builder.AddAttribute(214, "class", "btn btn-sm btn-primary");
            __builder.AddAttribute(215, "disabled", _busy);
            __builder.AddAttribute(216, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Assign(item)));
            __builder.AddMarkupContent(217, "\r\n                                        Assign\r\n                                    ");
            __builder.CloseElement();
            }
            // Clear shows on any item with a barcode, whether or not a code is pending. It writes
            // an empty barcode through WriteBarcode.
            if (barcode.Length > 0) {
            __builder.OpenElement(218, "button");
            __builder.AddAttribute(219, "class", "btn btn-sm btn-light ms-1");
            __builder.AddAttribute(220, "disabled", _busy);
            __builder.AddAttribute(221, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Clear(item)));
            __builder.AddMarkupContent(222, "\r\n                                        Clear\r\n                                    ");
            __builder.CloseElement();
            }
            __builder.CloseElement();
            }
            __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // The pager is hidden when there is one page. That includes the All size, because
            // UpdatePaging sets _totalPages to 1 there.
            if (_totalPages > 1) {
            __builder.OpenElement(223, "div");
            __builder.AddAttribute(224, "class", "d-flex justify-content-between align-items-center mt-3");
            __builder.OpenElement(225, "span");
            __builder.AddAttribute(226, "class", "text-muted fs-7");
            __builder.AddContent(227, "Page ");
            __builder.AddContent(228, _currentPage);
            __builder.AddContent(229, " of ");
            __builder.AddContent(230, _totalPages);
            __builder.CloseElement();
            __builder.AddMarkupContent(231, "\r\n                ");
            __builder.OpenElement(232, "div");
            __builder.AddAttribute(233, "class", "d-flex gap-1");
            __builder.OpenElement(234, "button");
            __builder.AddAttribute(235, "class", "btn btn-sm btn-light");
            // First and previous are disabled on page 1, next and last on the final page. PrevPage
            // and NextPage also check their bounds themselves.
            __builder.AddAttribute(236, "disabled", (_currentPage <= 1));
            __builder.AddAttribute(237, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, FirstPage));
            __builder.AddMarkupContent(238, "<i class=\"fa-solid fa-angles-left\"></i>");
            __builder.CloseElement();
            __builder.AddMarkupContent(239, "\r\n                    ");
            __builder.OpenElement(240, "button");
            __builder.AddAttribute(241, "class", "btn btn-sm btn-light");
            __builder.AddAttribute(242, "disabled", (_currentPage <= 1));
            __builder.AddAttribute(243, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PrevPage));
            __builder.AddMarkupContent(244, "<i class=\"fa-solid fa-angle-left\"></i>");
            __builder.CloseElement();
            __builder.AddMarkupContent(245, "\r\n                    ");
            __builder.OpenElement(246, "button");
            __builder.AddAttribute(247, "class", "btn btn-sm btn-light");
            __builder.AddAttribute(248, "disabled", (_currentPage >= _totalPages));
            __builder.AddAttribute(249, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, NextPage));
            __builder.AddMarkupContent(250, "<i class=\"fa-solid fa-angle-right\"></i>");
            __builder.CloseElement();
            __builder.AddMarkupContent(251, "\r\n                    ");
            __builder.OpenElement(252, "button");
            __builder.AddAttribute(253, "class", "btn btn-sm btn-light");
            __builder.AddAttribute(254, "disabled", (_currentPage >= _totalPages));
            __builder.AddAttribute(255, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LastPage));
            __builder.AddMarkupContent(256, "<i class=\"fa-solid fa-angles-right\"></i>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        /// <summary>
        /// A new size goes back to page 1, so the view starts at the top of the new slicing.
        /// </summary>
        void SetPageSize(int size)
        {
            _pageSize = size;
            _currentPage = 1;
            UpdatePaging();
        }

        protected override async Task OnInitializedAsync()
        {
            await SetPageHeader("Menu Items");
            // An engine that fails to start does not stop the page; the catalogue and barcode
            // reads below still run.
            try { await Engine.InitializeAsync(); } catch { }
            _items = Engine.GetAllMenuItems();
            // The engine's security check at level 8 decides _canAssign, and with it every write
            // control on this page.
            _canAssign = Engine.HasSecurityLevel(8);
            ReloadBarcodes();
            RefreshOutbox();
            // Starts unfiltered, sharing the _items list, then cuts the first page. This must come
            // after _items is loaded.
            _filteredItems = _items;
            UpdatePaging();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender) {
            // Runs after the first render only, so the watcher is registered once per page
            // instance. Users who cannot assign never get one.
            if (firstRender && _canAssign) {
                _selfRef = DotNetObjectReference.Create(this);
                try {
                    // The watcher receives a reference to this component and returns a token that
                    // DisposeAsync hands back to stop it.
                    _watchToken = await JS.InvokeAsync<int>("BarcodeWatch.start", _selfRef);
                } catch {
                    // The watcher is a convenience. The page works without it.
                }
            }
        }

        public async ValueTask DisposeAsync() {
            // Stops the watcher before the .NET reference is released, so the watcher is not left
            // holding a disposed reference. If the watcher never started, stop is still called
            // with token 0, and any failure is ignored.
            try {
                await JS.InvokeVoidAsync("BarcodeWatch.stop", _watchToken);
            } catch {
                // Already gone.
            }
            // _selfRef is null when no watcher was set up, and it is nulled again once disposed.
            _selfRef?.Dispose();
            _selfRef = null;
        }

        // ── Barcode outbox ───────────────────────────────────────

        void ReloadBarcodes()
        {
            // Replaces the whole map from item number to barcode. It runs after every write and
            // flush, so the table and the labelled filter see the till's current barcodes.
            _barcodes = Engine.GetItemBarcodes();
        }

        void RefreshOutbox()
        {
            // A single read of the outbox is split by IsRefused, so each row lands in exactly one
            // of the two lists.
            var outbox = Engine.GetBarcodeOutbox();
            _waiting = outbox.Where(r => !r.IsRefused).ToList();
            _refused = outbox.Where(r => r.IsRefused).ToList();
        }

        // An item number means nothing to an operator; their name does.
        string NameOf(int itemNo)
        {
            // InteropMenuItemInfo is a struct, so a miss returns the default value, whose ItemNo
            // is 0; comparing ItemNo with the request is how a miss is detected. NameOf(42) gives
            // "item 42" when 42 is not in the catalogue, and otherwise "42 — " followed by its
            // description.
            var item = _items.FirstOrDefault(i => i.ItemNo == itemNo);
            return item.ItemNo != itemNo ? $"item {itemNo}" : $"{itemNo} — {item.Description}";
        }

        void DismissRefusal(int itemNo)
        {
            // Asks the engine to clear this item's outbox row, then rereads the outbox so the
            // banner disappears.
            Engine.ClearBarcodeOutbox(itemNo);
            RefreshOutbox();
        }

        // Push whatever is waiting now instead of waiting for the next sync.
        async Task RetryNow()
        {
            // _busy disables Try now and the row buttons during the flush. The finally resets it
            // even when the flush throws.
            _busy = true;
            _message = "";
            try {
                // pushed is how many rows Back Office took. The map and the outbox are reread
                // afterwards, so the table and banners show what the flush left behind.
                var pushed = await Sync.FlushBarcodeOutboxAsync();
                ReloadBarcodes();
                RefreshOutbox();

                // There are three outcomes. Some rows taken gives a success message, singular or
                // plural; none taken while rows remain gives a warning; nothing waiting leaves no
                // message.
                if (pushed > 0) {
                    Say($"Back Office took {pushed} barcode{(pushed == 1 ? "" : "s")}.", "alert-success");
                } else if (_waiting.Count > 0) {
                    Say("Still cannot reach Back Office. They stay queued.", "alert-warning");
                }
            } finally {
                _busy = false;
            }
        }

        /// <summary>
        /// Returns an empty string for an item with no barcode, so callers test Length rather than
        /// null.
        /// </summary>
        string BarcodeOf(int itemNo) => _barcodes.TryGetValue(itemNo, out var bc) ? bc : "";

        void Say(string message, string cssClass)
        {
            // Text and colour are set together. A newer message replaces the older one.
            _message = message;
            _messageClass = cssClass;
        }

        // ── Scanning ─────────────────────────────────────────────

        [JSInvokable]
        public async Task OnBarcodeScanned(string code)
        {
            await Task.CompletedTask;
            TakeBarcode(code);
            // JavaScript calls this method outside a Blazor UI event, so StateHasChanged is needed
            // for the scan to appear on screen.
            StateHasChanged();
        }

        // A known barcode finds its item; an unknown one waits to be assigned.
        void TakeBarcode(string code)
        {
            // Null and surrounding whitespace are removed. A code that is empty after that is
            // ignored, and nothing changes.
            code = (code ?? "").Trim();
            if (code.Length == 0) {
                return;
            }
            // Clears the old highlight before the lookup. A found item sets it again below.
            _justTouched = 0;

            // count reports how many items carry the code. The test below uses it only when an
            // item was found.
            var itemNo = Engine.FindItemByBarcode(code, out int count);
            // A code that is already on several items is neither searched for nor made pending;
            // the user has to clear the extras first.
            if (itemNo.HasValue && count > 1) {
                _pending = "";
                Say($"Barcode {code} is on {count} items already. Clear it from the ones it does not belong to first.", "alert-warning");
                return;
            }

            if (itemNo.HasValue) {
                // Uses the same default-struct test as NameOf: a miss yields ItemNo 0 and the text
                // falls back to "item N".
                var found = _items.FirstOrDefault(i => i.ItemNo == itemNo.Value);
                var description = found.ItemNo == itemNo.Value ? found.Description : $"item {itemNo.Value}";
                _pending = "";
                _justTouched = itemNo.Value;
                // Puts the code in the search box and turns off the labelled filter so the found
                // item is visible, and marks the search as scan-made. Scanning a code held by item
                // 42 shows only rows whose description, ticket text, number or barcode contain it,
                // with 42 highlighted.
                _searchText = code;
                _searchFromScan = true;
                _labelledOnly = false;
                FilterItems();
                Say($"{code} is already on {itemNo.Value} — {description}.", "alert-success");
                return;
            }

            // An unknown code clears a search that an earlier scan made, so the full list is back
            // for picking the target. A typed search is left alone.
            if (_searchFromScan) {
                _searchText = "";
                _searchFromScan = false;
                FilterItems();
            }
            // The code now waits for an Assign tap; the typed box and any message are cleared.
            _pending = code;
            _typedBarcode = "";
            _message = "";
        }

        void CancelPending()
        {
            // Drops the pending barcode without touching the till or Back Office.
            _pending = "";
            _message = "";
        }

        void UseTypedBarcode()
        {
            // Goes through the same path as a scan, so a typed code also finds its item or becomes
            // pending.
            TakeBarcode(_typedBarcode);
            _typedBarcode = "";
        }

        void OnTypedBarcodeKey(KeyboardEventArgs e)
        {
            // Enter in the box does what the Use button does.
            if (e.Key == "Enter") {
                UseTypedBarcode();
            }
        }

        /// <summary>
        /// A row's Assign button always starts unconfirmed, so a topping gets the warning first.
        /// </summary>
        Task Assign(InteropMenuItemInfo item) => Assign(item, false);

        async Task Assign(InteropMenuItemInfo item, bool confirmed)
        {
            // Nothing happens without rights, without a pending barcode, or while another write is
            // running.
            if (!_canAssign || _pending.Length == 0 || _busy) {
                return;
            }
            // A topping is parked in _confirmItem for the warning banner instead of being written.
            // AssignAnyway comes back here with confirmed set to true.
            if (!confirmed && Engine.IsPizzaTopping(item.ItemNo)) {
                _confirmItem = item;
                StateHasChanged();
                return;
            }
            // Closes any open topping question before the pending barcode is written.
            _confirmItem = null;
            await WriteBarcode(item, _pending);
        }

        async Task AssignAnyway()
        {
            // Reads the parked item; if the question has already been closed, nothing is written.
            // Assign's own checks still apply, so a pending code cancelled in the meantime writes
            // nothing.
            var item = _confirmItem;
            if (item.HasValue) {
                await Assign(item.Value, true);
            }
        }

        void CancelConfirm()
        {
            // Only closes the question. The barcode stays pending, ready for another row.
            _confirmItem = null;
        }

        async Task Clear(InteropMenuItemInfo item)
        {
            // Clear needs no pending barcode. It writes an empty string, which WriteBarcode
            // reports as a cleared barcode.
            if (!_canAssign || _busy) {
                return;
            }
            await WriteBarcode(item, "");
        }

        // Back Office first; the till only takes what Back Office did not refuse.
        async Task WriteBarcode(InteropMenuItemInfo item, string barcode)
        {
            // Held for the whole exchange and released in finally, even on an early return or an
            // exception.
            _busy = true;
            try {
                // The result decides the rest. Refused stops here; Stored means Back Office has
                // the change; any other result means the till keeps the change and queues it.
                var (result, error) = await Sync.PushItemBarcodeAsync(item.ItemNo, barcode);
                // On refusal the till is left unchanged and the pending barcode stays, so it can
                // still go on another item.
                if (result == BackofficeSyncService.BarcodePush.Refused) {
                    Say(error ?? "Back Office refused it.", "alert-warning");
                    return;
                }

                // The till write can fail on its own. The message then carries the engine's last
                // error, nothing else changes, and the pending code is kept.
                if (!Engine.SetItemBarcode(item.ItemNo, barcode)) {
                    Say("The till refused it: " + Engine.GetLastError(), "alert-danger");
                    return;
                }

                // From here on the till has the change: the map is reread, the pending code is
                // cleared and the item is highlighted.
                ReloadBarcodes();
                _pending = "";
                _justTouched = item.ItemNo;
                // With the labelled filter on, the row set can change, as a cleared item drops out
                // or a newly labelled one joins, so the list is refiltered and goes back to page
                // 1. Otherwise the rows stay the same and only the page slice is rebuilt, which
                // keeps the current page.
                if (_labelledOnly) {
                    FilterItems();
                } else {
                    UpdatePaging();
                }

                // Clearing item 42 gives "Cleared the barcode on 42 — " followed by the
                // description. Writing a code gives the code, then "is now 42 — " and the
                // description.
                var done = barcode.Length == 0
                    ? $"Cleared the barcode on {item.ItemNo} — {item.Description}."
                    : $"{barcode} is now {item.ItemNo} — {item.Description}.";

                // Stored clears any older outbox row for the item. Otherwise the change is queued
                // for the outbox to send later. If even queueing fails, the message warns that the
                // next catalogue sync will undo it.
                if (result == BackofficeSyncService.BarcodePush.Stored) {
                    Engine.ClearBarcodeOutbox(item.ItemNo);
                    Say(done, "alert-success");
                } else if (Engine.QueueItemBarcode(item.ItemNo, barcode)) {
                    Say(done + " Back Office has not got it yet — " + error + " It is queued and will go up on its own.", "alert-info");
                } else {
                    Say(done + " Saved on this till only — " + error + " It could not be queued either, so the next catalogue sync will undo it.", "alert-warning");
                }
                // Reread so the waiting and refused banners match the outbox after this change.
                RefreshOutbox();
            } finally {
                _busy = false;
            }
        }

        // ── Filtering and paging ─────────────────────────────────

        void OnSearchKey()
        {
            // Typing takes over the search. It is no longer treated as scan-made, so a later
            // unknown scan will not erase it.
            _searchFromScan = false;
            FilterItems();
        }

        void ToggleLabelledOnly()
        {
            // A scan-made search is dropped when the filter is switched. A typed search is kept
            // and combined with the filter.
            if (_searchFromScan) {
                _searchText = "";
                _searchFromScan = false;
            }
            _labelledOnly = !_labelledOnly;
            FilterItems();
        }

        void FilterItems()
        {
            // Filters stack: labelled-only first, then the search over description, ticket
            // description, item number and barcode. Text and barcode matches ignore case. The item
            // number is matched as decimal text, so searching "12" finds items 12, 112 and 1205.
            IEnumerable<InteropMenuItemInfo> items = _items;
            if (_labelledOnly) {
                items = items.Where(i => BarcodeOf(i.ItemNo).Length > 0);
            }
            if (!string.IsNullOrWhiteSpace(_searchText)) {
                items = items.Where(i =>
                    (i.Description?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (i.TicketDescription?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    i.ItemNo.ToString().Contains(_searchText) ||
                    BarcodeOf(i.ItemNo).Contains(_searchText, StringComparison.OrdinalIgnoreCase));
            }
            // Materialised so that the count and the paging work on a fixed list. Every refilter
            // starts again at page 1.
            _filteredItems = items.ToList();
            _currentPage = 1;
            UpdatePaging();
        }

        void UpdatePaging()
        {
            // Size 0 is All: one page holding the whole filtered list.
            if (_pageSize == 0) {
                _totalPages = 1;
                _currentPage = 1;
                _pagedItems = _filteredItems;
                return;
            }
            // 60 rows at 25 per page gives Ceiling(2.4) = 3 pages, and page 3 skips 50 rows and
            // takes the last 10. An empty list still gives 1 page. The clamp below keeps the page
            // in range when a filter leaves fewer rows.
            _totalPages = Math.Max(1, (int)Math.Ceiling(_filteredItems.Count / (double)_pageSize));
            if (_currentPage > _totalPages) {
                _currentPage = _totalPages;
            }
            _pagedItems = _filteredItems.Skip((_currentPage - 1) * _pageSize).Take(_pageSize).ToList();
        }

        void FirstPage()
        {
            _currentPage = 1;
            UpdatePaging();
        }

        void PrevPage()
        {
            // Moves only while an earlier page exists; on page 1 it does nothing.
            if (_currentPage > 1) {
                _currentPage--;
                UpdatePaging();
            }
        }

        void NextPage()
        {
            // Moves only while a later page exists; on the last page it does nothing.
            if (_currentPage < _totalPages) {
                _currentPage++;
                UpdatePaging();
            }
        }

        void LastPage()
        {
            // _totalPages is at least 1, so this never sets page 0.
            _currentPage = _totalPages;
            UpdatePaging();
        }
    }
}
