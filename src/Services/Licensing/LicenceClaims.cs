namespace GarmeTo.POS.Services.Licensing;

/// <summary>
/// The identity + entitlement claims a cloud licence carries.
/// </summary>
public sealed record LicenceClaims(
    int TenantId,
    string TenantSlug,
    string TenantName,
    int StoreId,
    string StoreNumber,
    int RegisterId,
    string RegisterNumber,
    string Plan,
    int MaxRegisters,
    string BillingStatus,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    // Entitlement: tier, features and optional history days.
    string Tier,
    IReadOnlyList<string> Features,
    int? HistoryDays);

/// <summary>
/// One selectable register: the Id, the display Name, the register number, whether
/// another terminal currently has it in use, and whether an activation covers it.
/// </summary>
public sealed record RegisterChoice(int Id, string Name, string RegisterNumber, bool InUse, bool Covered = true);
