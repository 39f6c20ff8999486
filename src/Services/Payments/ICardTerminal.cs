namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// A Sale, PreAuth or Complete reply hands back a TransNo and last four; later voids, tip adjusts
/// and completions only work when given that pair, and after a completion it must be the pair from
/// the completion, not from the hold.
/// </summary>
public interface ICardTerminal
{
    /// <summary>True once a terminal has been paired and is usable.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// True when the terminal has its own pricing software — the bill total is charged
    /// on the terminal itself and entered at a PED "Amount-On" prompt. When set, the POS
    /// passes amount 0 and finds out what the terminal charged from the authorisation event.
    /// </summary>
    bool PricesOnTerminal { get; }

    /// <summary>
    /// Charge a card. The returned result carries both the eventual outcome and the
    /// payment status reported along the way. Must only ever BLOCK until the customer
    /// has tapped, inserted, or declined — nothing longer.
    /// </summary>
    Task<CardChargeResult> ChargeAsync(
        double amount,
        int ticketId,
        bool askTip,
        Action<string> onStatus,
        CancellationToken ct,
        bool debit = false,
        double tip = 0);

    /// <summary>Whether this device can void/refund — pinpad only; cloud decides at runtime.</summary>
    bool SupportsVoidRefund { get; }

    /// <summary>
    /// True when <paramref name="terminalId"/>/<paramref name="batchNo"/> has already
    /// settled. A void or refund against a closed batch must be blocked on the spot — the
    /// bank sometimes declines it outright, but just as often it takes the request, says
    /// OK, and leaves the money charged until the card statement drops out.
    /// Conservative: may only report closed when that is certain.
    /// </summary>
    bool BatchClosed(string terminalId, string batchNo);

    /// <summary>
    /// Reverse a specific transaction. <paramref name="lastFour"/> is required by the
    /// cloud as a cross-check against the original charge. Must BLOCK until approved or
    /// declined — the cloud is synchronous and returns the decision in the 'aa' reply.
    /// </summary>
    Task<CardChargeResult> VoidAsync(
        string transNo,
        string lastFour,
        Action<string> onStatus,
        CancellationToken ct);

    /// <summary>
    /// Refund a card without presenting it — no TransNo, because the cloud mints a fresh
    /// one for the refund. <paramref name="debit"/> routes the OCI product to Debit.Refund.
    /// </summary>
    Task<CardChargeResult> RefundAsync(
        double amount,
        int ticketId,
        bool debit,
        Action<string> onStatus,
        CancellationToken ct);

    /// <summary>Whether this device can post a tip to an already-captured card sale.</summary>
    bool SupportsTipAdjust { get; }

    /// <summary>
    /// Add a tip to a card sale that has already been settled — a delayed gratuity. The
    /// NEW base + tip total is what the customer card statement will show once the batch
    /// settles. Blocks until the cloud approves or declines.
    /// </summary>
    Task<CardChargeResult> TipAdjustAsync(
        string transNo,
        string lastFour,
        double tip,
        Action<string> onStatus,
        CancellationToken ct);

    /// <summary>
    /// Whether this terminal can pre-authorise — hold an amount against a card without
    /// capturing it. A restaurant "authorise the bar tab on entry, finish on checkout"
    /// flow needs this. It is NOT the same as just voiding an approved Sale: some hosts
    /// do not support a Sale void and would leave the hold standing.
    /// </summary>
    bool SupportsPreAuth { get; }

    /// <summary>
    /// Hold <paramref name="amount"/> against the presented card without taking payment.
    /// Blocks until the cloud approves or declines. The returned <b>TransNo</b> and the
    /// card's last four are the handle for everything that comes after — a later
    /// <see cref="VoidAsync"/> releases the whole hold, and a completion/sale against the
    /// same transaction captures it.
    /// </summary>
    Task<CardChargeResult> PreAuthAsync(
        double amount,
        int ticketId,
        Action<string> onStatus,
        CancellationToken ct);

    /// <summary>
    /// Capture an earlier <see cref="PreAuthAsync"/> hold. <paramref name="amount"/> is the
    /// FINAL total being captured and it must not exceed the hold, or the cloud refuses.
    /// <paramref name="tip"/> is added to the captured total.
    ///
    /// <para>This is NOT a plain capture. It is a tip-adjust-style completion
    /// (ACQ_REQ_TIPADJ, qualifier 'AP'). Which is deliberate: a bare 'CaptPrevAuth'
    /// (qualifier 'A', ACQ_REQ_PREAUTH) is NOT in the cloud's ALLOWED_AUTHREQS allowlist —
    /// it is a downstream EMV signal inserted by the phone, not a request the cloud
    /// accepts — so it HTTP 400s every time. ACQ_REQ_TIPADJ is a member of that same
    /// allowlist and is the Converge/Fortis "complete a pre-auth" mechanism.</para>
    ///
    /// <para>Stan is not echoed onto it — a completion is a NEW approved transaction, and
    /// if it reused its own id it would collide with its own capture. The new TransNo it
    /// returns is the one to keep: any later void or adjust must be against IT.</para>
    /// </summary>
    Task<CardChargeResult> CompleteAsync(
        string transNo,
        string lastFour,
        double amount,
        double tip,
        int ticketId,
        Action<string> onStatus,
        CancellationToken ct);

    /// <summary>
    /// Whether the terminal supports an explicit end-of-day settlement (close the batch).
    /// False for any terminal with no batch concept. The next sale would settle the batch on
    /// its own — but "park the till cleanly at the end of the night" wants an explicit close.
    /// </summary>
    bool SupportsSettlement { get; }

    /// <summary>
    /// Close (settle) the terminal's open batch — the companion to <see cref="TipAdjustAsync"/>
    /// and <see cref="CompleteAsync"/>: tips post first, THEN settlement closes the batch so
    /// those adjustments are included.
    ///
    /// <para>Non-mutating in the sense that matters: settling when already closed is harmless,
    /// NOT an error. So the caller may be ignorant of the terminal's state — call this first,
    /// then fetch the totals. Delivered as a wrapped batch close '.ZB' (there is no stageless
    /// path). Succeeds only once the cloud has acknowledged on the status callback (16) — an
    /// HTTP 200 alone is not enough: a 200 may carry an "error connecting to host" body when
    /// the terminal simply didn't answer. Blocking.</para>
    /// </summary>
    Task<SettlementResult> SettleAsync(Action<string> onStatus, CancellationToken ct = default);
}
