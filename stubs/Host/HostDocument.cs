// Part of the Host, the stand-in for the WinUI head and WebView2 that starts the till on this machine.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace GarmeTo.POS.Host;

/// <summary>
/// The BlazorWebView's host page, cut at each root component's element: Markup[i] comes before
/// Components[i], the last part after the last one. The webview's script becomes the web one.
/// </summary>
public sealed class HostPageModel
{
    public required IReadOnlyList<string> Markup { get; init; }
    public required IReadOnlyList<Type> Components { get; init; }

    public static HostPageModel Load(BlazorWebView webView, IWebHostEnvironment env)
    {
        var file = env.WebRootFileProvider.GetFileInfo(Path.GetFileName(webView.HostPage!));
        using var reader = new StreamReader(file.CreateReadStream());
        var html = Regex.Replace(reader.ReadToEnd(),
            @"<script\s+src=""_framework/blazor\.webview\.js""[^>]*>", @"<script src=""_framework/blazor.web.js"">");

        var markup = new List<string>();
        var components = new List<Type>();
        foreach (var root in webView.RootComponents)
        {
            // The app's selectors are ids (#app): the element keeps its tags, the component takes its content.
            var open = Regex.Match(html, $@"<(?<tag>[a-zA-Z][\w-]*)[^>]*\sid=""{Regex.Escape(root.Selector!.TrimStart('#'))}""[^>]*>");
            var close = open.Success ? html.IndexOf($"</{open.Groups["tag"].Value}>", open.Index + open.Length, StringComparison.OrdinalIgnoreCase) : -1;
            if (close < 0) throw new InvalidOperationException($"{webView.HostPage} has no element {root.Selector}");
            markup.Add(html[..(open.Index + open.Length)]);
            components.Add(root.ComponentType!);
            html = html[close..];
        }
        markup.Add(html);
        return new HostPageModel { Markup = markup, Components = components };
    }
}

/// <summary>The document each route renders: the host page, with its root components interactive
/// on the server and not prerendered.</summary>
public sealed class HostDocument : ComponentBase
{
    static readonly IComponentRenderMode Interactive = new InteractiveServerRenderMode(prerender: false);

    [Inject] HostPageModel Page { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        for (var i = 0; i < Page.Markup.Count; i++)
        {
            builder.OpenRegion(0);
            builder.AddMarkupContent(0, Page.Markup[i]);
            if (i < Page.Components.Count)
            {
                builder.OpenComponent(1, Page.Components[i]);
                builder.AddComponentRenderMode(Interactive);
                builder.CloseComponent();
            }
            builder.CloseRegion();
        }
    }
}
