/*
 * Routes each card-terminal call to either the Valor client or the Stripe client, re-checking
 * Valor's IsConfigured on every access rather than once at construction. Every property and method
 * forwards to whichever client is active at that moment. Only ChargeAsync adds behaviour of its
 * own: it logs why Valor is skipped. When Valor settings are partly present, it returns a
 * non-charging result naming the missing setting instead of charging through Stripe.
 */
using GarmeTo.POS.Services.Data;
using GarmeTo.POS.Services.Peripherals;

namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// Picks the processor for a swiped/tapped card charge: Valor when it is
/// configured on this register, otherwise Stripe.
/// </summary>
public sealed class CardTerminalRouter : ICardTerminal
{
    private readonly ValorConnectClient _valor;
    private readonly StripeTerminalClient _stripe;
    public CardTerminalRouter(ValorConnectClient valor, StripeTerminalClient stripe)
    { _valor = valor; _stripe = stripe; }

    /// <summary>
    /// Re-evaluated on every access, so a pre-auth and its later completion, or a charge and its
    /// void, reach different clients if Valor's configuration changes between the calls.
    /// </summary>
    private ICardTerminal Active => _valor.IsConfigured ? _valor : _stripe;

    public bool IsConfigured => Active.IsConfigured;
    public bool PricesOnTerminal => Active.PricesOnTerminal;
    public bool SupportsVoidRefund => Active.SupportsVoidRefund;

    public bool BatchClosed(string terminalId, string batchNo) =>
        Active.BatchClosed(terminalId, batchNo);

    public Task<CardChargeResult> ChargeAsync(double amount, int ticketId, bool askTip,
        Action<string> onStatus, CancellationToken ct, bool debit = false, double tip = 0)
    {
        // Log why Valor is not used before routing.
        if (!_valor.IsConfigured)
        {
            // The log's last phrase follows the HasSettings branch below: partial Valor settings
            // end in the error result, and no Valor settings at all continue to Stripe.
            TillLog.Write("card", $"Valor not configured ({_valor.MissingSetting()}; {_valor.LastProblem ?? "no earlier problem"}); " +
                $"{(_valor.HasSettings ? "settings partly present" : "no Valor settings")}; falling back to " +
                $"{(_valor.HasSettings ? "an error" : "the Back Office reader path")}");
            // Valor partly set up: say what is missing instead of falling back.
            if (_valor.HasSettings)
                return Task.FromResult(new CardChargeResult(false, 0, 0, "", "", "",
                    "The Valor terminal is not set up on this register: " + _valor.MissingSetting() +
                    " is missing. Open Register Setup → card terminal."));
        }
        // Reached when Valor is configured, or when it has no settings at all; in the second case
        // Active is the Stripe client.
        return Active.ChargeAsync(amount, ticketId, askTip, onStatus, ct, debit, tip);
    }

    public Task<CardChargeResult> VoidAsync(string transNo, string lastFour,
        Action<string> onStatus, CancellationToken ct) =>
        Active.VoidAsync(transNo, lastFour, onStatus, ct);

    public Task<CardChargeResult> RefundAsync(double amount, int ticketId, bool debit,
        Action<string> onStatus, CancellationToken ct) =>
        Active.RefundAsync(amount, ticketId, debit, onStatus, ct);

    // Pre-auth and completion go to the active processor.
    public bool SupportsPreAuth => Active.SupportsPreAuth;
    public Task<CardChargeResult> PreAuthAsync(double amount, int ticketId,
        Action<string> onStatus, CancellationToken ct) =>
        Active.PreAuthAsync(amount, ticketId, onStatus, ct);
    public Task<CardChargeResult> CompleteAsync(string transNo, string lastFour,
        double amount, double tip, int ticketId, Action<string> onStatus, CancellationToken ct) =>
        Active.CompleteAsync(transNo, lastFour, amount, tip, ticketId, onStatus, ct);

    public bool SupportsTipAdjust => Active.SupportsTipAdjust;
    public Task<CardChargeResult> TipAdjustAsync(string transNo, string lastFour, double tip,
        Action<string> onStatus, CancellationToken ct) =>
        Active.TipAdjustAsync(transNo, lastFour, tip, onStatus, ct);

    // End-of-day batch settlement.
    public bool SupportsSettlement => Active.SupportsSettlement;
    /// <summary>
    /// Settles only with the client active at the time of this call.
    /// </summary>
    public Task<SettlementResult> SettleAsync(Action<string> onStatus, CancellationToken ct) =>
        Active.SettleAsync(onStatus, ct);
}
