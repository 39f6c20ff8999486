/*
 * Shows kitchen tickets from the engine, either for one station or for every station, and reloads
 * them every five seconds from a timer. The keyboard moves a selection and can bump or recall the
 * selected ticket. LoadOrders is the single reload point: it fetches the ticket list again,
 * empties the per-ticket caches and clamps the selection, and every action and timer tick goes
 * through it. Rendering fills those caches lazily through GetItemsForOrder, CoursesFor and
 * HeldFor. The chosen station is stored in browser localStorage and restored at startup only if it
 * still matches a listed station.
 */
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages;

/// <summary>
/// Kitchen Management System.
///
/// Each card is a TICKET. The items on it are the food it has sent for this
/// station filter.
/// </summary>
public partial class Kms : CosmicMainLayoutPageComponentBase, IDisposable
{
    [Inject] private PosEngine Engine { get; set; }

    private System.Threading.Timer? _refreshTimer;
    private List<InteropKitchenOrderInfo> _orders = new();
    /// <summary>
    /// Per-ticket caches keyed by ticket id. They are emptied on each reload, so between reloads
    /// rendering asks the engine at most once per ticket.
    /// </summary>
    private Dictionary<int, List<InteropKitchenItemInfo>> _itemsCache = new();
    private List<InteropKmsStation> _stations = new();
    private Dictionary<int, Dictionary<int, int>> _coursesCache = new();
    private Dictionary<int, string> _heldCache = new();
    private ElementReference _root;
    private bool _hasFocus;

    /// <summary>The highlighted ticket.
    /// </summary>
    private int _selected = 0;

    /// <summary>0 = every station; otherwise show only that station's items.

    /// </summary>
    private int _stationId = 0;

    /// <summary>Which station this screen drives, kept across page loads.

    /// </summary>
    private const string StationKey = "kms.stationId";

    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("KMS — Kitchen Management System");
        // A failed engine initialization is swallowed, and the stations are still read from the
        // engine afterwards.
        try { await Engine.InitializeAsync(); } catch { }
        _stations = Engine.GetKmsStations();
        try
        {
            var saved = await JS.InvokeAsync<string>("localStorage.getItem", StationKey);
            // A saved value that does not parse, or that names a station no longer listed, leaves
            // the filter at 0 (every station).
            if (int.TryParse(saved, out var id) && _stations.Any(s => s.StationId == id))
                _stationId = id;
        }
        catch { }
        LoadOrders();
        // Timer callbacks run outside the component's render context, so the reload and re-render
        // go back through InvokeAsync. The first tick comes after 5000 ms, then one every 5000 ms.
        _refreshTimer = new System.Threading.Timer(_ =>
        {
            InvokeAsync(() =>
            {
                LoadOrders();
                StateHasChanged();
            });
        }, null, 5000, 5000);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try { await _root.FocusAsync(); _hasFocus = true; StateHasChanged(); } catch { }
        }
    }

    private void OnKey(KeyboardEventArgs e)
    {
        // With no tickets, indexing _orders below would throw, so every key is ignored.
        if (_orders.Count == 0) return;
        switch (e.Key)
        {
            case "ArrowRight":
            case "ArrowDown":
                _selected = Math.Min(_selected + 1, _orders.Count - 1); break;
            case "ArrowLeft":
            case "ArrowUp":
                _selected = Math.Max(_selected - 1, 0); break;
            case "Enter":
            case " ":
                BumpOrder(_orders[_selected].TicketId); break;
            case "Backspace":
            case "R":
            case "r":
                RecallOrder(_orders[_selected].TicketId); break;
            default:
                // Digit keys pick a ticket by its 1-based position: with 3 tickets, "2" selects
                // index 1 and "5" is ignored.
                if (e.Key.Length == 1 && e.Key[0] is >= '1' and <= '9'
                    && e.Key[0] - '1' < _orders.Count)
                    _selected = e.Key[0] - '1';
                break;
        }
    }

    private async Task OnStationChanged(ChangeEventArgs e)
    {
        // A value that does not parse as an int falls back to 0, the every-station filter.
        _stationId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
        try { await JS.InvokeVoidAsync("localStorage.setItem", StationKey, _stationId.ToString()); } catch { }
        _selected = 0;
        LoadOrders();
    }

    private void LoadOrders()
    {
        _orders = Engine.GetKmsOrders(_stationId);
        _itemsCache.Clear();
        _coursesCache.Clear();
        _heldCache.Clear();
        // If the list shrinks from 5 to 3 tickets while index 4 is selected, the selection moves
        // to 2; an empty list gives 0.
        if (_selected >= _orders.Count) _selected = Math.Max(0, _orders.Count - 1);
    }

    private Dictionary<int, int> CoursesFor(int ticketId) =>
        _coursesCache.TryGetValue(ticketId, out var c) ? c
        : _coursesCache[ticketId] = Engine.GetTicketCourses(ticketId);

    private string HeldFor(int ticketId)
    {
        if (_heldCache.TryGetValue(ticketId, out var s)) return s;
        var held = Engine.GetCourseSummary(ticketId).Where(c => c.IsHeld).ToList();
        // Returns an empty string when no course is held; otherwise, for example, "Held: course 2
        // (3)", where 3 is that course's unsent count.
        return _heldCache[ticketId] = held.Count == 0 ? ""
            : "Held: " + string.Join(", ", held.Select(c => $"course {c.Course} ({c.UnsentCount})"));
    }

    private List<InteropKitchenItemInfo> GetItemsForOrder(int ticketId)
    {
        if (!_itemsCache.TryGetValue(ticketId, out var items))
        {
            items = Engine.GetKmsItems(_stationId, ticketId);
            _itemsCache[ticketId] = items;
        }
        return items;
    }

    private void BumpItem(int ticketId, int sequence)
    {
        Engine.BumpKitchenItem(ticketId, sequence);
        LoadOrders();
    }

    private void BumpOrder(int ticketId)
    {
        Engine.BumpKitchenOrder(ticketId);
        LoadOrders();
    }

    private void RecallOrder(int ticketId)
    {
        Engine.RecallKitchenOrder(ticketId);
        LoadOrders();
    }

    /// <summary>
    /// Stops the refresh timer so no reload runs after the page is disposed.
    /// </summary>
    public void Dispose() => _refreshTimer?.Dispose();
}
