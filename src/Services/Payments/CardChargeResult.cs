/*
 * Immutable record of a card charge outcome; the positional parameters hold approval, amounts and
 * card identity, and the optional details are init-only properties set through an object
 * initializer or a with expression.
 */
namespace GarmeTo.POS.Services.Payments
{
    /// <summary>Result of a card capture against the Pax PayDevice.</summary>
    public sealed record CardChargeResult(
        bool Approved,
        double Amount,
        double Tips,
        string CardBrand,
        string LastFour,
        string AuthCode,
        string Message,
        int? CardPaymentId = null)
    {
        /// <summary>
        /// Stays false, and Adjustment stays zero, when an initializer leaves them out.
        /// </summary>
        public bool TerminalPriced { get; init; }
        public double Adjustment { get; init; }
        /// <summary>
        /// This and every string property below default to empty rather than null, so callers can
        /// read them without null checks.
        /// </summary>
        public string AdjustmentLabel { get; init; } = "";
        public string Processor { get; init; } = "";
        public string CardType { get; init; } = "";
        public string EntryMode { get; init; } = "";
        public string Reference { get; init; } = "";
        public string EmvAid { get; init; } = "";
        public string EmvTvr { get; init; } = "";
        public string EmvTsi { get; init; } = "";
        public string TerminalId { get; init; } = "";
        public string BatchNo { get; init; } = "";
        public string TransNo { get; init; } = "";
        public string Token { get; init; } = "";
    }
}
