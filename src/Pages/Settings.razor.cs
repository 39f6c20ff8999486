/*
 * Renders the Settings page as a hand-built Blazor render tree: a card for changing the signed-in
 * employee's own PIN and, for managers only, PIN reset, backup export and restore, POS feature
 * configuration and a per-role menu visibility grid. OnInitializedAsync loads the current
 * employee, the employee and role lists and the stored configuration from PosEngine before the
 * first render. Inputs write straight into private fields through binders and change handlers, and
 * the button handlers read those fields, call the engine and set a message and alert class that
 * the next render shows. Configuration values move between the engine and the fields as "1"/"0"
 * strings: LoadPosConfig reads them and SavePosConfig writes them back.
 */
using System.Linq;
using GarmeTo.POS.Pages.Components;
using GarmeTo.POS.Services;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

/// <summary>
/// Served at /Settings; the Change My PIN card always renders, and every other section renders only
/// when _isManager is true.
/// </summary>
[Route("/Settings")]
public class Settings : CosmicMainLayoutPageComponentBase
{
    [Inject] private PosSessionService Session { get; set; } = null!;
    /// <summary>
    /// Every employee, role, PIN and configuration read or write on this page goes through this
    /// engine with synchronous calls.
    /// </summary>
    [Inject] private GarmeTo.POS.Services.Interop.PosEngine Engine { get; set; } = null!;
    /// <summary>
    /// Used only by Restored, to leave the page once a backup has been restored.
    /// </summary>
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Bound two-way to the Change My PIN inputs; all three are cleared only after a successful
    /// change, so failed attempts keep what was typed.
    /// </summary>
    private string _currentPin = "", _newPin = "", _confirmPin = "";
    private string _pinMessage = "";
    /// <summary>
    /// A Bootstrap alert class that AddAlert puts on the message box; the handlers switch it
    /// between info, warning, danger and success.
    /// </summary>
    private string _pinMessageClass = "alert-info";
    /// <summary>
    /// Zero means no employee is chosen, matching the placeholder option whose value is "0";
    /// ResetEmployeePin rejects it.
    /// </summary>
    private int _resetEmployeeId;
    private string _resetNewPin = "", _resetConfirmPin = "";
    private string _resetMessage = "";
    private string _resetMessageClass = "alert-info";

    /// <summary>
    /// Set once in OnInitializedAsync and never changed afterwards, so a role change for the
    /// signed-in employee only shows after the page is initialised again.
    /// </summary>
    private bool _isManager;
    /// <summary>
    /// Null when the engine reports no current employee; ChangeMyPin then returns without doing
    /// anything or showing a message.
    /// </summary>
    private GarmeTo.POS.Services.Interop.InteropEmployeeInfo? _currentEmployee;
    private List<GarmeTo.POS.Services.Interop.InteropEmployeeInfo> _employees = new();
    private List<GarmeTo.POS.Services.Interop.InteropRoleInfo> _roles = new();

    /// <summary>
    /// Fixed navigation labels; each becomes a row of the visibility grid and the item part of
    /// every _menuVisibility key.
    /// </summary>
    private List<string> _allMenuItems = new() { "Dashboard", "Tickets", "Future Orders", "Payments", "GarmeTo", "Menu Items", "POS Menu", "Settings" };
    /// <summary>
    /// Keyed by role id and item label joined with an underscore; filled with true for every loaded
    /// role and item during initialisation.
    /// </summary>
    private Dictionary<string, bool> _menuVisibility = new();

    // --- POS Mode Configuration ---
    private string _posMode = "restaurant";
    /// <summary>
    /// Holds only "modern" or "classic"; LoadPosConfig maps any stored value other than "classic"
    /// to "modern".
    /// </summary>
    private string _menuButtonStyle = "modern";
    /// <summary>
    /// These initial values apply only until LoadPosConfig overwrites every flag during
    /// initialisation.
    /// </summary>
    private bool _featOccasions = true;
    private bool _featTables = true;
    private bool _featTips = true;
    private bool _featKitchen = true;
    private bool _featGuestCount = true;
    private bool _featParkTicket = true;
    private bool _featGarmeTo = true;
    private bool _featEod = true;
    private bool _featReports = true;
    private bool _featFutureOrders = true;
    private bool _featDelivery = false;
    private bool _featTabs = false;
    private bool _featCourses = false;

