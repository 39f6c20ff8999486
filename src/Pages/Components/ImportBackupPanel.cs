/*
 * Lets the user pick a backup file and enter its passphrase, then restores it through the engine
 * after a second confirming click. On success it tells the parent through OnRestored. The panel
 * moves between states held in fields: no file, file chosen with a Restore button, and confirming
 * with Yes and Cancel. _busy disables the buttons while the restore runs. Pick and Restore both
 * wrap their work in IdleWatch hold and release calls, and Restore turns the engine's numeric
 * result code into a message for the user.
 */
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages.Components;

/// <summary>Choose a backup file and its passphrase, then open it.</summary>
public class ImportBackupPanel : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    /// <summary>An optional line under the heading.</summary>
    [Parameter] public string? Intro { get; set; }

    /// <summary>Fires once a backup has been opened.</summary>
    [Parameter] public EventCallback OnRestored { get; set; }

    /// <summary>
    /// Null until a file is picked; a later cancelled pick leaves the earlier choice in place.
    /// </summary>
    string? _path;
    string _pass = "";
    string _messageClass = "alert-info";
    /// <summary>
    /// _confirming selects the second step; the Restore button sets it, and Cancel or any failed
    /// restore clears it.
    /// </summary>
    bool _busy, _confirming;
    string? _message;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        if (!string.IsNullOrEmpty(Intro))
        {
            builder.OpenElement(1, "p");
            builder.AddAttribute(2, "class", "fs-7");
            builder.AddContent(3, Intro);
            builder.CloseElement();
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mb-3");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "btn btn-light w-100 text-start");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Pick));
        builder.AddAttribute(9, "disabled", _busy);
        builder.AddMarkupContent(10, "<i class=\"fa-regular fa-folder-open me-2\"></i>");
        // Only the final segment of the picked path is shown, not the full location.
        builder.AddContent(11, _path == null ? "Choose the backup file…" : Path.GetFileName(_path));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    ");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "mb-3");
        builder.AddMarkupContent(15, "<label class=\"form-label fw-bold fs-7\">Passphrase</label>\r\n        ");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "password");
        builder.AddAttribute(18, "class", "form-control");
        builder.AddAttribute(19, "autocomplete", "off");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_pass));
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _pass = value ?? "", _pass));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // With no file and no confirmation pending, no action button is rendered. A picked file
        // shows Restore, and confirming shows the warning with Yes and Cancel.
        if (_path != null && !_confirming)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn-primary w-100");
            // Only flips the flag; the framework re-renders after the handler and swaps in the
            // confirm step.
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirming = true));
            // Only an empty passphrase is blocked here; whether it actually opens the file is left
            // to the engine.
            builder.AddAttribute(25, "disabled", _busy || _pass.Length == 0);
            builder.AddContent(26, "Restore");
            builder.CloseElement();
        }
        else if (_confirming)
        {
            builder.AddMarkupContent(27, "<p class=\"fs-8 text-muted mb-2\">\r\n            The backup replaces the data on this till. The current data is renamed and kept on the device.\r\n        </p>\r\n        ");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn btn-warning w-100 mb-2");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restore));
            builder.AddAttribute(31, "disabled", _busy);
            builder.AddContent(32, _busy ? "Restoring…" : "Yes, restore it");
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n        ");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "btn btn-light w-100");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirming = false));
            builder.AddAttribute(37, "disabled", _busy);
            builder.AddContent(38, "Cancel");
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "alert " + _messageClass + " py-2 mt-3 fs-7");
            builder.AddAttribute(41, "style", "word-break: break-word;");
            builder.AddContent(42, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    async Task Pick()
    {
        // Clears any earlier message so an old error does not stay next to a newly chosen file.
        _message = null;
        await Hold();
        try
        {
            // The pattern binds only a non-null result, so a picker that returns nothing leaves
            // _path unchanged.
            if (await BackupFiles.PickAsync() is { } picked) _path = picked;
        }
        catch (Exception ex)
        {
            _message = "The file could not be opened: " + ex.Message;
            _messageClass = "alert-danger";
        }
        finally { await Release(); }
    }

    async Task Restore()
    {
        // Returns without doing anything when no file has been picked.
        if (_path is null) return;
        _busy = true; _message = null;
        await Hold();
        try
        {
            // Both fields are copied into locals before the thread hop so edits made meanwhile do
            // not change what the engine receives.
            string path = _path;
            string pass = _pass;
            // Task.Run with an async lambda unwraps to the engine's own task, so the await yields
            // the result tuple once the import has finished.
            var (ok, code, error) = await Task.Run(
                () => Engine.ImportDatabaseAsync(path, pass));

            if (ok)
            {
                // Only the passphrase is cleared; _path and _confirming keep their values, and
                // _busy is reset in finally.
                _pass = ""; _message = "Restored."; _messageClass = "alert-success";
                // Awaited before finally runs, so the parent finishes handling the restored data
                // before the idle hold is released.
                await OnRestored.InvokeAsync();
                return;
            }

            // Codes -3 and -2 get fixed messages. Any other code shows the engine's error text
            // after "The backup could not be restored: ".
            _message = code switch
            {
                -3 =>
                    "This backup was made by a newer version of GarmeTo POS. Update the app, then restore it.",
                -2 =>
                    "That passphrase does not open this file, or it is not a GarmeTo POS backup.",
                _ => "The backup could not be restored: " + error,
            };
            _messageClass = "alert-danger";
            // Leaving confirmation brings back the Restore button with the file and passphrase
            // kept for another try.
            _confirming = false;
        }
        catch (Exception ex) { _message = ex.Message; _messageClass = "alert-danger"; _confirming = false; }
        finally { _busy = false; await Release(); }
    }

    Task Hold()    => SilentClosed(true);
    Task Release() => SilentClosed(false);

    /// <summary>
    /// Calls the page script's IdleWatch hold or release function and ignores any failure, so
    /// picking and restoring never fail because of it.
    /// </summary>
    async Task SilentClosed(bool busy)
    {
        try { await JS.InvokeVoidAsync(busy ? "IdleWatch.hold" : "IdleWatch.release"); }
        catch { /* script not loaded, and the call is not load-bearing */ }
    }
}
