namespace GarmeTo.POS.Services;

/// <summary>
/// Compile-time defaults for which server we talk to. There is no UI for them, so which
/// server a build uses is a build decision.
/// </summary>
public static class ServerDefaults
{
    /// <summary>Host every client-facing URL derives from.</summary>
    public const string Host = "pos-server.example";

    /// <summary>Licence issuer, sent as the `iss` claim.</summary>
    public const string LicenceIssuer = "https://accounts.pos-server.example";

    /// <summary>True builds the test environment.</summary>
    public const bool IsStaging = false;

    /// <summary>Backoffice origin, derived from <see cref="Host"/>.</summary>
    public const string BackOffice = "https://" + Host;
}
