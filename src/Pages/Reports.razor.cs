/*
 * Backs a daily sales report page by loading all figures for one business date from the engine,
 * which supplies that date as a packed integer on startup. On init it clears the page header and
 * loads the summary, payment breakdown, group sales and hourly sales. Day navigation shifts the
 * date and reloads everything. Printing is left to the browser.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using GarmeTo.POS.Services.UI;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Pages;

public partial class Reports : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; }= null!;
    [Inject] private PageHeaderService PageHeaderService { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    /// <summary>
    /// Packed as year*10000 + month*100 + day.
    /// </summary>
    private int reportDate = 0;
    private InteropDailySummary? summary;
    private List<InteropPaymentBreakdownInfo> payments = new();
    private List<InteropSalesByGroupInfo> salesByGroup = new();
    private List<InteropSalesByHourInfo> salesByHour = new();
    private double totalPayments;
    private double totalGroupSales;
    private double maxHourlySales;

    protected override void OnInitialized()
    {
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();
        reportDate = Engine.GetBusinessDate();
        LoadData();
    }

    private void LoadData()
    {
        summary = Engine.EodGetDailySummary(reportDate);
        payments = Engine.GetPaymentBreakdown(reportDate);
        salesByGroup = Engine.GetSalesByGroup(reportDate);
        salesByHour = Engine.GetSalesByHour(reportDate);
        totalPayments = payments.Sum(p => p.Total);
        totalGroupSales = salesByGroup.Sum(g => g.TotalSales);
        // Max throws on an empty sequence, so zero is used when no hourly rows exist.
        maxHourlySales = salesByHour.Count > 0 ? salesByHour.Max(h => h.TotalSales) : 0;
    }

    private void PrevDay()
    {
        reportDate = AdjustDate(reportDate, -1);
        LoadData();
    }

    private void NextDay()
    {
        reportDate = AdjustDate(reportDate, 1);
        LoadData();
    }

    private async Task PrintReport()
    {
        await JS.InvokeVoidAsync("window.print");
    }

    /// <summary>
    /// Unpacks the integer and lets DateTime roll over month and year ends before repacking; a
    /// value that is not a valid date, such as 0, makes the constructor throw.
    /// </summary>
    private static int AdjustDate(int date, int days)
    {
        int y = date / 10000;
        int m = (date / 100) % 100;
        int d = date % 100;
        var dt = new DateTime(y, m, d).AddDays(days);
        return dt.Year * 10000 + dt.Month * 100 + dt.Day;
    }

    private static string FormatDate(int d)
    {
        // Non-positive dates show a dash instead of a parsed date.
        if (d <= 0) return "—";
        int y = d / 10000, m = (d / 100) % 100, day = d % 100;
        return $"{m:D2}/{day:D2}/{y}";
    }

    private static string FormatHour(int h)
    {
        string ampm = h < 12 ? "AM" : "PM";
        // Hour 0 shows as 12 AM, 12 stays 12 PM, and 13 to 23 become 1 to 11 PM.
        int displayHour = h == 0 ? 12 : (h > 12 ? h - 12 : h);
        return $"{displayHour}:00 {ampm}";
    }
}
