/*
 * Loads the pay types once and the recent payments from the engine on start, then turns each
 * payment's ticket id, pay type and Unix timestamp into a ticket number, a pay type name and a
 * local time.
 */
using Microsoft.AspNetCore.Components;
using GarmeTo.POS.Services.UI;
using GarmeTo.POS.Services.Interop;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The most recent payments taken on the till, newest first, refunds included.
/// </summary>
public partial class Payments : ComponentBase
{
    [Inject] private PageHeaderService PageHeaderService { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    private List<InteropPaymentInfo> payments = new();
    private List<InteropPayTypeInfo> payTypes = new();

    protected override void OnInitialized()
    {
        PageHeaderService.Title = "";
        PageHeaderService.ClearButtons();
        payTypes = Engine.GetPayTypes();
        LoadData();
    }

    private void LoadData() => payments = Engine.GetRecentPayments();

    private readonly Dictionary<int, int> ticketNumbers = new();

    /// <summary>
    /// Caches one engine lookup per ticket id; when the engine has no such ticket, the id itself
    /// stands in and is cached too.
    /// </summary>
    private int TicketNumber(int ticketId)
    {
        if (!ticketNumbers.TryGetValue(ticketId, out var number))
            ticketNumbers[ticketId] = number = Engine.GetTicket(ticketId)?.TicketNumber ?? ticketId;
        return number;
    }

    /// <summary>
    /// Trailing NUL characters are cut; an unmatched type or an empty description gives "Pay type
    /// N".
    /// </summary>
    private string PayTypeName(int payType) =>
        payTypes.FirstOrDefault(t => t.PayType == payType).Description?.TrimEnd('\0') is { Length: > 0 } name ? name : $"Pay type {payType}";

    /// <summary>
    /// stamp is Unix seconds, shown in local time; zero or less shows a dash.
    /// </summary>
    private static string FormatStamp(int stamp) =>
        stamp > 0 ? DateTimeOffset.FromUnixTimeSeconds(stamp).ToLocalTime().ToString("MM/dd HH:mm") : "—";
}
