/*
 * Renders a card where the user types a passphrase twice and then writes an encrypted copy of the
 * till's data to a new file through the engine. That file is then handed to the user through
 * BackupFiles. The input binders write every keystroke into private fields. CanExport reads those
 * fields on each render to enable or disable the button. Export runs the engine call on a
 * thread-pool thread, wraps the whole operation in IdleWatch hold and release script calls, and
 * reports the outcome in a coloured alert.
 */
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Pages.Components;

/// <summary>The "move this till to a new device" export card. A backup is all of the till's data in one
/// file, protected by a passphrase the user picks; <see cref="BackupFiles"/> saves it and reports where
/// the file ended up.</summary>
public class ExportBackupCard : ComponentBase
{
    /// <summary>
    /// Set by the framework's injection before any render or handler runs; the null! initialiser
    /// only silences nullability warnings.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PosEngine Engine { get; set; } = null!;

    /// <summary>
    /// _messageClass is the Bootstrap alert modifier appended to "alert " when rendering; Export
    /// changes it to danger or success together with _message.
    /// </summary>
    string _pass = "", _confirm = "", _messageClass = "alert-info";
    bool _busy;
    string? _message;

    /// <summary>
    /// Export needs no export running, a passphrase at least the engine's minimum length, and an
    /// exact, case-sensitive match between the two fields. For example, "blue fox" against "Blue
    /// fox" fails even when both are long enough.
    /// </summary>
    bool CanExport => !_busy && _pass.Length >= PosEngine.MinExportPassphrase && _pass == _confirm;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer sequence numbers are fixed per source position so Blazor's diff can match
        // old and new frames; a new element needs fresh numbers rather than reused ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card h-100");
        builder.AddMarkupContent(2, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-file-export me-2\"></i>Back up to another device</h5></div>\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body pt-0");
        builder.AddMarkupContent(5, "<p class=\"fs-7 text-muted\">\r\n            Saves all of this till's data -- sales, menu, staff -- into one file protected by a passphrase,\r\n            to restore on a new device.\r\n        </p>\r\n        ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-3");
        builder.AddMarkupContent(8, "<label class=\"form-label fw-bold fs-7\">Passphrase</label>\r\n            ");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "password");
        builder.AddAttribute(11, "class", "form-control");
        builder.AddAttribute(12, "autocomplete", "new-password");
        builder.AddAttribute(13, "value", BindConverter.FormatValue(_pass));
        // The binder maps a null value to an empty string so CanExport never sees null. The
        // following SetUpdatesAttributeName tells the renderer the browser already changed value,
        // so its diff does not fight the user's typing.
        builder.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _pass = value ?? "", _pass));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n            ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "form-text fs-8");
        builder.AddContent(18, "At least ");
        builder.AddContent(19, 8);
        builder.AddContent(20, " characters. A few words is best.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-3");
        builder.AddMarkupContent(24, "<label class=\"form-label fw-bold fs-7\">Passphrase again</label>\r\n            ");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "password");
        builder.AddAttribute(27, "class", "form-control");
        builder.AddAttribute(28, "autocomplete", "new-password");
        builder.AddAttribute(29, "value", BindConverter.FormatValue(_confirm));
        builder.AddAttribute(30, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _confirm = value ?? "", _confirm));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n        ");
        builder.AddMarkupContent(32, "<div class=\"alert alert-warning py-2 fs-8\">\r\n            Write the passphrase down and keep it apart from the backup. Without it the backup can't be opened,\r\n            not even by GarmeTo support.\r\n        </div>\r\n        ");

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn btn-primary");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
        // Recomputed on every render, so the button enables as soon as the second field matches
        // and disables while an export runs.
        builder.AddAttribute(36, "disabled", !CanExport);
        builder.AddContent(37, _busy ? "Saving…" : "Create backup");
        builder.CloseElement();

        // Export clears _message at its start, so a result from an earlier attempt disappears
        // while a new one runs.
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "alert " + _messageClass + " py-2 mt-3 fs-7");
            builder.AddAttribute(40, "style", "word-break: break-word;");
            builder.AddContent(41, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Write the encrypted export and hand it to the user. The work goes off the UI thread, and
    /// the idle watch is held for its duration.</summary>
    async Task Export()
    {
        // The disabled attribute only reflects the last render, so this repeated check keeps a
        // click that arrives before a re-render from starting a second export.
        if (!CanExport) return;
        // _busy must be set before the first await. Blazor re-renders when the handler first
        // yields, so the button then shows "Saving…" and stays disabled for the rest of the run.
        _busy = true; _message = null;
        await Hold();
        // Any exception from the path, the export or the delivery is caught and its raw message
        // shown. The finally runs on every path, including the early return on failure, so _busy
        // is always cleared and every hold is paired with a release.
        try
        {
            string path = BackupFiles.NewExportPath();

            // The passphrase is a field and can change while this runs; read it once, up here.
            string pass = _pass;

            // Task.Run moves the export off the renderer's synchronisation context; the lambda
            // reads the captured locals, not the fields.
            var (ok, error) = await Task.Run(
                () => Engine.ExportDatabase(path, pass));

            // On failure the passphrase fields are left filled so the user can retry at once.
            if (!ok) { _messageClass = "alert-danger"; _message = "The backup could not be made: " + error; return; }

            // Delivery happens only after the engine reported success, and the text it returns is
            // appended to the success message unchanged.
            string outcome = await BackupFiles.DeliverAsync(path);
            _messageClass = "alert-success"; _message = "Backup created. " + outcome;

            // Both only matter until this backup is made, and neither should survive past it.
            _pass = ""; _confirm = "";
        }
        catch (Exception ex) { _messageClass = "alert-danger"; _message = ex.Message; }
        finally { _busy = false; await Release(); }
    }

    Task Hold()    => SilentClosed(true);
    Task Release() => SilentClosed(false);

    /// <summary>
    /// Calls the page script's IdleWatch hold or release function. Any failure, including the
    /// script being absent, is swallowed, so the export never fails because of it.
    /// </summary>
    async Task SilentClosed(bool busy)
    {
        try { await JS.InvokeVoidAsync(busy ? "IdleWatch.hold" : "IdleWatch.release"); }
        catch { /* script not loaded, and the call is not load-bearing */ }
    }
}
