using System.Text.Json;
using GarmeTo.POS.Services.Interop;
using Microsoft.Maui.Storage;

namespace GarmeTo.POS.Services.Sync;

/// <summary>
/// Offers a demo catalog to a till that has none, meant for exercising the POS before anyone
/// sends a menu.
///
/// Nothing installs on its own. The operator chooses it, and only on a till with no menu, so a
/// populated till does not have its catalog replaced by accident.
/// </summary>
public static class SampleCatalog
{
    /// <summary>
    /// Read from the app package, so a missing file fails at install time and comes back as the
    /// message.
    /// </summary>
    public const string AssetName = "sample-catalog.json";

    /// <summary>
    /// True when the engine is loaded and the till has no menu yet.
    /// </summary>
    public static bool TillIsEmpty(PosEngine engine)
        => engine.IsNativeMode && engine.GetRootMenu() is null;

    public static async Task<(bool ok, string message)> InstallAsync(PosEngine engine)
    {
        // Without the native engine there is no till to write to.
        if (!engine.IsNativeMode) return (false, "engine not loaded");

        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync(AssetName);
            using var doc = await JsonDocument.ParseAsync(stream);
            return CatalogApplier.Apply(engine, doc.RootElement);
        }
        catch (Exception e)
        {
            // Any failure, including bad JSON, is returned as a message rather than thrown to the
            // caller.
            return (false, e.Message);
        }
    }
}
