using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarmeTo.POS.Models;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.Payments;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The order-entry screen: menu groups across kept pages that fit one
/// screen, with taps accumulating into an in-progress ticket.
/// </summary>
public partial class PosMenu : CosmicMainLayoutPageComponentBase, IAsyncDisposable
{
    /// <summary>Prints the ticket's receipt on the mapped receipt printer, or through the browser.</summary>
    private async Task PrintReceipt()
    {
        if (!_ticket.HasValue)
        {
            return;
        }
        _lastPrintWarning = null;
        List<string> lines = Engine.FormatReceipt(_ticket.Value.TicketId);
        // The pending slip is taken and cleared before any early return, so it is printed at most
        // once whichever path this method takes.
        var slip = _slipForBrowser;
        _slipForBrowser = null;
        // With no receipt lines the slip still goes to browser print on its own, so an empty
        // ticket never swallows a pending slip.
        if (!lines.Any())
        {
            SetStatus("Nothing to print.", "alert-warning");
            if (slip is not null)
            {
                await JSRuntime.InvokeVoidAsync("printReceiptText", string.Join("\n", EscPos.PlainLines(slip)));
            }
            return;
        }
        var printer = Engine.GetPrinterForPurpose("receipt");
        if (printer.HasValue)
        {
            // The slip always goes through browser print, even after a successful printer run;
            // only the receipt itself uses the mapped printer.
            if (Engine.PrintLines("receipt", lines, null))
            {
                SetStatus("Printed to " + printer.Value.Name + ".", "alert-success");
                _showReceipt = false;
                if (slip is not null)
                {
                    await JSRuntime.InvokeVoidAsync("printReceiptText", string.Join("\n", EscPos.PlainLines(slip)));
                }
                return;
            }
            // The warning is kept in a field as well as shown as status, and it is cleared at the
            // start of every print, so it only ever describes the latest attempt.
            _lastPrintWarning = printer.Value.Name + ": " + Engine.GetLastError() + " — used browser print.";
            SetStatus(_lastPrintWarning, "alert-warning");
        }
        // Reached when no receipt printer is mapped or the printer run failed; the receipt is
        // flattened to plain lines for the browser.
        string text = string.Join("\n", EscPos.PlainLines(lines));
        if (slip is not null)
        {
            // The slip is placed ahead of the receipt with a cut-here divider, so one browser
            // print job carries both.
            text = string.Join("\n", EscPos.PlainLines(slip)) + "\n\n- - - - - - - - cut here - - - - - - - -\n\n" + text;
        }
        await JSRuntime.InvokeVoidAsync("printReceiptText", text);
    }

    private void LoadParkedTickets()
    {
        _parkedTickets = Engine.GetParkedTickets();
    }

    /// <summary>Sets the open ticket aside so another can be started.</summary>
    private void ParkCurrentTicket()
    {
        // Paid or voided tickets are never parked; the call does nothing for them.
        if (!_ticket.HasValue || _ticket.Value.IsPaid || _ticket.Value.IsVoided)
        {
            return;
        }
        // The park reason is passed empty; parking always clears the current ticket and its lines
        // so a new one can start.
        Engine.ParkTicket(_ticket.Value.TicketId, "");
        _ticket = null;
        _ticketItems = new();
        LoadParkedTickets();
        SetStatus("Ticket parked.", "alert-info");
    }

    /// <summary>Brings a parked ticket back as the current one, saving the current ticket first.</summary>
    private void RetrieveParkedTicket(InteropParkedTicketInfo pt)
    {
        // The current ticket is saved only if it has lines, so an empty ticket is left unsaved
        // when another is retrieved.
        if (_ticket.HasValue && _ticketItems.Any())
        {
            Engine.SaveTicket(_ticket.Value.TicketId);
        }
        // The ticket is retrieved first and then re-read, so the current ticket reflects its state
        // after retrieval.
        Engine.RetrieveTicket(pt.TicketId);
        _ticket = Engine.GetTicket(pt.TicketId);
        // The seat resets to 1 for every retrieved ticket rather than carrying over from the
        // previous one.
        _seatNo = 1;
        RefreshTicketState();
        _showParked = false;
        // The parked list is reloaded because retrieval changes it.
        LoadParkedTickets();
        SetStatus($"Ticket #{pt.TicketNumber} retrieved.", "alert-success");
    }

