using System.Text.Json;

namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// Card payments on a Valor terminal through Valor's cloud. Declaration only for now: the members
/// the build needs; the Valor terminal work fills them. Until then it is never configured, so the
/// router uses the Stripe reader path.
/// </summary>
public class ValorConnectClient : ICardTerminal
{
	private static CardChargeResult NotSetUp => new(false, 0, 0, "", "", "", "The Valor terminal is not set up.", null);

	public bool IsConfigured => false;
	public bool HasSettings => false;
	public string MissingSetting() => "EPI";
	public string? LastProblem => null;
	public string? Label => null;
	public string Epi => "";
	public string Environment => "staging";
	public int? CustomerTimeout => null;
	public bool LocalOverride { get; private set; }
	public void SetLocalOverride(bool on) => LocalOverride = on;
	public void ClearSettings() { }
	public (DateTime, double, string)? LastSettlement => null;
	public string ApplyBackofficeConfig(JsonElement config) => "not set up";
	public Task<(bool ok, string message)> TestConnectionAsync() => Task.FromResult((false, "The Valor terminal is not set up."));

	public bool PricesOnTerminal => false;
	public bool SupportsVoidRefund => false;
	public bool SupportsTipAdjust => false;
	public bool SupportsPreAuth => false;
	public bool SupportsSettlement => false;
	public bool BatchClosed(string terminalId, string batchNo) => false;

	public Task<CardChargeResult> ChargeAsync(double amount, int ticketId, bool askTip, Action<string> onStatus,
		CancellationToken ct, bool debit = false, double tip = 0) => Task.FromResult(NotSetUp);
	public Task<CardChargeResult> VoidAsync(string transNo, string lastFour, Action<string> onStatus, CancellationToken ct) =>
		Task.FromResult(NotSetUp);
	public Task<CardChargeResult> RefundAsync(double amount, int ticketId, bool debit, Action<string> onStatus, CancellationToken ct) =>
		Task.FromResult(NotSetUp);
	public Task<CardChargeResult> TipAdjustAsync(string transNo, string lastFour, double tip, Action<string> onStatus, CancellationToken ct) =>
		Task.FromResult(NotSetUp);
	public Task<CardChargeResult> PreAuthAsync(double amount, int ticketId, Action<string> onStatus, CancellationToken ct) =>
		Task.FromResult(NotSetUp);
	public Task<CardChargeResult> CompleteAsync(string transNo, string lastFour, double amount, double tip, int ticketId,
		Action<string> onStatus, CancellationToken ct) => Task.FromResult(NotSetUp);
	public Task<SettlementResult> SettleAsync(Action<string> onStatus, CancellationToken ct = default) =>
		Task.FromResult(new SettlementResult(false, false, 0, "", "The Valor terminal is not set up."));
}
