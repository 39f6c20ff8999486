/*
 * Shows a day's GarmeTo figures from the POS engine as a read-only card of tabbed tables, with
 * entries made on the Cash Drawer screen. Startup initializes the engine, picks the engine's
 * business date, builds the tab list and loads that date. Every load turns the selected date into
 * an integer key and asks the engine to refresh from sales, then to compute the lines. The render
 * pass groups `_lines` by line type into tabs and shows only the active tab's rows. `_editValues`
 * is kept index-aligned with `_lines` so that per-line saves write the value for the matching
 * line.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarmeTo.POS.Shared;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Pages
{
    /// <summary>
    /// Routed page that builds its markup in code rather than in Razor markup, on top of the shared
    /// main layout base.
    /// </summary>
    [Route("/GarmeTo")]
    public class GarmeToPage : CosmicMainLayoutPageComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private PosEngine Engine { get; set; } = default!;

        /// <summary>
        /// Bound to the date input; it is replaced by the engine's business date during
        /// initialization.
        /// </summary>
        private DateTime _selectedDate = DateTime.Today;
        /// <summary>
        /// Computed lines for the selected date with types 0 and 999 filtered out; tabs and table
        /// rows are both derived from this list on each render.
        /// </summary>
        private List<InteropGarmeToComputedInfo> _lines = [];
        /// <summary>
        /// Parallel to `_lines`: index i holds the amount for `_lines[i]`, so both lists must be
        /// rebuilt together.
        /// </summary>
        private List<double> _editValues = [];
        private bool _dirty = false;
        private string? _statusMessage;
        private string _statusClass = "alert-info";

        // Section filter state
        private List<SectDef> _sections = [];
        /// <summary>
        /// Type 5 is the first tab, so it is selected on entry; if the day has no type-5 lines, no
        /// tab shows as active and no table is drawn until a tab is clicked.
        /// </summary>
        private int _activeSection = 5; // Gross Sales

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");

            // Header: date selection and navigation
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header border-0 pt-6");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-title d-flex align-items-center gap-3");
            builder.AddMarkupContent(6, "<i class=\"fa-solid fa-cash-register text-primary\"></i>");
            builder.AddMarkupContent(7, "<span class=\"fw-bold fs-5\">GarmeTo</span>");
            builder.AddMarkupContent(8, "<label class=\"fw-bold fs-7 ms-3\">Date:</label>");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "date");
            builder.AddAttribute(11, "class", "form-control form-control-solid w-200px");
            builder.AddAttribute(12, "value", BindConverter.FormatValue(_selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // The binder parses the input as yyyy-MM-dd in the invariant culture and only updates
            // `_selectedDate`; data is reloaded only when Go is clicked.
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _selectedDate = value, _selectedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Tells the renderer that this onchange handler updates the `value` attribute, so the
            // browser's edited value is not overwritten during the next diff.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoDate));
            builder.AddMarkupContent(18, "<i class=\"fa-solid fa-arrow-right me-1\"></i> Go");
            builder.CloseElement();
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "btn btn-sm btn-light-primary");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadToday));
            builder.AddContent(23, "Today");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "card-toolbar d-flex gap-2 align-items-center");
            builder.AddMarkupContent(27, "<span class=\"text-muted fs-7\">Entries are made on the Cash Drawer screen.</span>");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn btn-sm btn-light-primary");
            // A relative path, resolved against the app's base URI.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("CashDrawer")));
            builder.AddMarkupContent(31, "<i class=\"fa-solid fa-vault me-1\"></i> Cash Drawer");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Section tabs, only those with lines
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "card-body pt-0 pb-0");
            builder.OpenElement(35, "ul");
            builder.AddAttribute(36, "class", "nav nav-tabs nav-line-tabs fs-7 fw-bold");
            // Sequence numbers repeat on each iteration, which is how the render tree expects
            // repeated sibling elements to be emitted from a loop.
            foreach (var section in _sections)
            {
                int count = _lines.Count(l => (int)l.Type == section.Type);
                // Sections with no lines for this date get no tab, so the tab strip changes with
                // the loaded day.
                if (count != 0)
                {
                    builder.OpenElement(37, "li");
                    builder.AddAttribute(38, "class", "nav-item");
                    builder.OpenElement(39, "a");
                    builder.AddAttribute(40, "class", "nav-link " + (section.Type == _activeSection ? "active" : ""));
                    builder.AddAttribute(41, "href", "javascript:void(0)");
                    // foreach gives each iteration its own `section` variable, so each tab's
                    // lambda captures its own type; the click triggers a re-render that filters
                    // the table to that type.
                    builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _activeSection = section.Type; }));
                    builder.AddContent(43, section.Description);
                    builder.AddContent(44, " ");
                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "badge badge-light ms-1");
                    builder.AddContent(47, count);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // Lines of the active section
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "card-body pt-3");
            // Materialized once so that `Any()` and the row loop do not evaluate the filter twice.
            var visibleLines = _lines.Where(l => (int)l.Type == _activeSection).ToList();
            if (visibleLines.Any())
            {
                builder.OpenElement(51, "table");
                builder.AddAttribute(52, "class", "table table-row-dashed gs-0 gy-2 fs-7 mb-0");
                builder.AddMarkupContent(53, "<thead><tr class=\"text-muted fw-bold\"><th>Description</th><th class=\"text-end\" style=\"width:150px\">Amount</th></tr></thead>");
                builder.OpenElement(54, "tbody");
                foreach (var line in visibleLines)
                {
                    // Formula and total lines get a shaded row; only totals get a bold
                    // description.
                    bool emphasized = line.IsFormula || line.IsTotal != 0;
                    builder.OpenElement(55, "tr");
                    builder.AddAttribute(56, "class", emphasized ? "bg-light" : "");
                    builder.OpenElement(57, "td");
                    builder.AddAttribute(58, "class", line.IsTotal != 0 ? "fw-bold" : "");
                    builder.AddAttribute(59, "title", "Line " + ((int)line.CashLine).ToString());
                    builder.AddContent(60, line.Description);
                    builder.CloseElement();
                    builder.OpenElement(62, "td");
                    builder.AddAttribute(63, "class", "text-end");
                    builder.OpenElement(64, "span");
                    // Negative amounts are shown in red; "C" formats using the current culture's
                    // currency settings.
                    builder.AddAttribute(65, "class", (emphasized ? "fw-bold" : "") + " " + (line.ComputedValue < 0d ? "text-danger" : ""));
                    builder.AddContent(66, line.ComputedValue.ToString("C"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(_statusMessage))
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "alert " + _statusClass + " mt-3 py-2");
                builder.AddContent(69, _statusMessage);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The order matters: the engine is initialized before its business date is read, and
        /// `_sections` is filled before `GoDate` so the first render has tabs to group by.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await SetPageHeader("GarmeTo");

            // Initialize engine; failures are ignored
            try { await Engine.InitializeAsync(); } catch { }

            // Overrides the `DateTime.Today` default with the engine's business date.
            _selectedDate = Engine.GetBusinessDateAsDate();

            // Section tabs by line type
            _sections =
            [
                new(5,  "Gross Sales"),
                new(10, "Discounts/Promo"),
                new(11, "Taxes/Misc"),
                new(12, "Paid Outs"),
                new(13, "Paid Ins"),
                new(15, "Total Revenue"),
                new(20, "Deposits"),
                new(25, "Over/Short"),
                new(37, "Payments"),
                new(39, "Occasions"),
                new(40, "Memo"),
                new(41, "Delivery"),
                new(44, "Coupon $"),
                new(45, "Disc Count"),
                new(46, "Menu Disc $"),
                new(47, "Menu Disc #"),
                new(50, "Flash"),
                new(55, "Food Cost"),
                new(60, "Ending Inv"),
                new(70, "Projections"),
            ];

            // Auto-load the business date on entry
            GoDate();
        }

        /// <summary>
        /// Resets the picker to the engine's business date and reloads, discarding any date typed
        /// into the input.
        /// </summary>
        private void LoadToday()
        {
            _selectedDate = Engine.GetBusinessDateAsDate();
            GoDate();
        }

        private void GoDate()
        {
            // The date is encoded as a yyyyMMdd integer: month 3 and day 7 contribute 300 + 7, so
            // the digits read year, month, day.
            int dateKey = _selectedDate.Year * 10000 + _selectedDate.Month * 100 + _selectedDate.Day;

            // Refresh the garmeto from sales
            Engine.RefreshGarmeToFromSales(dateKey);

            // Types 0 and 999 are excluded here and after each single save, so neither appears in
            // tabs or counts.
            _lines = Engine.GetGarmeToComputed(dateKey)
                .Where(l => (int)l.Type != 0 && (int)l.Type != 999)
                .ToList();

            // Reset from the freshly computed values so that indices line up with the new
            // `_lines`.
            _editValues = _lines.Select(l => l.ComputedValue).ToList();
            _dirty = false;

            // Show any errors from the last engine call
            string? lastError = Engine.GetLastError();
            // The engine error is appended only if it is non-empty and shorter than 500
            // characters; otherwise the message shows only the line count with the info style,
            // such as "12 lines for MM/dd/yyyy".
            bool showError = !string.IsNullOrEmpty(lastError) && lastError.Length < 500;
            _statusMessage = $"{_lines.Count} lines for {_selectedDate:MM/dd/yyyy}{(showError ? " - " + lastError : "")}";
            _statusClass = showError ? "alert-warning" : "alert-info";
        }

        /// <summary>
        /// `index` must be a valid position in `_lines`. Input that does not parse as a double is
        /// ignored with no save. After a successful save, the whole list is recomputed so that
        /// formula and total lines reflect the new value.
        /// </summary>
        private void OnValueChanged(int index, ChangeEventArgs e)
        {
            if (double.TryParse(e.Value?.ToString(), out double val))
            {
                _editValues[index] = val;
                _dirty = true;

                var line = _lines[index];
                int dateKey = _selectedDate.Year * 10000 + _selectedDate.Month * 100 + _selectedDate.Day;

                // Save the single entry
                Engine.SaveGarmeToEntry(dateKey, line.CashLine, line.CashCode, val, line.Parent, line.Sequence);

                // Reloads without calling `RefreshGarmeToFromSales`, so only the saved entry and
                // its dependent computations change.
                var all = Engine.GetGarmeToComputed(dateKey)
                    .Where(l => (int)l.Type != 0 && (int)l.Type != 999).ToList();
                _lines = all;
                _editValues = _lines.Select(l => l.ComputedValue).ToList();
            }
        }

        /// <summary>
        /// Writes `_editValues[i]` for every non-formula line with that line's keys; formula lines
        /// are skipped because their values come from computation.
        /// </summary>
        private void SaveAll()
        {
            int dateKey = _selectedDate.Year * 10000 + _selectedDate.Month * 100 + _selectedDate.Day;
            for (int i = 0; i < _lines.Count; i++)
            {
                if (!_lines[i].IsFormula)
                    Engine.SaveGarmeToEntry(dateKey, _lines[i].CashLine, _lines[i].CashCode,
                        _editValues[i], _lines[i].Parent, _lines[i].Sequence);
            }
            _dirty = false;
            _statusMessage = "Garmeto saved.";
            _statusClass = "alert-success";
        }

        /// <summary>
        /// Maps a numeric line type to its tab label; `Type` is compared against each line's `Type`
        /// cast to int.
        /// </summary>
        private record SectDef(int Type, string Description);
    }
}
