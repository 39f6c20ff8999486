namespace GarmeTo.POS.Services.Payments;

/// <summary>
/// What one authorise-and-leave step achieved.
/// </summary>
public sealed record TabStepResult(bool Ok, string Message)
{
    /// <summary>The step worked but something needs a clerk to see (a tab
    /// left on the reader's schedule).</summary>
    public bool Warn { get; init; }
    /// <summary>The hold, on success.</summary>
    public CardChargeResult? Card { get; init; }
    /// <summary>The ticket the hold belongs to.</summary>
    public int TabId { get; init; }
    /// <summary>Whether the hold may be left to lapse on its own.</summary>
    public bool CanLeaveToExpire { get; init; }
}