    [Inject] private TabService Tabs { get; set; } = null!;
    [Inject] private FutureOrderService FutureOrders { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private ICardTerminal CardTerminal { get; set; } = null!;
    [Inject] private ReceiptService ReceiptSvc { get; set; } = null!;
    [Inject] private PosSessionService Session { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    private List<InteropMenuInfo> _buttons = new();
    /// <summary>
    /// Each entry keeps what is needed to restore a previous menu level when going back: its
    /// number, title, category, flags, type and side text.
    /// </summary>
    private Stack<(int MenuNo, string Captions, int SizeNo, int BaseNo, int ClassNo, string SizeCaption, string BaseCaption)> _menuStack = new();
    private bool _orderEntryMode = true;
    private string _currentTitleValue = "POS Menu";
    private string _statusClass = "alert-info";

    /// <summary>The ticket's current order lines, kept for display between taps.</summary>
    private List<InteropItemInfo> _ticketItems = new();

    /// <summary>Occasion choices and the selected one.</summary>
    private List<InteropOccasionInfo> _occasions = new();
    /// <summary>
    /// The default selected occasion code is 10 until one is chosen.
    /// </summary>
    private int _selectedOccasion = 10;

    private List<InteropPayTypeInfo> _payTypes = new();

    private List<InteropPaymentInfo> _tenderPayments = new();
    private string _tenderMessageClass = "alert-info";

    /// <summary>Discounts that can be applied to the ticket.</summary>
    private List<InteropDeductionInfo> _availableDiscounts = new();

    /// <summary>Applied bill/item discounts, with their stored monetary effect.</summary>
    private List<InteropAppliedDiscountInfo> _appliedDiscounts = new();

    /// <summary>Items of a split check.</summary>
    private List<InteropItemInfo> _splitItems = new();

    /// <summary>Running totals per payer of a split check.</summary>
    private Dictionary<int, double> _splitPayerTotals = new();

    /// <summary>Other open tickets.</summary>
    private List<InteropTicketInfo> _openTickets = new();

    /// <summary>Comments on the open ticket, for the kitchen/receipt note area.</summary>
    private List<InteropCommentInfo> _comments = new();

    /// <summary>The ticket note text box.</summary>
    private string _noteText = "";

    /// <summary>Tickets on hold.</summary>
    private List<InteropParkedTicketInfo> _parkedTickets = new();

    private bool _showOccasions = true;
    private bool _showParkButton = true;
    private string _approvalPermission = "";
    private string _approvalAction = "";

    /// <summary>Item-void reason picker: the void reasons to choose from.</summary>
    private List<InteropVoidReasonInfo> _voidReasons = new();
    private string _voidComment = "";

    /// <summary>The category button sets, as buttons.</summary>
    private List<InteropMenuInfo> _categoryButtons = new();

    private bool _modernButtons = true;

    /// <summary>Kept-page menu build state: the current group's buttons grouped into sections,
    /// laid into a grid of pages.</summary>
    private List<MenuSection> _sections = new();
    /// <summary>
    /// Page count and grid size are recomputed when a group's buttons are laid into pages; these
    /// are starting values.
    /// </summary>
    private int _pageCount = 1;
    private int _cols = 4;
    private int _rows = 4;
    /// <summary>
    /// Every page has the same cell count; unused slots are empty cells so pages stay the same
    /// size.
    /// </summary>
    private List<List<Cell>> _pages = new();
    private string _cellStyle = "";
    private bool _showHeads = true;
    /// <summary>
    /// Seat numbers start at 1.
    /// </summary>
    private int _seatNo = 1;
    private bool _printReceiptOnEndTable = true;

    /// <summary>Whether a pay type is a debit tender, by its description or key.</summary>
    private static bool IsCashless(InteropPayTypeInfo p) => (p.Description ?? "").Contains("cashless", StringComparison.OrdinalIgnoreCase) || (p.PayKey ?? "").Contains("cashless", StringComparison.OrdinalIgnoreCase);
    internal static bool IsDebitPayType(InteropPayTypeInfo p) => (p.Description ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase) || (p.PayKey ?? "").Contains("debit", StringComparison.OrdinalIgnoreCase);
    private string _quoteEntry = "";
    private DateTime _futureDate = DateTime.Today.AddDays(1);
    private TimeOnly _futureTime = new(18, 0);
    private string _tipMode = "terminal";
    private IReadOnlyList<int> _tipPresets = Array.Empty<int>();
    private Dictionary<int, int> _courses = new();
    private List<InteropCourseSummary> _courseSummary = new();

    /// <summary>Ring-tab and transfer controls above order entry.</summary>
    private string _tabName = "";
    private string _tabMessageClass = "alert-info";

    /// <summary>Menu-building groups by code: title, optional hint and display order.</summary>
    private static readonly Dictionary<string, (string Title, string? Hint, int Rank)> SectionOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Z"] = ("Size", "pick one", 10),
        ["B"] = ("Crust", "pick one", 20),
        ["C"] = ("Class", null, 30),
        ["D"] = ("Products & Toppings", "size and crust first", 40),
        ["I"] = ("Items", null, 50),
        ["F"] = ("Topping side", "applies to the next topping", 60),
        ["Q"] = ("Quadrants", null, 70),
        ["S"] = ("More", null, 80),
        ["M"] = ("Menus", null, 80),
        ["P"] = ("Menus", null, 80),
        ["H"] = ("Occasion", null, 90),
        ["function"] = ("Functions", null, 65),
        ["screens"] = ("Screens", null, 85),
    };

    /// <summary>Keypad layout for the quote box: same shape as the numpad.</summary>
    private static readonly int[] QuoteDigits = { 7, 8, 9, 4, 5, 6, 1, 2, 3 };

    /// <summary>Quick kitchen notes offered for the ticket.</summary>
    private static readonly string[] QuickNotes = { "No onions", "No pickles", "Extra sauce", "Well done", "Allergy", "To go" };

    /// <summary>A topping on a ticket item, with its modifier and side.</summary>
    private sealed record TicketTopping(int ProdNo, int Modifier, int SideCode);

    /// <summary>One titled group of product buttons, with an optional hint under the title.</summary>
    private sealed record MenuSection(string Title, string? Hint, List<InteropMenuInfo> Buttons);

    /// <summary>One slot on a kept-page grid: a button, or empty (no Button) for unused grid
    /// space to keep the other pages the same size.</summary>
    private sealed record Cell(string Header, string Hint, bool Continued, InteropMenuInfo? Button);

    /// <summary>A candidate page shape: Cols x Rows cells with the resulting cell dimensions;
    /// Fits says whether everything fits.</summary>
    private sealed record GridFit(int Cols, int Rows, int CellW, int CellH, bool Fits, bool ShowHeads);
}
