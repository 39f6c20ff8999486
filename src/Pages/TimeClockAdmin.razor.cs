/*
 * A Blazor page, built by hand as a render tree, where a shift leader or higher reviews and
 * corrects staff time punches for one seven-day range. OnInitializedAsync checks the security
 * level, loads the employee list and sets the range to end on the engine's business date, then
 * calls Load. Load reads the punches day by day, collects who is clocked in, reads the change
 * trail and clears any pending edit or delete. Each button handler calls the engine, stores a
 * status message through Say and then calls Load again, so the next render shows fresh data. Dates
 * travel as yyyyMMdd ints and times as HHmmss ints, converted by the static helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GarmeTo.POS.Services.Interop;
using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages;

/// <summary>
/// Time-clock admin list: who is clocked in, the punches over a week, edit / delete /
/// add one, and a trail of changes.
/// </summary>
[Route("/TimeClockAdmin")]
public class TimeClockAdmin : ComponentBase
{
    /// <summary>
    /// Both services are resolved by the framework before OnInitializedAsync runs; the page header
    /// title and buttons are cleared there so this page shows none.
    /// </summary>
    [Inject] private PageHeaderService PageHeaderService { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    /// <summary>
    /// Rebuilt by each Load from one engine query per day in the range, then sorted by date,
    /// employee name and time in; Filtered and the totals read from it.
    /// </summary>
    private List<InteropTimePunchInfo> _punches = new();
    /// <summary>
    /// Open punches found in the range, plus any open punch the engine reports for an employee who
    /// has none in the range.
    /// </summary>
    private List<InteropTimePunchInfo> _open = new();
    private List<InteropTimePunchChange> _changes = new();
    private List<InteropEmployeeInfo> _employees = new();
    /// <summary>
    /// Gates both rendering and loading. It stays false until OnInitializedAsync sets it, so if
    /// engine start-up awaits, the first render shows the lock warning until that finishes.
    /// </summary>
    private bool _isManager;
    /// <summary>
    /// Inclusive range bounds as yyyyMMdd ints, kept exactly six days apart by every method that
    /// sets them; both are 0 until initialisation.
    /// </summary>
    private int _from, _to;
    /// <summary>
    /// 0 matches the "All employees" option and turns filtering off; any other value is an employee
    /// id compared with EmployeeId.
    /// </summary>
    private int _filterEmployee;
    /// <summary>
    /// Say sets both fields together; the alert shows only while _message is non-empty, and Load
    /// never clears it, so it lasts until the next action replaces it.
    /// </summary>
    private string? _message, _messageClass = "alert-info";

    /// <summary>
    /// 0 means no row; these are compared with punch ids, so at most one row is in edit mode and at
    /// most one awaits a delete confirm at a time.
    /// </summary>
    private int _editId;                // punch being edited
    private int _deleteId;              // punch awaiting a delete confirm
    /// <summary>
    /// Bound to the edit row's time inputs; null shows a blank input and is sent to the engine as 0
    /// through FromInput.
    /// </summary>
    private TimeOnly? _editIn, _editOut;
    private double _editTips;
    /// <summary>
    /// Left at 0 while the "Choose…" option is selected; Add passes it on unchecked, and the
    /// engine's result decides whether the add succeeds.
    /// </summary>
    private int _addEmployee;
    /// <summary>
    /// Overwritten with the business date during initialisation, so this default applies only until
    /// then.
    /// </summary>
    private DateTime _addDate = DateTime.Today;
    private TimeOnly? _addIn, _addOut;
    private double _addTips;

    /// <summary>
    /// Sequence numbers are fixed per source position, and loop bodies reuse them for every item,
    /// which lets the renderer diff rows. Every OpenElement needs a matching CloseElement on each
    /// path, including the early return.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-4");
        // Without level 6 only the warning renders; the outer div is closed before returning so
        // the tree stays balanced.
        if (!_isManager)
        {
            builder.AddMarkupContent(2, "<div class=\"col-12\"><div class=\"alert alert-warning\"><i class=\"fa-solid fa-lock me-2\"></i>\n                The time clock needs security level 6 (shift leader or above). Ask a manager to sign in.\n            </div></div>");
            builder.CloseElement();
            return;
        }

        // Who is on the clock now
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col-12");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-header d-flex align-items-center justify-content-between");
        builder.AddMarkupContent(9, "<h3 class=\"card-title mb-0\"><i class=\"fa-solid fa-clock me-2\"></i>On the clock now</h3>\n");
        builder.OpenElement(10, "span");
        // The badge turns green whenever at least one employee is clocked in, and its text is the
        // count.
        builder.AddAttribute(11, "class", "badge " + (_open.Count > 0 ? "badge-light-success" : "badge-light") + " fs-7");
        builder.AddContent(12, _open.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card-body py-3");
        if (_open.Count == 0)
        {
            builder.AddMarkupContent(16, "<div class=\"text-muted\">Nobody is clocked in.</div>");
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "d-flex flex-wrap gap-2");
            // Each card gets its own Clock out button; the lambda captures this iteration's p, so
            // the handler acts on the right employee.
            foreach (var p in _open)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "border rounded px-3 py-2 d-flex align-items-center gap-3");
                builder.OpenElement(21, "div");
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "fw-bold");
                builder.AddContent(24, p.EmployeeName);
                builder.CloseElement();
                builder.AddMarkupContent(25, "\n");
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "text-muted fs-8");
                builder.AddContent(28, "since ");
                builder.AddContent(29, Hm(p.TimeIn));
                builder.AddContent(30, " on ");
                builder.AddContent(31, Date(p.DateWorked));
                builder.AddMarkupContent(32, " · ");
                builder.AddContent(33, p.HoursWorked.ToString("0.00"));
                builder.AddContent(34, " h");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n");
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "class", "btn btn-sm btn-light-danger");
                // ClockOut also reloads, so on success the employee drops off this card at the
                // next render.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClockOut(p)));
                builder.AddContent(39, "Clock out");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Punches over the range
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "col-12");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "card");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "card-header d-flex align-items-center justify-content-between flex-wrap gap-2");
        builder.OpenElement(46, "h3");
        builder.AddAttribute(47, "class", "card-title mb-0");
        builder.AddMarkupContent(48, "<i class=\"fa-solid fa-calendar-week me-2\"></i>Punches, ");
        builder.AddContent(49, Date(_from));
        builder.AddContent(50, " to ");
        builder.AddContent(51, Date(_to));
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "d-flex align-items-center gap-2");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "btn btn-sm btn-light");
        // The arrows move both ends of the range by seven days through ShiftWeek, so the window
        // stays seven days long.
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftWeek(-7)));
        builder.AddMarkupContent(58, "<i class=\"fa-solid fa-chevron-left\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "type", "date");
        builder.AddAttribute(62, "class", "form-control form-control-sm");
        builder.AddAttribute(63, "style", "width: 160px");
        // Not a two-way binder: the value is re-derived from _to on every render in the yyyy-MM-dd
        // form a date input expects, and OnEndDateChanged moves the whole range.
        builder.AddAttribute(64, "value", ToIso(_to));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEndDateChanged));
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "btn btn-sm btn-light");
        builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftWeek(7)));
        builder.AddMarkupContent(70, "<i class=\"fa-solid fa-chevron-right\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");
        builder.OpenElement(72, "select");
        builder.AddAttribute(73, "class", "form-select form-select-sm");
        builder.AddAttribute(74, "style", "width: 200px");
        // The binder parses the chosen option's value into an int. A change only re-renders, with
        // no Load, because Filtered narrows _punches in memory.
        builder.AddAttribute(75, "value", BindConverter.FormatValue(_filterEmployee, (CultureInfo?)null));
        builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => _filterEmployee = v, _filterEmployee, (CultureInfo?)null));
        // Names value as the attribute this element's onchange binder updates, so the renderer
        // treats the value the browser now holds as current.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(77, "option");
        builder.AddAttribute(78, "value", "0");
        builder.AddContent(79, "All employees");
        builder.CloseElement();
        foreach (var e in _employees)
        {
            builder.OpenElement(80, "option");
            builder.AddAttribute(81, "value", e.Id);
            builder.AddContent(82, e.FirstName);
            builder.AddContent(83, " ");
            builder.AddContent(84, e.LastName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\n");
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "card-body pt-2");
        // The status alert sits above the table and reflects the most recent action on any card.
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "alert " + _messageClass + " py-2 fs-7");
            builder.AddContent(90, _message);
            builder.CloseElement();
        }
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "table-responsive");
        builder.OpenElement(93, "table");
        builder.AddAttribute(94, "class", "table table-row-bordered align-middle fs-7 mb-0");
        builder.AddMarkupContent(95, "<thead><tr class=\"fw-bold text-muted\"><th>Employee</th><th>Date</th><th>In</th><th>Out</th><th class=\"text-end\">Hours</th><th class=\"text-end\">Tips</th><th></th></tr></thead>\n");
        builder.OpenElement(96, "tbody");
        // Filtered returns a lazy query, so it is run again here, for the empty check and for the
        // totals, each time over the current _punches.
        foreach (var p in Filtered())
        {
            // The edit row binds its inputs to the _edit fields rather than to p, so nothing
            // changes on the punch until Save. Hours stay as stored until the reload after saving.
            if (_editId == p.Id)
            {
                builder.OpenElement(97, "tr");
                builder.AddAttribute(98, "class", "bg-light-warning");
                builder.OpenElement(99, "td");
                builder.AddAttribute(100, "class", "fw-bold");
                builder.AddContent(101, p.EmployeeName);
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n");
                builder.OpenElement(103, "td");
                builder.AddContent(104, Date(p.DateWorked));
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n");
                builder.OpenElement(106, "td");
                builder.OpenElement(107, "input");
                builder.AddAttribute(108, "type", "time");
                builder.AddAttribute(109, "class", "form-control form-control-sm");
                // Time inputs exchange HH:mm:ss in invariant culture; the seconds are always 00
                // because ToInput keeps only hours and minutes.
                builder.AddAttribute(110, "value", BindConverter.FormatValue(_editIn, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this,
                    (TimeOnly? v) => _editIn = v, _editIn, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n");
                builder.OpenElement(113, "td");
                builder.OpenElement(114, "input");
                builder.AddAttribute(115, "type", "time");
                builder.AddAttribute(116, "class", "form-control form-control-sm");
                builder.AddAttribute(117, "value", BindConverter.FormatValue(_editOut, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(this,
                    (TimeOnly? v) => _editOut = v, _editOut, "HH:mm:ss", CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n");
                builder.OpenElement(120, "td");
                builder.AddAttribute(121, "class", "text-end text-muted");
                builder.AddContent(122, p.HoursWorked.ToString("0.00"));
                builder.CloseElement();
                builder.AddMarkupContent(123, "\n");
                builder.OpenElement(124, "td");
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "type", "number");
                builder.AddAttribute(127, "step", "0.01");
                builder.AddAttribute(128, "min", "0");
                builder.AddAttribute(129, "class", "form-control form-control-sm text-end");
                // Invariant culture keeps a dot as the decimal separator that number inputs
                // expect, whatever the page culture is.
                builder.AddAttribute(130, "value", BindConverter.FormatValue(_editTips, CultureInfo.InvariantCulture));
                builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this,
                    (double v) => _editTips = v, _editTips, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(132, "\n");
                builder.OpenElement(133, "td");
                builder.AddAttribute(134, "class", "text-end text-nowrap");
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "class", "btn btn-sm btn-primary");
                // SaveEdit sends the bound values for this punch's id and then reloads, which also
                // leaves edit mode.
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveEdit(p)));
                builder.AddContent(138, "Save");
                builder.CloseElement();
                builder.AddMarkupContent(139, "\n");
                builder.OpenElement(140, "button");
                builder.AddAttribute(141, "class", "btn btn-sm btn-light");
                // Cancel clears only the row id; the leftover _edit values are replaced by the
                // next BeginEdit.
                builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editId = 0; }));
                builder.AddContent(143, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(144, "tr");
                builder.OpenElement(145, "td");
                builder.AddAttribute(146, "class", "fw-bold");
                builder.AddContent(147, p.EmployeeName);
                builder.CloseElement();
                builder.AddMarkupContent(148, "\n");
                builder.OpenElement(149, "td");
                builder.AddContent(150, Date(p.DateWorked));
                builder.CloseElement();
                builder.AddMarkupContent(151, "\n");
                builder.OpenElement(152, "td");
                builder.AddContent(153, Hm(p.TimeIn));
                builder.CloseElement();
                builder.AddMarkupContent(154, "\n");
                builder.OpenElement(155, "td");
                // A TimeOut of 0 or less is treated as a punch still in progress and shown as
                // "open".
                builder.AddContent(156, p.TimeOut > 0 ? Hm(p.TimeOut) : "open");
                builder.CloseElement();
                builder.AddMarkupContent(157, "\n");
                builder.OpenElement(158, "td");
                builder.AddAttribute(159, "class", "text-end");
                builder.AddContent(160, p.HoursWorked.ToString("0.00"));
                builder.CloseElement();
                builder.AddMarkupContent(161, "\n");
                builder.OpenElement(162, "td");
                builder.AddAttribute(163, "class", "text-end");
                // Currency formatting follows the current culture, as do the tip totals in the
                // footer.
                builder.AddContent(164, p.Tips.ToString("C"));
                builder.CloseElement();
                builder.AddMarkupContent(165, "\n");
                builder.OpenElement(166, "td");
                builder.AddAttribute(167, "class", "text-end text-nowrap");
                builder.OpenElement(168, "button");
                builder.AddAttribute(169, "class", "btn btn-sm btn-light");
                builder.AddAttribute(170, "title", "Edit");
                builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(p)));
                builder.AddMarkupContent(172, "<i class=\"fa-solid fa-pen\"></i>");
                builder.CloseElement();
                // Delete takes two clicks: the trash icon sets _deleteId, and the next render
                // shows "Delete?" and "No" in its place. BeginEdit and Load both reset the pending
                // id.
                if (_deleteId == p.Id)
                {
                    builder.OpenElement(173, "button");
                    builder.AddAttribute(174, "class", "btn btn-sm btn-danger");
                    builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(p)));
                    builder.AddContent(176, "Delete?");
                    builder.CloseElement();
                    builder.AddMarkupContent(177, "\n");
                    builder.OpenElement(178, "button");
                    builder.AddAttribute(179, "class", "btn btn-sm btn-light");
                    builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteId = 0; }));
                    builder.AddContent(181, "No");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(182, "button");
                    builder.AddAttribute(183, "class", "btn btn-sm btn-light-danger");
                    builder.AddAttribute(184, "title", "Delete");
                    builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteId = p.Id; }));
                    builder.AddMarkupContent(186, "<i class=\"fa-solid fa-trash\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // The placeholder row spans all seven columns when the filter leaves nothing to show.
        if (!Filtered().Any())
            builder.AddMarkupContent(187, "<tr><td colspan=\"7\" class=\"text-muted text-center py-4\">No punches in this range.</td></tr>");
        builder.CloseElement();

        // Materialised once so both sums read the same rows; e.g. rows of 7.50 h and 8.25 h give a
        // 15.75 total.
        var shown = Filtered().ToList();
        if (shown.Count > 0)
        {
            builder.OpenElement(188, "tfoot");
            builder.OpenElement(189, "tr");
            builder.AddAttribute(190, "class", "fw-bold");
            builder.AddMarkupContent(191, "<td colspan=\"4\">Total</td>\n");
            builder.OpenElement(192, "td");
            builder.AddAttribute(193, "class", "text-end");
            builder.AddContent(194, shown.Sum(x => x.HoursWorked).ToString("0.00"));
            builder.CloseElement();
            builder.AddMarkupContent(195, "\n");
            builder.OpenElement(196, "td");
            builder.AddAttribute(197, "class", "text-end");
            builder.AddContent(198, shown.Sum(x => x.Tips).ToString("C"));
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n<td></td>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Add a punch
        builder.AddMarkupContent(200, "\n\n<div class=\"separator my-4\"></div>\n\n");
        builder.AddMarkupContent(201, "<div class=\"fw-bold fs-7 mb-2\">Add a punch</div>\n");
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "row g-2 align-items-end");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "col-md-3");
        builder.AddMarkupContent(206, "<label class=\"form-label fs-8 mb-0\">Employee</label>\n");
        builder.OpenElement(207, "select");
        builder.AddAttribute(208, "class", "form-select form-select-sm");
        // The employee list is the same one used by the filter; value 0 is the "Choose…"
        // placeholder.
        builder.AddAttribute(209, "value", BindConverter.FormatValue(_addEmployee, (CultureInfo?)null));
        builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => _addEmployee = v, _addEmployee, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(211, "option");
        builder.AddAttribute(212, "value", "0");
        builder.AddMarkupContent(213, "Choose…");
        builder.CloseElement();
        foreach (var e in _employees)
        {
            builder.OpenElement(214, "option");
            builder.AddAttribute(215, "value", e.Id);
            builder.AddContent(216, e.FirstName);
            builder.AddContent(217, " ");
            builder.AddContent(218, e.LastName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(219, "\n");
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "col-md-2");
        builder.AddMarkupContent(222, "<label class=\"form-label fs-8 mb-0\">Date</label>\n");
        builder.OpenElement(223, "input");
        builder.AddAttribute(224, "type", "date");
        builder.AddAttribute(225, "class", "form-control form-control-sm");
        // Date inputs exchange yyyy-MM-dd; Add turns the DateTime into a yyyyMMdd int with
        // FromDate.
        builder.AddAttribute(226, "value", BindConverter.FormatValue(_addDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this,
            (DateTime v) => _addDate = v, _addDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(228, "\n");
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "col-md-2");
        builder.AddMarkupContent(231, "<label class=\"form-label fs-8 mb-0\">In</label>\n");
        builder.OpenElement(232, "input");
        builder.AddAttribute(233, "type", "time");
        builder.AddAttribute(234, "class", "form-control form-control-sm");
        builder.AddAttribute(235, "value", BindConverter.FormatValue(_addIn, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(236, "onchange", EventCallback.Factory.CreateBinder(this,
            (TimeOnly? v) => _addIn = v, _addIn, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(237, "\n");
        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "col-md-2");
        // A blank out time reaches the engine as 0 through FromInput, the same value this page
        // displays as "open".
        builder.AddMarkupContent(240, "<label class=\"form-label fs-8 mb-0\">Out (blank = still open)</label>\n");
        builder.OpenElement(241, "input");
        builder.AddAttribute(242, "type", "time");
        builder.AddAttribute(243, "class", "form-control form-control-sm");
        builder.AddAttribute(244, "value", BindConverter.FormatValue(_addOut, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(245, "onchange", EventCallback.Factory.CreateBinder(this,
            (TimeOnly? v) => _addOut = v, _addOut, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(246, "\n");
        builder.OpenElement(247, "div");
        builder.AddAttribute(248, "class", "col-md-1");
        builder.AddMarkupContent(249, "<label class=\"form-label fs-8 mb-0\">Tips</label>\n");
        builder.OpenElement(250, "input");
        builder.AddAttribute(251, "type", "number");
        builder.AddAttribute(252, "step", "0.01");
        builder.AddAttribute(253, "min", "0");
        builder.AddAttribute(254, "class", "form-control form-control-sm");
        builder.AddAttribute(255, "value", BindConverter.FormatValue(_addTips, CultureInfo.InvariantCulture));
        builder.AddAttribute(256, "onchange", EventCallback.Factory.CreateBinder(this,
            (double v) => _addTips = v, _addTips, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(257, "\n");
        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "col-md-2");
        builder.OpenElement(260, "button");
        builder.AddAttribute(261, "class", "btn btn-sm btn-primary w-100");
        // Add reads all the _add fields at click time; they are updated by each input's onchange
        // binder before that.
        builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(263, "Add punch");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Trail of changes
        builder.OpenElement(264, "div");
        builder.AddAttribute(265, "class", "col-12");
        builder.OpenElement(266, "div");
        builder.AddAttribute(267, "class", "card");
        builder.AddMarkupContent(268, "<div class=\"card-header\"><h3 class=\"card-title mb-0\"><i class=\"fa-solid fa-clipboard-list me-2\"></i>Changes this range</h3></div>\n");
        builder.OpenElement(269, "div");
        builder.AddAttribute(270, "class", "card-body py-3");
        // The trail covers the same _from to _to range as the punches and is reloaded with them.
        if (_changes.Count == 0)
        {
            builder.AddMarkupContent(271, "<div class=\"text-muted\">No punch was edited, added or deleted in this range.</div>");
        }
        else
        {
            builder.OpenElement(272, "div");
            builder.AddAttribute(273, "class", "table-responsive");
            builder.OpenElement(274, "table");
            builder.AddAttribute(275, "class", "table table-row-bordered align-middle fs-8 mb-0");
            builder.AddMarkupContent(276, "<thead><tr class=\"fw-bold text-muted\"><th>When</th><th>By</th><th>Employee</th><th>Day</th><th>Change</th><th>Was</th><th>Now</th></tr></thead>\n");
            builder.OpenElement(277, "tbody");
            foreach (var c in _changes)
            {
                builder.OpenElement(278, "tr");
                builder.OpenElement(279, "td");
                builder.AddContent(280, Stamp(c.ChangedAt));
                builder.CloseElement();
                builder.AddMarkupContent(281, "\n");
                builder.OpenElement(282, "td");
                builder.AddContent(283, c.ChangedByName);
                builder.CloseElement();
                builder.AddMarkupContent(284, "\n");
                builder.OpenElement(285, "td");
                builder.AddContent(286, c.EmployeeName);
                builder.CloseElement();
                builder.AddMarkupContent(287, "\n");
                builder.OpenElement(288, "td");
                builder.AddContent(289, Date(c.BusinessDate));
                builder.CloseElement();
                builder.AddMarkupContent(290, "\n");
                builder.OpenElement(291, "td");
                builder.OpenElement(292, "span");
                // The badge colour depends on the change type: "delete" is danger, "add" is
                // success, and any other type is warning.
                builder.AddAttribute(293, "class", "badge badge-light-" +
                    (c.ChangeType == "delete" ? "danger" : c.ChangeType == "add" ? "success" : "warning"));
                builder.AddContent(294, c.ChangeType);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(295, "\n");
                builder.OpenElement(296, "td");
                // An add has no earlier values, so "Was" shows a dash; otherwise it shows old in,
                // old out (or "open" when 0) and old tips.
                builder.AddContent(297, c.ChangeType == "add"
                    ? "—"
                    : $"{Hm(c.OldTimeIn)} – {(c.OldTimeOut > 0 ? Hm(c.OldTimeOut) : "open")} · {c.OldTips:C}");
                builder.CloseElement();
                builder.AddMarkupContent(298, "\n");
                builder.OpenElement(299, "td");
                // Mirrors the "Was" column: a delete has no later values, so "Now" shows a dash.
                builder.AddContent(300, c.ChangeType == "delete"
                    ? "—"
                    : $"{Hm(c.NewTimeIn)} – {(c.NewTimeOut > 0 ? Hm(c.NewTimeOut) : "open")} · {c.NewTips:C}");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Any exception from engine start-up is caught and ignored, and the security check then runs
    /// regardless. When the check fails, the method returns before loading, leaving every list
    /// empty.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();
        try { await Engine.InitializeAsync(); } catch { }
        // Level 6 is the threshold the lock message names; below it nothing else is read from the
        // engine.
        _isManager = Engine.HasSecurityLevel(6);
        if (!_isManager) return;

        _employees = Engine.GetEmployees();
        // The range ends on the engine's business date and starts six days earlier, giving seven
        // inclusive days. AddDays goes through DateTime, so an early day of a month reaches back
        // into the previous month correctly.
        _to = Engine.GetBusinessDate();
        _from = AddDays(_to, -6);
        // The add form's date defaults to the end of the range rather than the system date.
        _addDate = ToDate(_to);
        Load();
    }

    /// <summary>
    /// Issues one GetTimePunches call per day, seven for a full range. The loop steps with AddDays
    /// rather than d + 1, because adding one to a yyyyMMdd int past a month's last day would yield
    /// a non-existent date.
    /// </summary>
    private void Load()
    {
        _punches = new List<InteropTimePunchInfo>();
        for (int d = _from; d <= _to; d = AddDays(d, 1))
            _punches.AddRange(Engine.GetTimePunches(d));
        _punches = _punches.OrderBy(p => p.DateWorked).ThenBy(p => p.EmployeeName)
            .ThenBy(p => p.TimeIn).ToList();

        // Clocked in right now: every open punch in the file, whatever the week.
        _open = _punches.Where(p => p.IsOpen).ToList();
        // Covers employees whose open punch lies outside the loaded days. An employee already in
        // _open is skipped, so the per-employee lookup adds at most one punch each.
        foreach (var e in _employees)
        {
            if (_open.Any(o => o.EmployeeId == e.Id)) continue;
            var open = Engine.GetOpenPunch(e.Id);
            if (open is { } p)
            {
                // The name is built from the employee list and trimmed, so an empty last name
                // leaves no trailing space.
                p.EmployeeName = (e.FirstName + " " + e.LastName).Trim();
                _open.Add(p);
            }
        }

        // The change trail is read for the same inclusive range as the punches.
        _changes = Engine.GetTimePunchChanges(_from, _to);
        // Reloading ends any edit or pending delete, so a row never stays in edit mode against
        // data that has just been replaced.
        _editId = 0; _deleteId = 0;
    }

    /// <summary>
    /// With no filter the list itself is returned; otherwise a deferred Where runs each time the
    /// result is enumerated.
    /// </summary>
    private IEnumerable<InteropTimePunchInfo> Filtered() => _filterEmployee == 0
        ? _punches
        : _punches.Where(p => p.EmployeeId == _filterEmployee);

    /// <summary>
    /// Both ends move by the same amount, so the range stays seven days long; month and year
    /// boundaries are handled by AddDays.
    /// </summary>
    private void ShiftWeek(int days)
    {
        _from = AddDays(_from, days);
        _to = AddDays(_to, days);
        Load();
    }

    /// <summary>
    /// The date input sends yyyy-MM-dd, which DateTime.TryParse accepts. A cleared or unparseable
    /// value fails the parse and leaves the range and data as they were, with no reload.
    /// </summary>
    private void OnEndDateChanged(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var d))
        {
            // The chosen date becomes the end of the range, and the start is recomputed six days
            // earlier, as at initialisation.
            _to = FromDate(d);
            _from = AddDays(_to, -6);
            Load();
        }
    }

    /// <summary>
    /// The engine's boolean result decides between a success message and the engine's last error
    /// text; Load runs either way so the page shows the engine's current state.
    /// </summary>
    private void ClockOut(InteropTimePunchInfo p)
    {
        if (Engine.ClockOut(p.EmployeeId, 0)) Say($"{p.EmployeeName} clocked out.", "alert-success");
        else Say(Engine.GetLastError(), "alert-danger");
        Load();
    }

    /// <summary>
    /// Switching a row into edit mode also cancels any pending delete, and copies the punch's
    /// values into the bound _edit fields.
    /// </summary>
    private void BeginEdit(InteropTimePunchInfo p)
    {
        _editId = p.Id;
        _deleteId = 0;
        _editIn = ToInput(p.TimeIn);
        // An open punch (TimeOut 0) gets a blank out input; saving it blank sends 0 again.
        _editOut = p.TimeOut > 0 ? ToInput(p.TimeOut) : null;
        _editTips = p.Tips;
    }

    /// <summary>
    /// Times go back through FromInput, which drops seconds: a stored 143015 comes back from
    /// ToInput as 14:30 and is saved as 143000.
    /// </summary>
    private void SaveEdit(InteropTimePunchInfo p)
    {
        if (Engine.EditTimePunch(p.Id, FromInput(_editIn), FromInput(_editOut), _editTips))
            Say($"Punch for {p.EmployeeName} on {Date(p.DateWorked)} updated.", "alert-success");
        else Say(Engine.GetLastError(), "alert-danger");
        Load();
    }

    /// <summary>
    /// Reached only from the "Delete?" confirm button; the punch id is the only value sent to the
    /// engine.
    /// </summary>
    private void Delete(InteropTimePunchInfo p)
    {
        if (Engine.DeleteTimePunch(p.Id))
            Say($"Punch for {p.EmployeeName} on {Date(p.DateWorked)} deleted.", "alert-warning");
        else Say(Engine.GetLastError(), "alert-danger");
        Load();
    }

    /// <summary>
    /// Success is a positive result from AddTimePunch. On success the times and tips are cleared,
    /// but the employee and date stay for the next entry; on failure every field keeps its value.
    /// </summary>
    private void Add()
    {
        if (Engine.AddTimePunch(_addEmployee, FromDate(_addDate),
                FromInput(_addIn), FromInput(_addOut), _addTips) > 0)
        {
            Say("Punch added.", "alert-success");
            _addIn = null; _addOut = null; _addTips = 0;
        }
        else Say(Engine.GetLastError(), "alert-danger");
        Load();
    }

    /// <summary>
    /// The CSS class is one of the Bootstrap alert variants, used as the modifier on the status
    /// alert.
    /// </summary>
    private void Say(string text, string cls) { _message = text; _messageClass = cls; }

    // Punch times are stored as HHmmss ints and dates as yyyyMMdd ints; travel between
    // those and the inputs' time and date types.

    private static string Hm(int t) =>
        t <= 0 ? "--:--"
               : new DateTime(2000, 1, 1, Math.Min(t / 10000 % 100, 23),
                   Math.Min(t / 100 % 100, 59), 0).ToString("h:mm tt");

    /// <summary>
    /// Splits an HHmmss int: 143015 gives hour 14 and minute 30, and seconds are dropped. Hours
    /// above 23 and minutes above 59 are capped, as in Hm, so an out-of-range int still yields a
    /// valid TimeOnly; 0 or less gives null.
    /// </summary>
    private static TimeOnly? ToInput(int t) => t <= 0 ? null
        : new TimeOnly(Math.Min(t / 10000 % 100, 23), Math.Min(t / 100 % 100, 59));

    /// <summary>
    /// The inverse for the inputs: 14:30 gives 143000, and null gives 0.
    /// </summary>
    private static int FromInput(TimeOnly? t) => t == null ? 0
        : t.Value.Hour * 10000 + t.Value.Minute * 100;

    /// <summary>
    /// Splits yyyyMMdd into year, month and day; the int must form a real date, or the DateTime
    /// constructor throws, so callers guard 0 where it can occur.
    /// </summary>
    private static DateTime ToDate(int d) => new(d / 10000, d / 100 % 100, d % 100);
    private static int FromDate(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;
    /// <summary>
    /// Round-trips through DateTime so that adding days rolls over month and year ends instead of
    /// producing a day such as 32.
    /// </summary>
    private static int AddDays(int d, int n) => FromDate(ToDate(d).AddDays(n));

    /// <summary>
    /// Short weekday and month/day in the current culture; 0 or less yields an empty string instead
    /// of reaching ToDate.
    /// </summary>
    private static string Date(int d) => d <= 0 ? "" : ToDate(d).ToString("ddd M/d");
    /// <summary>
    /// The value form a date input expects. Unlike Date it has no guard, so it is only called on a
    /// range that has been set.
    /// </summary>
    private static string ToIso(int d) => ToDate(d).ToString("yyyy-MM-dd");

    /// <summary>
    /// Treats the value as Unix seconds, converts it to the machine's local time and shows
    /// month/day and clock time; 0 or less yields an empty string.
    /// </summary>
    private static string Stamp(int s) =>
        s <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(s).ToLocalTime().ToString("M/d h:mm tt");
}
