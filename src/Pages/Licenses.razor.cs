using GarmeTo.POS.Shared;
using GarmeTo.POS.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Storage;

namespace GarmeTo.POS.Pages;

[Route("/Licenses")]
public class Licenses : CosmicMainLayoutPageComponentBase
{
    /// <summary>
    /// Licence texts kept in the app package, by file name. Each is read
    /// the first time its section is opened.
    /// </summary>
    private readonly Dictionary<string, string> _files = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<div class=\"card-header border-0 pt-5\"><div class=\"w-100\"><h4 class=\"fw-bold mb-1\"><i class=\"fa-solid fa-scale-balanced me-2 text-primary\"></i>Open-source notices</h4>\r\n            <p class=\"text-muted fs-7 mb-0\">GarmeTo POS includes the following software. Thank you to its authors.</p></div></div>\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body pt-2");

        // Notices are shown by filtering All for each group name, so a notice whose Group is not
        // in Groups is never shown.
        foreach (var group in ThirdPartyNotices.Groups)
        {
            builder.OpenElement(5, "h5");
            builder.AddAttribute(6, "class", "fw-bold text-gray-700 mt-6 mb-2");
            builder.AddContent(7, group);
            builder.CloseElement();

            foreach (var notice in ThirdPartyNotices.All.Where(x => x.Group == group))
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "border-bottom py-4");

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "d-flex flex-wrap align-items-baseline gap-2");
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "fw-bold fs-6");
                builder.AddContent(14, notice.Name);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(notice.Version))
                {
                    builder.OpenElement(15, "span");
                    builder.AddAttribute(16, "class", "badge badge-light fs-8");
                    builder.AddContent(17, notice.Version);
                    builder.CloseElement();
                }
                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "badge badge-light-primary fs-8");
                builder.AddContent(20, notice.Licence);
                builder.CloseElement();
                builder.CloseElement();

                if (!string.IsNullOrEmpty(notice.Note))
                {
                    builder.OpenElement(21, "div");
                    builder.AddAttribute(22, "class", "fs-7 text-muted mt-1");
                    builder.AddContent(23, notice.Note);
                    builder.CloseElement();
                }

                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "fs-7 mt-2");
                builder.AddContent(26, notice.Copyright);
                builder.CloseElement();

                // Inline Text takes priority, so File is ignored for a notice that has both.
                if (notice.Text != null)
                {
                    builder.OpenElement(27, "details");
                    builder.AddAttribute(28, "class", "mt-2");
                    builder.AddMarkupContent(29, "<summary class=\"fs-8 text-primary\">Licence text</summary>\r\n                            ");
                    builder.OpenElement(30, "pre");
                    builder.AddAttribute(31, "class", "fs-8 mt-2 p-3 bg-light rounded");
                    builder.AddAttribute(32, "style", "white-space: pre-wrap; word-break: break-word;");
                    builder.AddContent(33, notice.Text);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (notice.File != null)
                {
                    builder.OpenElement(34, "details");
                    builder.AddAttribute(35, "class", "mt-2");
                    // The toggle event fires on both opening and closing. LoadAsync returns early
                    // once the file is in _files, so only the first toggle reads it.
                    builder.AddAttribute(36, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, () => LoadAsync(notice.File)));
                    builder.AddMarkupContent(37, "<summary class=\"fs-8 text-primary\">Full text</summary>\r\n                            ");
                    builder.OpenElement(38, "pre");
                    builder.AddAttribute(39, "class", "fs-8 mt-2 p-3 bg-light rounded");
                    builder.AddAttribute(40, "style", "white-space: pre-wrap; word-break: break-word; max-height: 60vh; overflow: auto;");
                    // The text shows once _files holds an entry for this file, whether that entry
                    // is the licence text or an error message.
                    builder.AddContent(41, _files.TryGetValue(notice.File, out var text) ? text : "Loading…");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await SetPageHeader("Open-source notices");
    }

    private async Task LoadAsync(string file)
    {
        // The early return also stops a second read when the block is closed or reopened.
        if (_files.ContainsKey(file)) return;
        try
        {
            // OpenAppPackageFileAsync opens a file bundled as a raw asset in the MAUI app package,
            // looked up by this name.
            await using var stream = await FileSystem.OpenAppPackageFileAsync(file);
            using var reader = new StreamReader(stream);
            _files[file] = await reader.ReadToEndAsync();
        }
        catch (Exception ex)
        {
            // The error text is stored under the same key, so it shows in place of the licence and
            // the file is not read again while the page lives.
            _files[file] = $"This notice could not be loaded: {ex.Message}";
        }
    }
}