    /// <summary>
    /// Self-checkout options; only the kiosk preset changes any of them, and only the first two.
    /// </summary>
    private bool _scShowSidebar = false;
    private bool _scRequireLogin = false;
    private bool _scAllowCash = false;

    /// <summary>
    /// Empty until SavePosConfig runs, so no config alert renders before the first save.
    /// </summary>
    private string _configMessage = "";
    private string _configMessageClass = "alert-info";

    /// <summary>
    /// Sequence numbers are literals that increase in source order so the renderer can match frames
    /// between renders; loop bodies reuse the same numbers on every pass, and the helper methods
    /// wrap their output in a region so each call takes a single number here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This row holds both PIN cards and is closed only after the manager-only reset card, so
        // the two cards sit side by side in one row.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-4");

        // Change own PIN
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-md-6");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card");
        builder.AddMarkupContent(6, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-key me-2\"></i>Change My PIN</h5></div>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-body pt-0");
        // Each call passes the current field value for display and a setter lambda that the
        // input's change binder calls with the new text.
        AddPinInput(builder, 9, "Current PIN", _currentPin, v => _currentPin = v);
        AddPinInput(builder, 10, "New PIN", _newPin, v => _newPin = v);
        AddPinInput(builder, 11, "Confirm New PIN", _confirmPin, v => _confirmPin = v);
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn btn-primary");
        // After ChangeMyPin returns, the event callback triggers a re-render, which is how the
        // updated message and cleared fields appear.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeMyPin));
        builder.AddContent(15, "Save");
        builder.CloseElement();
        // Renders nothing while _pinMessage is empty.
        AddAlert(builder, 16, _pinMessage, _pinMessageClass);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Reset another employee's PIN
        if (_isManager)
        {
            // The reset card is emitted inside the same row as the own-PIN card, before the row is
            // closed.
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-md-6");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card");
            builder.AddMarkupContent(21, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-users-gear me-2\"></i>Reset Employee PIN</h5></div>");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "card-body pt-0");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "mb-3");
            builder.AddMarkupContent(26, "<label class=\"form-label fw-bold fs-7\">Employee</label>");
            builder.OpenElement(27, "select");
            builder.AddAttribute(28, "class", "form-select");
            // The select shows _resetEmployeeId formatted as text, and the binder parses the
            // chosen option's value back to int.
            builder.AddAttribute(29, "value", BindConverter.FormatValue(_resetEmployeeId));
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (int v) => _resetEmployeeId = v, _resetEmployeeId));
            // Marks "value" as the attribute the binder updates, so the select and
            // _resetEmployeeId stay in step when the handler runs.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(31, "option");
            builder.AddAttribute(32, "value", "0");
            builder.AddContent(33, "-- Select Employee --");
            builder.CloseElement();
            // Options follow the order of _employees as loaded at initialisation; the list is not
            // refreshed after a PIN reset.
            foreach (var emp in _employees)
            {
                builder.OpenElement(34, "option");
                // The select's binder parses the option's value back to int.
                builder.AddAttribute(35, "value", emp.Id);
                builder.AddContent(36, $"{emp.FullName} ({emp.RoleName})");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            AddPinInput(builder, 37, "New PIN", _resetNewPin, v => _resetNewPin = v);
            AddPinInput(builder, 38, "Confirm New PIN", _resetConfirmPin, v => _resetConfirmPin = v);
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "btn btn-warning");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetEmployeePin));
            builder.AddContent(42, "Reset PIN");
            builder.CloseElement();
            AddAlert(builder, 43, _resetMessage, _resetMessageClass);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Backup and restore
        if (_isManager)
        {
            // Backup export and restore sit in a second row beneath the PIN cards.
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "row g-4 mt-0");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "col-md-6");
            // The export card is opened with no parameters.
            builder.OpenComponent<ExportBackupCard>(48);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "col-md-6");
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "card h-100");
            builder.AddMarkupContent(53, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-file-import me-2\"></i>Restore from a backup</h5></div>");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "card-body pt-0");
            builder.OpenComponent<ImportBackupPanel>(56);
            builder.AddComponentParameter(57, "Intro", "Replaces this till's data with a backup made here or on another device.");
            // When the panel reports a finished restore, Restored signs the employee out and goes
            // to the login page.
            builder.AddComponentParameter(58, "OnRestored", EventCallback.Factory.Create(this, Restored));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // POS configuration
        if (_isManager)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "card mt-4");
            // The header markup is a fixed string, including its embedded line break.
            builder.AddMarkupContent(61, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-sliders me-2\"></i>POS Configuration</h5>\r\n            <span class=\"text-muted fs-7\">Control which features are enabled for this terminal.</span></div>");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "card-body pt-0");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mb-4");
            builder.AddMarkupContent(66, "<label class=\"form-label fw-bold fs-7\">Business Type Preset</label>");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "d-flex gap-2");
            // Each preset button is highlighted when _posMode matches its mode; clicking one
            // overwrites the feature flags in memory only, and nothing is stored until Save
            // Configuration.
            AddChoiceButton(builder, 69, _posMode == "restaurant", PresetRestaurant, "<i class=\"fa-solid fa-utensils me-1\"></i> Restaurant");
            AddChoiceButton(builder, 70, _posMode == "retail", PresetRetail, "<i class=\"fa-solid fa-store me-1\"></i> Retail");
            AddChoiceButton(builder, 71, _posMode == "kiosk", PresetKiosk, "<i class=\"fa-solid fa-tablet-screen-button me-1\"></i> Kiosk");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "mb-4");
            builder.AddMarkupContent(74, "<label class=\"form-label fw-bold fs-7\">Menu buttons</label>");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "d-flex gap-2");
            // These buttons only set the field; the choice is written to the engine by
            // SavePosConfig.
            AddChoiceButton(builder, 77, _menuButtonStyle == "modern", () => _menuButtonStyle = "modern", "Modern");
            AddChoiceButton(builder, 78, _menuButtonStyle == "classic", () => _menuButtonStyle = "classic", "Classic colours");
            builder.CloseElement();
            builder.AddMarkupContent(79, "<div class=\"text-muted fs-8 mt-1\">Modern: white buttons with each button's colour as an edge. Classic: the whole button in its colour.</div>");
            builder.CloseElement();

            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "row g-3 mb-4");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "col-md-6");
            builder.AddMarkupContent(84, "<h6 class=\"fw-bold mb-2\">Features</h6>");
            // Each checkbox shows its field and writes the new checked state back through the
            // setter on change.
            AddCheckbox(builder, 85, "Occasion Selection", _featOccasions, v => _featOccasions = v);
            AddCheckbox(builder, 86, "Table Management", _featTables, v => _featTables = v);
            AddCheckbox(builder, 87, "Tips on Payments", _featTips, v => _featTips = v);
            AddCheckbox(builder, 88, "Kitchen / Send to Kitchen", _featKitchen, v => _featKitchen = v);
            AddCheckbox(builder, 89, "Guest Count", _featGuestCount, v => _featGuestCount = v);
            AddCheckbox(builder, 90, "Park/Hold Tickets", _featParkTicket, v => _featParkTicket = v);
            // Tabs and Courses are never touched by ApplyPreset, so they keep their state
            // whichever preset is chosen.
            AddCheckbox(builder, 91, "Bar tabs (a card on hold, charged when the tab closes)", _featTabs, v => _featTabs = v);
            AddCheckbox(builder, 92, "Courses (later courses are held until fired)", _featCourses, v => _featCourses = v);
            builder.CloseElement();
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "col-md-6");
            builder.AddMarkupContent(95, "<h6 class=\"fw-bold mb-2\">Pages</h6>");
            AddCheckbox(builder, 96, "GarmeTo", _featGarmeTo, v => _featGarmeTo = v);
            AddCheckbox(builder, 97, "End of Day", _featEod, v => _featEod = v);
            AddCheckbox(builder, 98, "Reports", _featReports, v => _featReports = v);
            AddCheckbox(builder, 99, "Future Orders", _featFutureOrders, v => _featFutureOrders = v);
            AddCheckbox(builder, 100, "Delivery Dispatch", _featDelivery, v => _featDelivery = v);
            builder.AddMarkupContent(101, "<h6 class=\"fw-bold mb-2 mt-3\">Self-Checkout</h6>");
            // Kiosk sets Show Sidebar and Require Login to false; Allow Cash is left as it is by
            // every preset.
            AddCheckbox(builder, 102, "Show Sidebar", _scShowSidebar, v => _scShowSidebar = v);
            AddCheckbox(builder, 103, "Require Login", _scRequireLogin, v => _scRequireLogin = v);
            AddCheckbox(builder, 104, "Allow Cash", _scAllowCash, v => _scAllowCash = v);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "class", "btn btn-primary");
            // Writes every flag shown above to the engine in one pass.
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePosConfig));
            builder.AddMarkupContent(108, "<i class=\"fa-solid fa-floppy-disk me-1\"></i> Save Configuration");
            builder.CloseElement();
            AddAlert(builder, 109, _configMessage, _configMessageClass);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Menu visibility per role
        if (_isManager)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "card mt-4");
            builder.AddMarkupContent(112, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-eye me-2\"></i>Menu Visibility by Role</h5>\r\n            <span class=\"text-muted fs-7\">Control which navigation items are visible per role. Self Checkout mode always shows only POS Menu.</span></div>");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "card-body pt-0");
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "table-responsive");
            builder.OpenElement(117, "table");
            builder.AddAttribute(118, "class", "table table-row-bordered gs-3 gy-3 fs-7");
            builder.OpenElement(119, "thead");
            builder.OpenElement(120, "tr");
            builder.AddAttribute(121, "class", "fw-bold text-muted");
            builder.AddMarkupContent(122, "<th>Menu Item</th>");
            // Header cells follow _roles order, the same order the body loop uses for each row's
            // cells, so columns line up.
            foreach (var role in _roles)
            {
                builder.OpenElement(123, "th");
                builder.AddAttribute(124, "class", "text-center");
                builder.AddContent(125, role.Name);
                builder.CloseElement();
            }
            builder.AddMarkupContent(126, "<th class=\"text-center\">Self Checkout</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(127, "tbody");
            foreach (var item in _allMenuItems)
            {
                builder.OpenElement(128, "tr");
                builder.OpenElement(129, "td");
                builder.AddAttribute(130, "class", "fw-semibold");
                builder.AddContent(131, item);
                builder.CloseElement();
                foreach (var role in _roles)
                {
                    // For example, role id 3 and item "Tickets" give the key "3_Tickets".
                    var key = $"{role.Id}_{item}";
                    builder.OpenElement(132, "td");
                    builder.AddAttribute(133, "class", "text-center");
                    builder.OpenElement(134, "input");
                    builder.AddAttribute(135, "type", "checkbox");
                    builder.AddAttribute(136, "class", "form-check-input");
                    // Falls back to unchecked if the key is missing, which can only happen for a
                    // role loaded after initialisation.
                    builder.AddAttribute(137, "checked", GetMenuVisibility(key));
                    // The lambda captures this iteration's key, so each checkbox updates only its
                    // own cell.
                    builder.AddAttribute(138, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetMenuVisibility(key, (bool)e.Value!)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(139, "td");
                builder.AddAttribute(140, "class", "text-center");
                builder.OpenElement(141, "input");
                builder.AddAttribute(142, "type", "checkbox");
                builder.AddAttribute(143, "class", "form-check-input");
                // A display-only column: checked just for the "POS Menu" row, disabled and with no
                // change handler, so it never changes any state.
                builder.AddAttribute(144, "checked", item == "POS Menu");
                builder.AddAttribute(145, "disabled");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(146, "<div class=\"alert alert-light-info py-2 mt-2 fs-8\"><i class=\"fa-solid fa-circle-info me-1\"></i>\r\n                Self Checkout mode is locked to POS Menu only. Role-based menu filtering will apply after save.\r\n            </div>");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Emits a labelled password input in its own region, so the local sequence numbers starting at
    /// zero cannot collide with the caller's.
    /// </summary>
    private void AddPinInput(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.AddMarkupContent(2, $"<label class=\"form-label fw-bold fs-7\">{label}</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "password");
        builder.AddAttribute(5, "class", "form-control");
        // Limits typed input to eight characters, which keeps any all-digit PIN within the int
        // range used by int.TryParse later.
        builder.AddAttribute(6, "maxlength", "8");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        // The binder passes the input's text to setValue on change, so the field updates only when
        // the input loses focus or the value is committed, not on every keystroke.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits a checkbox with a label in its own region; the change handler casts e.Value to bool
    /// because a checkbox's change event carries its checked state.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-check mb-2");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "form-check-input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "checked", value);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => setValue((bool)e.Value!)));
        builder.CloseElement();
        builder.AddMarkupContent(7, $"<label class=\"form-check-label\">{label}</label>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits a small button whose style marks the current choice; content is added as raw markup so
    /// icon tags render.
    /// </summary>
    private void AddChoiceButton(RenderTreeBuilder builder, int sequence, bool selected, Action onClick, string content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        // For example, selected true gives "btn btn-primary btn-sm" and false gives "btn btn-light
        // btn-sm".
        builder.AddAttribute(1, "class", "btn " + (selected ? "btn-primary" : "btn-light") + " btn-sm");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddMarkupContent(3, content);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns before opening a region when there is no message, so an empty message leaves no
    /// element at all.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, string message, string messageClass)
    {
        if (string.IsNullOrEmpty(message)) return;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert " + messageClass + " py-2 mt-3 fs-7");
        builder.AddContent(2, message);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The current employee must be loaded before _isManager is computed, and the roles must be
    /// loaded before the visibility keys are built; the config load comes last.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("Settings");
        _currentEmployee = Engine.GetCurrentEmployee();
        // A null employee makes the lifted comparison false, so no manager sections render.
        _isManager = _currentEmployee?.IsManager == 1;

        _employees = Engine.GetEmployees();
        _roles = Engine.GetRoles();

        // Initialize menu visibility (default all visible)
        foreach (var role in _roles)
            foreach (var item in _allMenuItems)
            {
                var key = $"{role.Id}_{item}";
                // Every role sees every item at the start; only the grid's checkboxes change these
                // values.
                _menuVisibility[key] = true;
            }

        // Load POS mode configuration
        LoadPosConfig();
    }

    /// <summary>
    /// Ends the employee session on the engine and moves to the login page by client-side
    /// navigation, without a full page reload.
    /// </summary>
    private void Restored()
    {
        Engine.EmployeeLogout();
        Nav.NavigateTo("/Login", forceLoad: false);
    }

    /// <summary>
    /// The checks run in a fixed order, emptiness first, then confirmation match, then numeric
    /// parsing, and the first failure sets its message and stops.
    /// </summary>
    private void ChangeMyPin()
    {
        if (_currentEmployee == null) return;
        // Confirm PIN is not checked for emptiness here; an empty confirmation fails the match
        // check below whenever New PIN is filled.
        if (string.IsNullOrEmpty(_newPin) || string.IsNullOrEmpty(_currentPin))
        { _pinMessage = "Please fill in all fields."; _pinMessageClass = "alert-warning"; return; }
        if (_newPin != _confirmPin)
        { _pinMessage = "New PIN and confirmation do not match."; _pinMessageClass = "alert-danger"; return; }
        // Parsing drops leading zeros, so "0042" is passed as 42.
        if (!int.TryParse(_currentPin, out int cur) || !int.TryParse(_newPin, out int newPin))
        { _pinMessage = "PIN must be numeric."; _pinMessageClass = "alert-danger"; return; }

        // On failure the engine's last error text is appended to the message and the typed fields
        // stay as they are.
        if (Engine.ChangePin(_currentEmployee.Value.Id, cur, newPin))
        {
            _pinMessage = "PIN changed successfully."; _pinMessageClass = "alert-success";
            // One chained assignment clears all three fields, which the next render shows as empty
            // inputs.
            _currentPin = _newPin = _confirmPin = "";
        }
        else { _pinMessage = "Failed: " + Engine.GetLastError(); _pinMessageClass = "alert-danger"; }
    }

    /// <summary>
    /// Validation stops at the first failure: no employee chosen, empty new PIN, mismatched
    /// confirmation, then a PIN that will not parse.
    /// </summary>
    private void ResetEmployeePin()
    {
        if (_resetEmployeeId == 0) { _resetMessage = "Please select an employee."; _resetMessageClass = "alert-warning"; return; }
        if (string.IsNullOrEmpty(_resetNewPin)) { _resetMessage = "Please enter a new PIN."; _resetMessageClass = "alert-warning"; return; }
        if (_resetNewPin != _resetConfirmPin) { _resetMessage = "New PIN and confirmation do not match."; _resetMessageClass = "alert-danger"; return; }
        if (!int.TryParse(_resetNewPin, out int newPin)) { _resetMessage = "PIN must be numeric."; _resetMessageClass = "alert-danger"; return; }

        if (Engine.ResetPin(_resetEmployeeId, newPin))
        {
            // The name is looked up in the list loaded at initialisation, using the id just reset.
            var emp = _employees.FirstOrDefault(e => e.Id == _resetEmployeeId);
            _resetMessage = $"PIN reset for {emp.FullName}."; _resetMessageClass = "alert-success";
            _resetNewPin = _resetConfirmPin = "";
            // Resetting the id to zero returns the select to its placeholder option after the
            // re-render.
            _resetEmployeeId = 0;
        }
        else { _resetMessage = "Failed: " + Engine.GetLastError(); _resetMessageClass = "alert-danger"; }
    }

    /// <summary>
    /// Returns true only when the key exists and its value is true.
    /// </summary>
    private bool GetMenuVisibility(string key)
    {
        return _menuVisibility.TryGetValue(key, out var v) && v;
    }

    /// <summary>
    /// Adds the key if it is absent, otherwise overwrites it; the value lives only in this
    /// component's state.
    /// </summary>
    private void SetMenuVisibility(string key, bool value)
    {
        _menuVisibility[key] = value;
    }

    // --- POS Configuration Methods ---

    private void LoadPosConfig()
    {
        // A null or empty stored mode falls back to "restaurant".
        _posMode = Engine.GetConfig("pos_mode");
        if (string.IsNullOrEmpty(_posMode)) _posMode = "restaurant";
        _menuButtonStyle = Engine.GetConfig("menu_button_style") == "classic" ? "classic" : "modern";
        // Flags compared with != "0" are on for any stored value other than "0", null or empty
        // included; for example "1", "yes" and "" all give true.
        _featOccasions = Engine.GetConfig("feature_occasions") != "0";
        _featTables = Engine.GetConfig("feature_tables") != "0";
        _featTips = Engine.GetConfig("feature_tips") != "0";
        _featKitchen = Engine.GetConfig("feature_kitchen") != "0";
        _featGuestCount = Engine.GetConfig("feature_guest_count") != "0";
        _featParkTicket = Engine.GetConfig("feature_park_ticket") != "0";
        _featGarmeTo = Engine.GetConfig("feature_garmeto") != "0";
        _featEod = Engine.GetConfig("feature_eod") != "0";
        _featReports = Engine.GetConfig("feature_reports") != "0";
        _featFutureOrders = Engine.GetConfig("feature_future_orders") != "0";
        _featDelivery = Engine.GetConfig("feature_delivery") != "0";
        // Flags compared with == "1" are on only for exactly "1"; anything else, an unset value
        // included, gives false.
        _featTabs = Engine.GetConfig("feature_tabs") == "1";
        _featCourses = Engine.GetConfig("feature_courses") == "1";
        _scShowSidebar = Engine.GetConfig("selfcheckout_show_sidebar") == "1";
        _scRequireLogin = Engine.GetConfig("selfcheckout_require_login") == "1";
        _scAllowCash = Engine.GetConfig("selfcheckout_allow_cash") == "1";
    }

    /// <summary>
    /// Parameterless wrappers so the preset buttons can take an Action.
    /// </summary>
    private void PresetRestaurant() => ApplyPreset("restaurant");
    private void PresetRetail() => ApplyPreset("retail");
    private void PresetKiosk() => ApplyPreset("kiosk");

    /// <summary>
    /// Sets _posMode first, so an unrecognised mode still becomes the current mode while every flag
    /// stays unchanged.
    /// </summary>
    private void ApplyPreset(string mode)
    {
        _posMode = mode;
        switch (mode)
        {
            case "restaurant":
                _featOccasions = _featTables = _featTips = _featKitchen = _featGuestCount = true;
                _featDelivery = false;
                _featGarmeTo = _featEod = _featReports = _featFutureOrders = _featParkTicket = true;
                break;
            case "retail":
                _featOccasions = _featTables = _featTips = _featKitchen = _featGuestCount = false;
                _featDelivery = false;
                _featGarmeTo = _featEod = _featReports = true;
                _featFutureOrders = false;
                _featParkTicket = true;
                break;
            case "kiosk":
                _featOccasions = _featTables = _featTips = _featKitchen = _featGuestCount = false;
                _featDelivery = false;
                _featGarmeTo = _featEod = _featReports = false;
                _featFutureOrders = false;
                _featParkTicket = true;
                // Kiosk is the only preset that touches self-checkout settings.
                _scShowSidebar = false;
                _scRequireLogin = false;
                break;
        }
    }

    /// <summary>
    /// Writes mode, button style and every flag as "1"/"0" strings, the format LoadPosConfig reads
    /// back; the login-changed notification is sent after all writes.
    /// </summary>
    private void SavePosConfig()
    {
        // Save POS mode
        Engine.SetConfig("pos_mode", _posMode);
        Engine.SetConfig("menu_button_style", _menuButtonStyle);

        // Save feature toggles
        Engine.SetConfig("feature_occasions", _featOccasions ? "1" : "0");
        Engine.SetConfig("feature_tables", _featTables ? "1" : "0");
        Engine.SetConfig("feature_tips", _featTips ? "1" : "0");
        Engine.SetConfig("feature_kitchen", _featKitchen ? "1" : "0");
        Engine.SetConfig("feature_guest_count", _featGuestCount ? "1" : "0");
        Engine.SetConfig("feature_park_ticket", _featParkTicket ? "1" : "0");
        Engine.SetConfig("feature_garmeto", _featGarmeTo ? "1" : "0");
        Engine.SetConfig("feature_eod", _featEod ? "1" : "0");
        Engine.SetConfig("feature_reports", _featReports ? "1" : "0");
        Engine.SetConfig("feature_future_orders", _featFutureOrders ? "1" : "0");
        Engine.SetConfig("feature_delivery", _featDelivery ? "1" : "0");
        Engine.SetConfig("feature_tabs", _featTabs ? "1" : "0");
        Engine.SetConfig("feature_courses", _featCourses ? "1" : "0");

        // Save self-checkout config
        Engine.SetConfig("selfcheckout_show_sidebar", _scShowSidebar ? "1" : "0");
        Engine.SetConfig("selfcheckout_require_login", _scRequireLogin ? "1" : "0");
        Engine.SetConfig("selfcheckout_allow_cash", _scAllowCash ? "1" : "0");

        // Notify login page
        Session.NotifyLoginChanged();

        // The success message is set once the calls above have returned; no SetConfig result is
        // read.
        _configMessage = "Configuration saved.";
        _configMessageClass = "alert-success";
    }
}
