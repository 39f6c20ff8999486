namespace GarmeTo.POS.Services;

/// <summary>How the terminal is operated: by staff or as a self-checkout.</summary>
public enum PosMode
{
    /// <summary>
    /// Explicit values keep stored or exchanged mode numbers stable if members are added.
    /// </summary>
    Employee = 0,
    SelfCheckout = 1,
}
