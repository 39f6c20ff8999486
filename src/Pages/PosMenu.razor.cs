using System.Text.Json;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Hardware;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

// The code-behind for the POS order-entry screen.
[Route("/PosMenu")]
public partial class PosMenu : CosmicMainLayoutPageComponentBase, IAsyncDisposable
{
    private bool _canVoid, _canTender, _canManageCash, _canDiscount;
    /// <summary>
    /// Being nullable lets "nothing applied yet" differ from a ticket number of 0.
    /// </summary>
    private int? _appliedTicketParam;

    /// <summary>Active-order display for the header.</summary>
    private int _sizeNo;
    private int _baseNo;
    private int _classNo;
    private string _sizeCaption = "";
    private string _baseCaption = "";
    private int _modifierNo;
    private string _modifierCaption = "";
    private int _pizzaLineId;
    private bool _pizzaMode;
    private string _statusMessage = "Ready to take an order.";
    private InteropTicketInfo? _ticket;
    private bool _ticketOpen;

    private bool _engineAvailable;
    private bool _nativeMode;
    private bool _showOccasionPicker;

    /// <summary>--- tender pad ------------------------------------------------</summary>
    private bool _showTender;
    private int _selectedPayType;
    private double _tenderAmount;
    private double _amountDue;
    private InteropTenderPrice? _tenderQuote;
    private double _changeDue;
    private string _tenderMessage = "";
    private bool _tenderComplete;

    /// <summary>--- discount pad ---------------------------------------------</summary>
    private bool _showDiscounts;
    private int _couponCode;
    private string _discountMessage = "";
    private double _discountAmount;
    private bool _discountIsPercent;

    /// <summary>--- edit-item pad ---------------------------------------------</summary>
    private bool _showEditItem;
    private InteropItemInfo? _editItem;
    private double _editQty;
    private int _editSeat;
    private int _editPayer;

    /// <summary>--- split + combine modals ----------------------------------</summary>
    private bool _showSplit;
    private bool _showCombine;
    private string _combineMessage = "";

    /// <summary>--- note modal -----------------------------------------------</summary>
    private InteropItemInfo? _noteItem;
    private bool _sendingToKitchen;

    /// <summary>--- receipt modal --------------------------------------------</summary>
    private bool _showReceipt;
    /// <summary>
    /// The null! only silences the nullable warning, so this must be assigned before the receipt
    /// modal reads it.
    /// </summary>
    private ReceiptData _receiptData = null!;

    /// <summary>--- hold + park ---------------------------------------------</summary>
    private bool _showParked;

    /// <summary>--- manager-approval modal ---------------------------</summary>
    private bool _showApproval;
    private int _approvalTicketId;
    private double _approvalAmount;
    /// <summary>
    /// Null means no step is waiting on approval, so it must be checked before it is invoked.
    /// </summary>
    private Action? _approvalContinue;
    private int _approverId;

    /// <summary>--- void ticket / line -------------------------------</summary>
    private bool _showVoidReason;

    private int _selectedVoidReason;

    private bool _voidingTicket;
    private InteropItemInfo? _voidingItem;

    /// <summary>--- new order / change the ticket's occasion --------</summary>
    private int? _appliedMenuParam;

    // Which bucket page and category are in view.
    private bool _initialised;
    private int _activeCategory;
    private int _categoryRootMenu;
    private int _page;

    // How this page reaches the bar-code scanner.
    private DotNetObjectReference<PosMenu>? _selfRef;
    private int _barcodeWatchToken;

    /// <summary>
    /// The leading \x01 control character is part of the key, so matches must use this constant; a
    /// plain "finish" will not compare equal.
    /// </summary>
    private const string FinishKey = "\x01finish";
    private bool _mustFinishHere;

    private bool _buttonApproved;
    private int _futureTicketId;
    private bool _reopenTenderAfterDiscounts;

    // Quoted cook and delivery times.
    private int _cookTime;
    private int _deliveryTime;
    private bool _showQuoteTimes;
    private int _quoteKind;
    private int? _quoteConfirm;
    private string _quoteMessage = "";
    /// <summary>
    /// A quoted time may be at most 150 minutes, which is two and a half hours.
    /// </summary>
    private const int QuoteMaxMinutes = 150;

    // Future orders.
    private (int, int)? _futureAttention;
    private bool _futureBannerDismissed;
    private bool _showFutureOrder;
    private int _futureExtraTime;
    private string _futureMessage = "";

    // Card sale in flight.
    private bool _cardInFlight;
    /// <summary>
    /// Each CancellationTokenSource holds resources until disposed, so one that is replaced or left
    /// over at teardown needs disposing; the page is IAsyncDisposable for cleanup like this.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cardCts;

    // Gratuity.
    private double _tipAmount;
    private bool _tipOnTotal;

    // No Sale drawer kick action.
    private const int DrawerActionNoSale = 1;

    // Courses on tickets.
    private bool _coursesEnabled;
    private int _courseNo;
    private int _courseTicketId;
    private int _editCourse;
    private object? _coursesFor;

    // Running tabs.
    private bool _tabsEnabled;
    private InteropTabInfo? _tab;
    private int _tabForTicket;
    private bool _showTab;
    private double _tabHoldAmount;
    private double _tabTip;
    private string _tabMessage = "";
    private bool _tabBusy;
    private bool _tabCanLeave;
    private bool _tabConfirmRelease;

    /// <summary>
    /// Like the card-sale source, this one needs disposing when it is replaced or the page goes
    /// away.
    /// </summary>
    private System.Threading.CancellationTokenSource? _tabCts;

    private string? _afterPaidNote;

    // Tables on the floor.
    private bool _tablesEnabled;

    private string? _lastPrintWarning;

    private List<string>? _slipForBrowser;
}
