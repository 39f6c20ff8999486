namespace Cosmic.Mobile.MAUI.Resources.Localization;

/// <summary>
/// Strongly-typed resource class for looking up localized strings.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCode]
internal class AppResources
{
    private static global::System.Resources.ResourceManager? resourceMan;

    private static global::System.Globalization.CultureInfo? resourceCulture;

    internal AppResources()
    {
    }

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if (resourceMan == null)
            {
                resourceMan = new global::System.Resources.ResourceManager("Cosmic.Mobile.MAUI.Resources.Localization.AppResources", typeof(AppResources).Assembly);
            }
            return resourceMan;
        }
    }

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo? Culture
    {
        get { return resourceCulture; }
        set { resourceCulture = value; }
    }

    internal static string? Authenticating => ResourceManager.GetString("Authenticating", resourceCulture);

    internal static string? Cancel => ResourceManager.GetString("Cancel", resourceCulture);

    internal static string? DoYouWantToTryAgain => ResourceManager.GetString("DoYouWantToTryAgain", resourceCulture);

    internal static string? HttpException => ResourceManager.GetString("HttpException", resourceCulture);

    internal static string? Initializing => ResourceManager.GetString("Initializing", resourceCulture);

    internal static string? MessageTitle => ResourceManager.GetString("MessageTitle", resourceCulture);

    internal static string? No => ResourceManager.GetString("No", resourceCulture);

    internal static string? NoInternet => ResourceManager.GetString("NoInternet", resourceCulture);

    internal static string? Ok => ResourceManager.GetString("Ok", resourceCulture);

    internal static string? RequestTimedOut => ResourceManager.GetString("RequestTimedOut", resourceCulture);

    internal static string? UnhandledWebRequestException => ResourceManager.GetString("UnhandledWebRequestException", resourceCulture);

    internal static string? Yes => ResourceManager.GetString("Yes", resourceCulture);
}
