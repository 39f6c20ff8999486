using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace GarmeTo.POS;

/// <summary>
/// Shell content page that hosts the Blazor WebView.
///
/// A MAUI ContentPage hosting <see cref="BlazorWebView"/> renders the Razor
/// UI from wwwroot/index.html, mounting the root component at #app.
/// </summary>
public partial class MainPage : ContentPage
{
    /// <summary>
    /// Nothing else happens here; the WebView and its root component come from MainPage.xaml.
    /// </summary>
    public MainPage()
    {
        // Must run first so the BlazorWebView declared in XAML exists.
        InitializeComponent();
    }
}
