using System.Text.Json;
using GarmeTo.POS.Services;

namespace GarmeTo.POS.Services.Payments
{
    /// <summary>
    /// End-of-day settlement result from the Pax device.
    /// </summary>
    public sealed record SettlementResult(bool Ok, bool Settled, double Amount, string BatchNo, string Message);
}
