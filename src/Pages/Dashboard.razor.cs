/*
 * Clears the shared page header's title and buttons on start, then loads the engine's dashboard
 * summary once.
 */
using Microsoft.AspNetCore.Components;
using GarmeTo.POS.Services.UI;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The business day at a glance: tickets, sales and payments so far.
/// </summary>
public partial class Dashboard : ComponentBase
{
    [Inject] private PageHeaderService PageHeaderService { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    private InteropDashboardSummary? summary;

    protected override void OnInitialized()
    {
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();
        LoadData();
    }

    private void LoadData() => summary = Engine.GetDashboardSummary();

    /// <summary>
    /// Reads d as a yyyyMMdd number and gives MM/dd/yyyy, zero-padding month and day; zero or less
    /// shows a dash.
    /// </summary>
    private static string FormatDate(int d) => d > 0 ? $"{d / 100 % 100:D2}/{d % 100:D2}/{d / 10000}" : "—";
}
