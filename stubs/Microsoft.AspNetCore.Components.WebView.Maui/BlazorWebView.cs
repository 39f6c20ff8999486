// Stand-in for the Microsoft.AspNetCore.Components.WebView.Maui package (not served here): the members
// GarmeTo POS uses. The view renders nothing itself; stubs/Host serves its HostPage and root components.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    /// <summary>A view that shows a Blazor host page; here only its description.</summary>
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public RootComponentsCollection RootComponents { get; } = new();
    }

    public class RootComponentsCollection : ObservableCollection<RootComponent> { }

    /// <summary>A component mounted at a selector of the host page.</summary>
    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }

    /// <summary>The app's service registrations, kept so that a host can serve them to its components.</summary>
    public sealed class BlazorWebViewServices(IServiceCollection services)
    {
        public IServiceCollection Services { get; } = services;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            services.AddSingleton(new BlazorWebViewServices(services));
            return services;
        }
    }
}
