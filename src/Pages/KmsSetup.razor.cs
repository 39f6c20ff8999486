/*
 * Loads kitchen stations and menu classes from PosEngine, but only after the current employee is
 * confirmed as a manager. It renders a station list on the left and the class checkboxes of the
 * selected station on the right. Clicking a station name calls Edit, which fetches that station's
 * assigned class numbers into _assigned. Ticking a class or flipping a station's switch writes
 * through PosEngine, and then Load re-reads both lists. Load reselects by _editingId, so the
 * station being edited stays open across refreshes, or the selection is cleared when that station
 * is gone. Show stores the result of each action, and the next render draws it as a banner above
 * both cards.
 */
using GarmeTo.POS.Shared;
using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

/// <summary>
/// Decides which kitchen screen shows which food.
///
/// A station has no rule of its own. The menu decides what a class is,
/// and this page only decides which stations are responsible for which
/// classes. A station with no classes assigned shows every order.
///
/// Shown only to managers.
/// </summary>
[Route("/KmsSetup")]
public class KmsSetup : CosmicMainLayoutPageComponentBase
{
    /// <summary>
    /// Every read and write on this page goes through Engine. The lists below are only what the
    /// last Load or Edit returned.
    /// </summary>
    [Inject] private PosEngine Engine { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by Load, so a change made through Engine becomes visible here only after
    /// Load runs again.
    /// </summary>
    private List<InteropKmsStation> _stations = new();
    private List<InteropKmsClass> _classes = new();
    /// <summary>
    /// Holds the class numbers assigned to the selected station. It is empty both when nothing is
    /// selected and when the selected station has no classes; the render tells these apart by
    /// checking _editing.
    /// </summary>
    private HashSet<int> _assigned = new();
    /// <summary>
    /// Stays false until OnInitializedAsync sets it. While it is false, the render shows only the
    /// lock notice and nothing is loaded.
    /// </summary>
    private bool _isManager;

    /// <summary>-1 = nothing selected.</summary>
    private int _editingId = -1;
    /// <summary>
    /// A nullable copy of the selected station struct, read through .Value. It does not follow
    /// later changes to _stations until Edit runs again.
    /// </summary>
    private InteropKmsStation? _editing;

    /// <summary>
    /// Bound to the new-station input. While it is empty or whitespace, the Add button is disabled.
    /// </summary>
    private string _newName = "";
    private string _message = "";
    /// <summary>
    /// The Bootstrap alert class that Show stores alongside the message text.
    /// </summary>
    private string _messageClass = "alert-info";

    /// <summary>
    /// Each builder call carries a fixed sequence number that Blazor uses to match elements between
    /// renders. Calls inside a loop reuse the same numbers on every pass, so a newly added call
    /// needs a number of its own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This outer row wraps either the lock notice or both cards, and the single CloseElement
        // at the end of the method closes it in every case.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-4");

        if (!_isManager)
        {
            builder.AddMarkupContent(2, "<div class=\"col-12\"><div class=\"alert alert-warning\"><i class=\"fa-solid fa-lock me-2\"></i>\r\n                Kitchen setup is manager-only. It decides which screen in the\r\n                kitchen shows which food.\r\n            </div></div>");
        }
        else
        {
            // A message stays visible until a later Show replaces it, because nothing on the page
            // clears it.
            if (!string.IsNullOrEmpty(_message))
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "col-12");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", $"alert {_messageClass} py-2 mb-0");
                builder.AddContent(7, _message);
                builder.CloseElement();
                builder.CloseElement();
            }

            // ── stations ──────────────────────────────────────────────
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-12 col-xl-5");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card h-100");
            builder.AddMarkupContent(12, "<div class=\"card-header fw-bold\"><i class=\"fa-solid fa-display me-2\"></i>Kitchen stations\r\n                </div>\r\n                ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "card-body");

            // Also empty when GetKmsStations returns no rows after an action, not only on first
            // use.
            if (_stations.Count == 0)
            {
                builder.AddMarkupContent(15, "<p class=\"text-muted mb-3\">\r\n                            No stations yet. The kitchen screen shows every order,\r\n                            which is the right setup for a single-screen kitchen.\r\n                            Add stations only when you have more than one display\r\n                            and want to split the food between them.\r\n                        </p>");
            }
            else
            {
                builder.OpenElement(16, "table");
                builder.AddAttribute(17, "class", "table table-sm align-middle");
                builder.AddMarkupContent(18, "<thead><tr><th>Station</th>\r\n                                    <th>Shows</th>\r\n                                    <th class=\"text-end\">Active</th></tr></thead>\r\n                            ");
                builder.OpenElement(19, "tbody");

                // Each iteration gets a fresh s, so the lambdas below capture this row's station
                // and not the last one in the list.
                foreach (var s in _stations)
                {
                    builder.OpenElement(20, "tr");
                    // Highlights the row by comparing ids. This keeps working after Load, because
                    // Load replaces the rows but keeps _editingId.
                    builder.AddAttribute(21, "class", s.StationId == _editingId ? "table-active" : "");

                    builder.OpenElement(22, "td");
                    builder.OpenElement(23, "button");
                    builder.AddAttribute(24, "class", "btn btn-link p-0 text-decoration-none");
                    builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(s.StationId)));
                    builder.AddContent(26, s.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(27, "\r\n                                        ");

                    builder.OpenElement(28, "td");
                    // ShowsEverything and ClassCount come from the station rows as read by
                    // GetKmsStations. They are not computed from _assigned, so the left table only
                    // catches up after Load.
                    if (s.ShowsEverything)
                    {
                        builder.AddMarkupContent(29, "<span class=\"badge bg-secondary\">Everything</span>");
                    }
                    else
                    {
                        builder.OpenElement(30, "span");
                        builder.AddAttribute(31, "class", "badge bg-info text-dark");
                        builder.AddContent(32, s.ClassCount);
                        builder.AddContent(33, " ");
                        // ClassCount 1 renders as "1 class"; 3 renders as "3 classes"; 0 renders
                        // as "0 classes".
                        builder.AddContent(34, s.ClassCount == 1 ? "class" : "classes");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(35, "\r\n                                        ");

                    builder.OpenElement(36, "td");
                    builder.AddAttribute(37, "class", "text-end");
                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "form-check form-switch d-inline-block");
                    builder.OpenElement(40, "input");
                    builder.AddAttribute(41, "class", "form-check-input");
                    builder.AddAttribute(42, "type", "checkbox");
                    // Active is an integer flag, and any non-zero value shows the switch as on.
                    builder.AddAttribute(43, "checked", s.Active != 0);
                    // Passes this row's station struct. ToggleActive uses only its id and name.
                    builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleActive(s, e)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(45, "<hr>\r\n\r\n                    ");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "row g-2 align-items-end");

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col");
            builder.AddMarkupContent(50, "<label class=\"form-label mb-1\">New station</label>\r\n                            ");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "class", "form-control");
            builder.AddAttribute(53, "placeholder", "Grill");
            builder.AddAttribute(54, "maxlength", "63");
            builder.AddAttribute(55, "value", BindConverter.FormatValue(_newName, culture: null));
            // The binder updates _newName on the input's change event, not on every keystroke. The
            // Add button's disabled state therefore follows only after the field commits its
            // value.
            builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n                        ");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "col-auto");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "class", "btn btn-primary");
            builder.AddAttribute(62, "disabled", string.IsNullOrWhiteSpace(_newName));
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddStation));
            builder.AddMarkupContent(64, "<i class=\"fa-solid fa-plus me-1\"></i>Add\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n                    ");
            builder.AddMarkupContent(66, "<div class=\"form-text\">\r\n                        Name it after the place in the kitchen, not the food —\r\n                        the cook stands at the grill, not at \"burgers\".\r\n                    </div>");

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // ── classes of the selected station ───────────────────────
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "col-12 col-xl-7");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "card h-100");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "card-header fw-bold");
            builder.AddMarkupContent(73, "<i class=\"fa-solid fa-list-check me-2\"></i>\r\n                    ");
            // Reading .Value is safe here because the null check in the same conditional runs
            // first.
            builder.AddContent(74, _editing is null ? "What a station makes" : $"What {_editing.Value.Name} makes");
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n                ");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "card-body");

            // Checks run in order: selection first, then whether any classes exist, then whether
            // any are assigned. A selected station therefore never shows class boxes while the
            // menu has no classes.
            if (_editing is null)
            {
                builder.AddMarkupContent(78, "<p class=\"text-muted mb-0\">\r\n                            Pick a station on the left to choose the menu classes\r\n                            it is responsible for.\r\n                        </p>");
            }
            else if (_classes.Count == 0)
            {
                builder.AddMarkupContent(79, "<p class=\"text-muted mb-0\">\r\n                            No menu classes found. Classes come from the menu\r\n                            itself, so this is empty until the menu is imported.\r\n                        </p>");
            }
            else
            {
                // A station with nothing assigned still lists every class unticked below this
                // notice, so ticking one starts narrowing it.
                if (_assigned.Count == 0)
                {
                    builder.AddMarkupContent(80, "<div class=\"alert alert-secondary py-2\">\r\n                                Nothing assigned, so this station shows\r\n                                <strong>every</strong> order — the single-screen\r\n                                default. Tick a class to narrow it.\r\n                            </div>");
                }

                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "row row-cols-1 row-cols-md-2 g-2");

                foreach (var c in _classes)
                {
                    // The id links the label to its checkbox. It stays unique only while each
                    // ClassNo appears once in _classes.
                    var inputId = $"cls-{c.ClassNo}";

                    builder.OpenElement(83, "div");
                    builder.AddAttribute(84, "class", "col");
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "form-check border rounded p-2 h-100");

                    builder.OpenElement(87, "input");
                    builder.AddAttribute(88, "class", "form-check-input");
                    builder.AddAttribute(89, "type", "checkbox");
                    builder.AddAttribute(90, "id", inputId);
                    // Ticked state is read from _assigned, which Edit refilled from the engine, so
                    // it reflects stored assignments rather than earlier clicks.
                    builder.AddAttribute(91, "checked", _assigned.Contains(c.ClassNo));
                    builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleClass(c.ClassNo, e)));
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\r\n                                        ");

                    builder.OpenElement(94, "label");
                    builder.AddAttribute(95, "class", "form-check-label w-100");
                    builder.AddAttribute(96, "for", inputId);

                    builder.OpenElement(97, "span");
                    builder.AddAttribute(98, "class", "fw-semibold");
                    builder.AddContent(99, "Class ");
                    builder.AddContent(100, c.ClassNo);
                    builder.CloseElement();
                    builder.AddMarkupContent(101, "\r\n                                            ");

                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "text-muted small");
                    builder.AddMarkupContent(104, "\r\n                                                — ");
                    builder.AddContent(105, c.ItemCount);
                    builder.AddContent(106, " ");
                    builder.AddContent(107, c.ItemCount == 1 ? "item" : "items");
                    builder.CloseElement();

                    // The example line is drawn only when the engine supplies a non-blank sample
                    // item.
                    if (!string.IsNullOrWhiteSpace(c.SampleItem))
                    {
                        builder.OpenElement(108, "div");
                        builder.AddAttribute(109, "class", "text-muted small text-truncate");
                        builder.AddMarkupContent(110, "\r\n                                                    e.g. ");
                        builder.AddContent(111, c.SampleItem);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("Kitchen Setup");

        // IsManager is an integer, and only exactly 1 counts as a manager. With no current
        // employee, the null comparison yields false.
        _isManager = Engine.GetCurrentEmployee()?.IsManager == 1;
        // Non-managers leave here, so the lists stay empty and no engine reads happen.
        if (!_isManager) return;

        Load();
    }

    /// <summary>
    /// Refreshes both lists, then restores or clears the selection. Every action calls it after a
    /// successful write, so it is the single point where the page re-syncs with the engine.
    /// </summary>
    private void Load()
    {
        _stations = Engine.GetKmsStations();
        _classes  = Engine.GetKmsMenuClasses();

        // Re-pick the station being edited so its classes reappear after
        // a change rather than leaving the operator to hunt for it again.
        if (_editingId >= 0 && _stations.Any(s => s.StationId == _editingId))
            Edit(_editingId);
        else
            ClearSelection();
    }

    /// <summary>
    /// Resets all three pieces of selection state together. The render relies on _editing and
    /// _assigned agreeing with _editingId.
    /// </summary>
    private void ClearSelection()
    {
        _editingId = -1;
        _editing = null;
        _assigned = new HashSet<int>();
    }

    /// <summary>
    /// Clicks pass listed ids, and Load calls this only after finding the id, so _editing is
    /// normally found. If it were not, _editing would be null and ToggleClass would ignore ticks.
    /// </summary>
    private void Edit(int stationId)
    {
        _editingId = stationId;
        _editing = _stations.FirstOrDefault(s => s.StationId == stationId);
        // Assignments are re-fetched from the engine on every call, discarding whatever _assigned
        // held before.
        _assigned = Engine.GetKmsStationClasses(stationId).ToHashSet();
    }

    // ── actions ───────────────────────────────────────────────────────

    private void AddStation()
    {
        // The trimmed name is used for both the engine call and the messages, so "  Grill " is
        // stored and reported as "Grill".
        var name = _newName.Trim();
        // Repeats the button's disabled rule in case the handler runs with a blank name.
        if (string.IsNullOrWhiteSpace(name)) return;

        var id = Engine.AddKmsStation(name);
        // An id of zero or below counts as failure. _newName is kept so the operator can correct
        // it and retry.
        if (id <= 0)
        {
            Show($"Could not add '{name}'.", "alert-danger");
            return;
        }

        _newName = "";
        // Set before Load so that Load finds the new id and calls Edit. The right card then opens
        // on the new station with no classes ticked.
        _editingId = id;
        Load();
        Show($"Added {name}. It shows everything until you assign classes.", "alert-success");
    }

    private void ToggleActive(InteropKmsStation s, ChangeEventArgs e)
    {
        // A checkbox change carries a bool value, and anything other than true is treated as off.
        var on = e.Value is true;
        if (!Engine.SetKmsStationActive(s.StationId, on))
        {
            Show($"Could not change {s.Name}.", "alert-danger");
            return;
        }
        // Load does not touch _message, so this text survives the refresh that follows.
        Show(on
            ? $"{s.Name} is active."
            : $"{s.Name} is off. Any screen set to it now shows every order.",
            "alert-info");
        Load();
    }

    private void ToggleClass(int classNo, ChangeEventArgs e)
    {
        // Ignores a tick that arrives when no station is selected.
        if (_editing is null) return;

        var on = e.Value is true;
        // Writes against _editingId, not the struct copy, so the id used always matches the
        // selection state.
        if (!Engine.AssignKmsClass(_editingId, classNo, on))
        {
            Show("Could not change the assignment.", "alert-danger");
            return;
        }

        // Updates the local set at once. Load then calls Edit, which replaces _assigned with the
        // engine's copy and also refreshes ClassCount in the left table.
        if (on) _assigned.Add(classNo);
        else _assigned.Remove(classNo);

        Load();
    }

    /// <summary>
    /// Only stores the text and class. Blazor re-renders after the event handler returns, and that
    /// render shows the banner.
    /// </summary>
    private void Show(string text, string cls)
    {
        _message = text;
        _messageClass = cls;
    }
}
