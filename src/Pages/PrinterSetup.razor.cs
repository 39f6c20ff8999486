/*
 * Blazor page for choosing which printer each printing purpose uses, and for adding, editing,
 * testing, switching off and deleting printers, with every read and write going through the
 * injected engine. OnInitializedAsync checks the security levels, then Load fills the printer
 * list, the purpose list and one row per purpose holding this register's assignment, the store
 * default, any override and the printer that actually resolves. Most actions call the engine,
 * reload with Load, and report the outcome through Say as one dismissible message. Three overlays
 * share the page state: the picker is open while _pickCode is set, the add/edit form while
 * _formOpen is true, and the delete confirmation while _confirmDelete is true. All markup is built
 * by hand in BuildRenderTree and its helpers.
 */
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GarmeTo.POS.Pages
{
    /// <summary>
    /// Printer Setup. What prints where, and what printers are there.
    /// </summary>
    [Route("/PrinterSetup")]
    public class PrinterSetup : CosmicMainLayoutPageComponentBase
    {
        #region Injections
        /// <summary>
        /// Source of every printer list, purpose list and assignment, of the security checks, the
        /// current register number, the multi-register flag and the text of the last failure.
        /// </summary>
        [Inject] private Services.Interop.PosEngine Engine { get; set; }
        #endregion

        #region State
        /// <summary>
        /// Set from security level 6. It gates the whole page body, the picker, Test and Clear
        /// override; when false, Load is never called.
        /// </summary>
        private bool _canUse;
        /// <summary>
        /// Set from security level 8. It gates adding, editing, turning printers on or off and
        /// deleting, and hides those buttons.
        /// </summary>
        private bool _canManage;

        /// <summary>
        /// Replaced as a whole by Load. The printer cards, the picker choices and NameOf all read
        /// it.
        /// </summary>
        private List<Services.Interop.InteropPrinterInfo> _printers =
            new List<Services.Interop.InteropPrinterInfo>();
        /// <summary>
        /// Also replaced by Load; its order sets the order of the purpose rows on screen.
        /// </summary>
        private List<Services.Interop.InteropPrinterPurpose> _purposes =
            new List<Services.Interop.InteropPrinterPurpose>();

        /// <summary>
        /// Keyed by purpose code and rebuilt by Load for each purpose in _purposes, so
        /// RenderPurposeRow and OpenPicker index it directly without a missing-key check.
        /// </summary>
        private readonly Dictionary<string, PurposeRow> _rows =
            new Dictionary<string, PurposeRow>();

        // The printer being assigned a job.
        private string _pickCode;
        /// <summary>
        /// _pickCode above doubles as the picker's open flag: null means closed. The description is
        /// kept for the messages PickAsync shows after the picker has closed.
        /// </summary>
        private string _pickDescription = "";
        /// <summary>
        /// Register the pick applies to: 0 means the store default, any other value means that
        /// register only.
        /// </summary>
        private int _pickRegister;
        /// <summary>
        /// Printer id the picker marks as chosen; 0 marks the no-printer or store-default choice.
        /// </summary>
        private int _pickCurrent;

        // The add/edit form. 0 = adding.
        private bool _formOpen;
        /// <summary>
        /// Form fields read by CanSave, AddAsync and SaveEditAsync, and put back to their starting
        /// values by ResetForm.
        /// </summary>
        private string _newName = "";
        /// <summary>
        /// Holds one of the Transports codes; it starts on network, the first tile.
        /// </summary>
        private string _newTransport = "network";
        /// <summary>
        /// Its meaning follows _newTransport: an IP address with optional port, a Windows printer
        /// name, or a serial port name. It is sent as empty for none.
        /// </summary>
        private string _newConnection = "";
        /// <summary>
        /// 0 is shown as Any. StepOwner keeps it between 0 and 254.
        /// </summary>
        private int _newOwner;
        /// <summary>
        /// Refreshed by LoadDevices each time the form opens, so a device plugged in since the last
        /// open appears.
        /// </summary>
        private List<string> _windowsPrinters = new List<string>();
        private List<string> _serialPorts = new List<string>();
        /// <summary>
        /// Nonzero also means the delete section and the Save changes button are shown instead of
        /// Add printer.
        /// </summary>
        private int _editingId;
        private string _editingName = "";
        /// <summary>
        /// Shows the delete confirmation overlay, which is drawn after and therefore above the
        /// form.
        /// </summary>
        private bool _confirmDelete;
        /// <summary>
        /// -1 means no test is running. RenderPrinter compares it with each PrinterId to disable
        /// that printer's Test button and show a spinner.
        /// </summary>
        private int _testingId = -1;

        /// <summary>
        /// An empty string hides the message box in RenderMain.
        /// </summary>
        private string _message = "";
        /// <summary>
        /// Bootstrap alert class paired with the message: info, success, warning or danger.
        /// </summary>
        private string _messageClass = "alert-info";
        #endregion

        #region Lookups
        /// <summary>
        /// The codes are the exact strings compared throughout the page and sent to the engine as
        /// the transport; the array order is the tile order in the form.
        /// </summary>
        private static readonly TransportTile[] Transports =
        {
            new TransportTile("network", "Network", "Ethernet or Wi-Fi. Almost every receipt printer.", "fa-solid fa-network-wired"),
            new TransportTile("windows", "Windows printer", "Already installed in Windows, such as USB.", "fa-brands fa-windows"),
            new TransportTile("serial", "Serial port", "Plugged into a COM port on this machine.", "fa-solid fa-plug"),
            new TransportTile("none", "No printer", "Prints nothing. Sales still ring.", "fa-solid fa-ban")
        };

        /// <summary>
        /// Keys in reading order for a three-wide grid; RenderConnection adds backspace, colon and
        /// Clear after these eleven.
        /// </summary>
        private static readonly string[] PadKeys =
        {
            "1", "2", "3",
            "4", "5", "6",
            "7", "8", "9",
            ".", "0"
        };

        /// <summary>
        /// Quick names offered in the form; a preset shows as chosen when it matches _newName
        /// ignoring case and surrounding spaces.
        /// </summary>
        private static readonly string[] NamePresets =
        {
            "Front counter", "Kitchen", "Bar", "Office"
        };

        /// <summary>
        /// One transport tile in the form: the code stored on the printer, its title, a hint line
        /// and a Font Awesome icon class.
        /// </summary>
        private sealed record TransportTile(string Code, string Title, string Hint, string Icon);

        /// <summary>
        /// What one purpose is assigned, as seen from this register, built by Load.
        /// </summary>
        private sealed class PurposeRow
        {
            /// <summary>
            /// Printer assigned to this register only, or 0 when the register has none of its own.
            /// </summary>
            public int RegisterPrinterId;
            /// <summary>
            /// Printer assigned to register 0, the store default; 0 when there is none.
            /// </summary>
            public int DefaultPrinterId;
            /// <summary>
            /// Second value returned for this register's assignment. Nonzero shows the temporary
            /// override badge and the Clear override button.
            /// </summary>
            public int OverrideId;
            /// <summary>
            /// The printer the engine resolves for the purpose. When it has no value the row reads
            /// No printer and says the Windows print window is used instead.
            /// </summary>
            public Services.Interop.InteropPrinterInfo? Resolved;
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Runs once when the page starts: set the header, read both permission levels, then load
        /// data only when the user may use the page.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await SetPageHeader("Printer Setup");
            _canUse = Engine.HasSecurityLevel(6);
            _canManage = Engine.HasSecurityLevel(8);
            // Without level 6 nothing is read; the render shows only the lock message.
            if (!_canUse) return;
            Load();
        }
        #endregion

        #region Load
        /// <summary>Read the printers, the purposes and what each one is assigned.</summary>
        private void Load()
        {
            // Both lists are re-read each time, so the screen reflects the engine after every
            // change.
            _printers = Engine.GetPrinters();
            _purposes = Engine.GetPrinterPurposes();
            // Cleared first so a purpose that no longer exists leaves no stale row behind.
            _rows.Clear();
            foreach (var purpose in _purposes)
            {
                // This register's own assignment for the purpose, plus its override id.
                var (own, overrideInfo) = Engine.GetPrinterAssignment(Engine.RegisterNumber, purpose.Code);
                // The same lookup for register 0 gives the store default; the override part of
                // that result is not used.
                var (defaults, _) = Engine.GetPrinterAssignment(0, purpose.Code);
                _rows[purpose.Code] = new PurposeRow
                {
                    RegisterPrinterId = own,
                    DefaultPrinterId = defaults,
                    OverrideId = overrideInfo,
                    Resolved = Engine.GetPrinterForPurpose(purpose.Code)
                };
            }
        }

        /// <summary>
        /// Opens the picker for one purpose and one scope. Register 0 edits the store default; any
        /// other number edits that register only.
        /// </summary>
        private void OpenPicker(Services.Interop.InteropPrinterPurpose purpose, int registerNumber)
        {
            if (!_canUse) return;
            var row = _rows[purpose.Code];
            _pickCode = purpose.Code;
            _pickDescription = purpose.Description;
            _pickRegister = registerNumber;
            // Chooses which printer to mark. Multi-register: the store-default button marks
            // DefaultPrinterId, the register button marks RegisterPrinterId. Single register: own
            // assignment 5 with default 2 marks 5; own 0 with default 2 marks 2.
            _pickCurrent = Engine.IsMultiRegister
                ? registerNumber == 0 ? row.DefaultPrinterId : row.RegisterPrinterId
                : row.RegisterPrinterId != 0 ? row.RegisterPrinterId : row.DefaultPrinterId;
            // Clears the previous message so it does not sit behind the picker.
            _message = "";
        }

        /// <summary>
        /// Nulling the code is all it takes to close the picker; BuildRenderTree stops drawing it.
        /// </summary>
        private void ClosePicker() => _pickCode = null;

        /// <summary>"For register 3 only", or the store default</summary>
        private string PickScopeText
        {
            // Explains where the choice applies, depending on the store type and the register
            // being edited.
            get
            {
                if (Engine.IsMultiRegister)
                    return _pickRegister == 0
                        ? "For every register that has no printer of its own."
                        : "For register " + _pickRegister + " only.";
                return "Tap the printer this should come out of.";
            }
        }

        /// <summary>"No printer" on one register, "Store default" on the whole store.</summary>
        private string PickNoneTitle =>
            Engine.IsMultiRegister && _pickRegister != 0 ? "Store default" : "No printer";

        /// <summary>
        /// On a single register, or on the store default, 0 means nothing is assigned; on one
        /// register of a multi-register store, 0 means follow the store default.
        /// </summary>
        private string PickNoneText =>
            Engine.IsMultiRegister && _pickRegister != 0
                ? "Use the printer the store default names."
                : "Nothing is assigned. The till falls back to the Windows print window.";

        /// <summary>
        /// Assign a printer to the open purpose.
        /// </summary>
        private Task PickAsync(int printerId)
        {
            // Copied before ClosePicker because closing nulls _pickCode and the rest must still be
            // known.
            var code = _pickCode;
            var description = _pickDescription;
            var register = _pickRegister;
            ClosePicker();
            // A null code means the picker was already closed, for example by an earlier click, so
            // nothing is saved.
            if (code == null || !_canUse) return Task.CompletedTask;

            // printerId 0 removes the assignment for this register, or for the store default when
            // register is 0.
            bool saved = Engine.AssignPrinter(register, code, printerId);

            // On a single-register store the picker sets the store default, so
            // a per-register assignment left from before would shadow it.
            if (saved && !Engine.IsMultiRegister
                      && Engine.RegisterNumber != 0
                      && _rows.TryGetValue(code, out var row)
                      && row.RegisterPrinterId != 0)
                saved = Engine.AssignPrinter(Engine.RegisterNumber, code, 0);

            // Either the assignment or the clearing of the register's own entry failed;
            // GetLastError gives the engine's reason.
            if (!saved)
            {
                Say("Could not change " + description + ": " + Engine.GetLastError(), "alert-danger");
                // Reloads even on failure, because the first call may have succeeded before the
                // second failed.
                Load();
                return Task.CompletedTask;
            }
            // Reload first so the message names the printer that now resolves for the purpose.
            Load();
            string name = null;
            // The name comes from Resolved, so an override still in force is what the message
            // names, not necessarily the printer just picked.
            if (_rows.TryGetValue(code, out var updated) && updated.Resolved.HasValue)
                name = updated.Resolved.Value.Name;
            Say(name == null
                    ? description + " now has no printer."
                    : description + " now prints to " + name + ".",
                name == null ? "alert-warning" : "alert-success");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes this register's temporary override for the purpose, then reloads so the row
        /// shows its usual printer again.
        /// </summary>
        private Task ClearOverrideAsync(Services.Interop.InteropPrinterPurpose purpose)
        {
            if (!_canUse) return Task.CompletedTask;
            // Passing printer id 0 to OverridePrinter removes the override.
            if (Engine.OverridePrinter(Engine.RegisterNumber, purpose.Code, 0))
                Say("Override cleared. " + purpose.Description + " is back on its usual printer.", "alert-success");
            else
                Say("Could not clear the override: " + Engine.GetLastError(), "alert-danger");
            Load();
            return Task.CompletedTask;
        }
        #endregion

        #region Printers
        /// <summary>
        /// Sends a test slip to one printer while the page stays usable, and reports the result.
        /// </summary>
        private async Task TestAsync(Services.Interop.InteropPrinterInfo printer)
        {
            if (!_canUse) return;
            _testingId = printer.PrinterId;
            Say("Testing " + printer.Name + "…", "alert-info");
            // Renders now so the spinner and the Testing message appear before the wait.
            StateHasChanged();
            // The blocking engine call runs on a pool thread, so the page can still redraw while
            // the printer is being reached.
            bool success = await Task.Run(() => Engine.TestPrinter(printer.PrinterId));
            // Back to -1 so the Test button is enabled again; Blazor re-renders once the handler
            // finishes.
            _testingId = -1;
            if (success)
                Say(printer.Name + " printed a test slip.", "alert-success");
            else
                Say(printer.Name + " did not print: " + Engine.GetLastError(), "alert-danger");
        }

        /// <summary>
        /// Switches a printer on or off. Turning one off keeps its assignments, and the message
        /// warns that those purposes will not print until moved.
        /// </summary>
        private Task ToggleActiveAsync(Services.Interop.InteropPrinterInfo printer)
        {
            if (!_canManage) return Task.CompletedTask;
            // Active is stored as a number; any nonzero value counts as on.
            bool wasOn = printer.Active != 0;
            // Asks for the opposite state; on failure nothing is reloaded and the card keeps its
            // old state.
            if (!Engine.SetPrinterActive(printer.PrinterId, !wasOn))
            {
                Say("Could not change " + printer.Name + ": " + Engine.GetLastError(), "alert-danger");
                return Task.CompletedTask;
            }
            Say(wasOn
                    ? printer.Name + " is off. Anything set to print there will not print until you choose another printer."
                    : printer.Name + " is on.",
                wasOn ? "alert-warning" : "alert-success");
            Load();
            return Task.CompletedTask;
        }

        /// <summary>Open the form to add a printer.</summary>
        private void StartAdd()
        {
            // Adding needs level 8; the button is also hidden for lower levels.
            if (!_canManage) return;
            // ResetForm sets _editingId to 0, which is what makes the form act as an add form.
            ResetForm();
            // Re-lists Windows printers and serial ports on this machine for the device choices.
            LoadDevices();
            _formOpen = true;
            _message = "";
        }

        /// <summary>
        /// Fills the form from an existing printer and opens it in edit mode; _editingId being
        /// nonzero selects that mode.
        /// </summary>
        private void StartEdit(Services.Interop.InteropPrinterInfo printer)
        {
            if (!_canManage) return;
            _editingId = printer.PrinterId;
            _editingName = printer.Name;
            _newName = printer.Name;
            // A printer saved with no transport opens on the network tile.
            _newTransport = string.IsNullOrEmpty(printer.Transport) ? "network" : printer.Transport;
            _newConnection = printer.Connection ?? "";
            // Kept as stored; on save OwnerForSave decides what is written.
            _newOwner = printer.OwnerRegister;
            LoadDevices();
            _formOpen = true;
            _message = "";
        }

        /// <summary>
        /// Closes the form and any delete confirmation with it, and clears every field so the next
        /// open starts fresh.
        /// </summary>
        private void CloseForm()
        {
            _formOpen = false;
            _confirmDelete = false;
            ResetForm();
        }

        /// <summary>
        /// Only offered while editing; a printer being added has nothing to delete yet.
        /// </summary>
        private void AskDelete()
        {
            if (_canManage && IsEditing)
                _confirmDelete = true;
        }

        private void CancelDelete() => _confirmDelete = false;

        /// <summary>Delete the printer being edited.</summary>
        private Task DeleteAsync()
        {
            // The confirmation closes first, so it is gone whatever the outcome.
            _confirmDelete = false;
            if (!_canManage || !IsEditing) return Task.CompletedTask;
            // Kept because CloseForm below clears _editingName and the message still needs it.
            var name = _editingName;

            bool ok = Engine.DeletePrinter(_editingId);
            // The reason is read right after the failed call, before CloseForm and Load run.
            var reason = ok ? "" : Engine.GetLastError();

            CloseForm();
            Load();

            // A reason starting with Still in use, in any letter case, gets advice to move those
            // purposes first; any other failure is shown as it is.
            if (ok)
                Say("Deleted " + name + ".", "alert-success");
            else if (reason.StartsWith("Still in use", StringComparison.OrdinalIgnoreCase))
                Say(name + " was not deleted. " + reason +
                     ". Choose another printer for those first, then delete it.", "alert-danger");
            else
                Say("Could not delete " + name + ": " + reason, "alert-danger");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Puts every form field back to its starting value, including _editingId back to 0 so
        /// IsEditing is false.
        /// </summary>
        private void ResetForm()
        {
            _editingId = 0;
            _editingName = "";
            _newName = "";
            _newTransport = "network";
            _newConnection = "";
            _newOwner = 0;
        }

        /// <summary>
        /// Asks this machine for its installed Windows printers and serial ports; the form lists
        /// them as choices.
        /// </summary>
        private void LoadDevices()
        {
            _windowsPrinters = Services.LocalDevices.WindowsPrinters();
            _serialPorts = Services.LocalDevices.SerialPorts();
        }

        private void SetTransport(string code)
        {
            // Tapping the tile already chosen keeps what has been typed.
            if (_newTransport == code) return;
            _newTransport = code;
            // An address for one transport means nothing for another, so the connection is cleared
            // on any change.
            _newConnection = "";
        }

        /// <summary>
        /// Puts a listed device into the connection field.
        /// </summary>
        private void PickDevice(string value)
        {
            _newConnection = value;
            // For a Windows printer with no name yet, its Windows name becomes the printer's name
            // as well.
            if (_newTransport == "windows" && string.IsNullOrWhiteSpace(_newName))
                _newName = value;
        }

        private void PadPress(string key)
        {
            // Typing stops at 40 characters; later key presses are ignored.
            if (_newConnection.Length >= 40) return;
            _newConnection += key;
        }

        private void PadColon() => PadPress(":");

        private void PadBack()
        {
            // Does nothing on an empty field.
            if (_newConnection.Length > 0)
                _newConnection = _newConnection.Substring(0, _newConnection.Length - 1);
        }

        private void PadClear() => _newConnection = "";

        /// <summary>
        /// Moves the owner register up or down by one step.
        /// </summary>
        private void StepOwner(int by)
        {
            // Clamped to 0..254: stepping down from 0 stays at 0 (Any), and stepping up from 254
            // stays at 254.
            _newOwner = Math.Clamp(_newOwner + by, 0, 254);
        }

        /// <summary>The register a device plugged into this machine is attached to.</summary>
        private int OwnerForSave =>
            _newTransport == "serial" || _newTransport == "windows"
                ? (Engine.IsMultiRegister ? _newOwner : Engine.RegisterNumber)
                : 0;

        /// <summary>
        /// Adds a new printer from the form, then closes the form and reloads so it appears in the
        /// list.
        /// </summary>
        private Task AddAsync()
        {
            // Checked again here even though the button is disabled when the form cannot be saved.
            if (!_canManage || !CanSave) return Task.CompletedTask;
            string name = _newName.Trim();

            // The name and connection are trimmed; a none printer is saved with an empty
            // connection. OwnerForSave gives 0 for network and none, and for serial or Windows the
            // stepper value on a multi-register store or this register's number otherwise.
            int id = Engine.AddPrinter(name, _newTransport,
                                        _newTransport == "none" ? "" : _newConnection.Trim(),
                                        OwnerForSave);
            // An id of 0 from the engine means the printer was not added; the form stays open so
            // the entry can be fixed.
            if (id == 0)
            {
                Say("Could not add the printer: " + Engine.GetLastError(), "alert-danger");
                return Task.CompletedTask;
            }
            CloseForm();
            Load();
            Say("Added " + name + ". Tap Test to check it, then choose it under What prints where.",
                "alert-success");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Saves the edited printer; on success every purpose pointing at it uses the new settings.
        /// </summary>
        private Task SaveEditAsync()
        {
            if (!_canManage || !CanSave) return Task.CompletedTask;
            string name = _newName.Trim();
            // The old name is used in the failure message, since the new one was not saved.
            var oldName = _editingName;

            // Same values as AddAsync, written over the printer with id _editingId.
            if (!Engine.UpdatePrinter(_editingId, name, _newTransport,
                                       _newTransport == "none" ? "" : _newConnection.Trim(),
                                       OwnerForSave))
            {
                // On failure the form stays open with the entered values.
                Say("Could not save " + oldName + ": " + Engine.GetLastError(), "alert-danger");
                return Task.CompletedTask;
            }
            CloseForm();
            Load();
            Say("Saved " + name + ". Everything set to print there uses the new settings. Tap Test to be sure.", "alert-success");
            return Task.CompletedTask;
        }
        #endregion

        #region Markup
        /// <summary>
        /// Draws the page body, then the open overlays after it in a fixed order: picker, form,
        /// delete confirmation, so the later ones sit on top.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ps-page");
            // Without level 6 only the lock notice is drawn.
            if (!_canUse)
            {
                builder.AddMarkupContent(2,
                    "<div class=\"alert alert-warning fs-6\"><i class=\"fa-solid fa-lock me-2\"></i>" +
                    "Printer setup needs security level 6. It decides where receipts and kitchen tickets come out.</div>");
            }
            else
            {
                // Each helper sits in its own region so it can number its frames from 0 without
                // clashing with this method's sequence numbers.
                builder.OpenRegion(3);
                RenderMain(builder);
                builder.CloseRegion();
            }
            builder.CloseElement();

            // The overlays are outside the page div, and each one is drawn only while its state
            // flag is set.
            if (_pickCode != null)
            {
                builder.OpenRegion(4);
                RenderPicker(builder);
                builder.CloseRegion();
            }
            if (_formOpen)
            {
                builder.OpenRegion(5);
                RenderForm(builder);
                builder.CloseRegion();
            }
            if (_confirmDelete)
            {
                builder.OpenRegion(6);
                RenderConfirmDelete(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>The message, the purposes card and the printers card.</summary>
        private void RenderMain(RenderTreeBuilder builder)
        {
            // Message box shown above the cards whenever there is text.
            if (!string.IsNullOrEmpty(_message))
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "ps-message alert " + _messageClass);
                // Clicking the message clears it, which hides it on the next render.
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _message = ""; }));
                builder.AddContent(3, _message);
                builder.CloseElement();
            }

            // What prints where
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card mb-4");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card-header border-0 pt-4");
            builder.OpenElement(14, "h4");
            builder.AddAttribute(15, "class", "card-title fw-bold mb-0");
            builder.AddMarkupContent(16, "<i class=\"fa-solid fa-diagram-project me-2\"></i> What prints where");
            // On a multi-register store the heading names this register, since the rows show its
            // view.
            builder.AddContent(17, Engine.IsMultiRegister ? " on register " + Engine.RegisterNumber : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "card-body pt-0");
            // An empty purpose list shows a note instead of rows.
            if (!_purposes.Any())
            {
                builder.AddMarkupContent(20, "<div class=\"text-muted fs-6\">No printing purposes are defined in this database.</div>");
            }
            else
            {
                foreach (var purpose in _purposes)
                {
                    // A region per purpose keeps each row's sequence numbers, which start at 0,
                    // apart from this method's own.
                    builder.OpenRegion(21);
                    RenderPurposeRow(builder, purpose);
                    builder.CloseRegion();
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // Printers
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "card");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "card-header border-0 pt-4 d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(34, "<h4 class=\"card-title fw-bold mb-0\"><i class=\"fa-solid fa-print me-2\"></i>Printers</h4>");
            // The Add a printer button is shown only with level 8.
            if (_canManage)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn btn-primary ps-btn");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartAdd));
                builder.AddMarkupContent(38, "<i class=\"fa-solid fa-plus me-2\"></i>Add a printer");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "card-body pt-0");
            if (!_printers.Any())
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "text-muted fs-6");
                builder.AddContent(43, "No printers yet. ");
                // The empty-list hint depends on whether this user can add printers.
                builder.AddContent(44, _canManage ? "Tap Add a printer, test it, then choose it above." : "A level 8 manager adds them here.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "ps-printers");
                foreach (var printer in _printers)
                {
                    builder.OpenRegion(47);
                    RenderPrinter(builder, printer);
                    builder.CloseRegion();
                }
                builder.CloseElement();
            }
            // Users below level 8 are told why the management buttons are missing.
            if (!_canManage)
            {
                builder.AddMarkupContent(48,
                    "<div class=\"text-muted fs-7 mt-3\"><i class=\"fa-solid fa-lock me-1\"></i>" +
                    "Adding, editing, turning off or deleting a printer needs security level 8.</div>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// One purpose row: where it prints now, and the buttons to change it.
        /// </summary>
        private void RenderPurposeRow(RenderTreeBuilder builder, Services.Interop.InteropPrinterPurpose purpose)
        {
            // Load makes a row for each purpose, so this lookup always finds one after Load.
            var row = _rows[purpose.Code];
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ps-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ps-row-what");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "fw-bold fs-4");
            builder.AddContent(6, purpose.Description);
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "fs-6 mt-1");
            // Resolved decides between the green printer badge and the red no-printer badge.
            if (row.Resolved.HasValue)
            {
                builder.AddMarkupContent(9, "<span class=\"text-muted me-1\">Prints to</span>");
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "badge bg-success fs-7");
                builder.AddContent(12, row.Resolved.Value.Name);
                builder.CloseElement();
                // The override badge appears only when a printer resolved and OverrideId is
                // nonzero.
                if (row.OverrideId != 0)
                    builder.AddMarkupContent(13, "<span class=\"badge bg-warning text-dark fs-7 ms-1\">temporary override</span>");
            }
            else
            {
                builder.AddMarkupContent(14,
                    "<span class=\"badge bg-danger fs-7\">No printer</span> " +
                    "<span class=\"text-muted ms-1\">falls back to the Windows print window</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ps-row-actions");
            // Clear override appears whenever an override id is set, even when nothing resolved.
            if (row.OverrideId != 0)
            {
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "class", "btn btn-warning ps-btn");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearOverrideAsync(purpose)));
                builder.AddContent(20, "Clear override");
                builder.CloseElement();
            }
            // Multi-register stores get two buttons, one per scope; single-register stores get one
            // Change button.
            if (Engine.IsMultiRegister)
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn btn-outline-primary ps-btn ps-btn-two");
                // Opens the picker scoped to this register only.
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(purpose, Engine.RegisterNumber)));
                builder.AddMarkupContent(24, "<span class=\"ps-btn-label\">This register</span>");
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "fw-bold");
                // A register with no printer of its own shows Store default, since it follows the
                // default.
                builder.AddContent(27, row.RegisterPrinterId == 0 ? "Store default" : NameOf(row.RegisterPrinterId));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "class", "btn btn-outline-primary ps-btn ps-btn-two");
                // Register 0 in OpenPicker means the store default is being edited.
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(purpose, 0)));
                builder.AddMarkupContent(31, "<span class=\"ps-btn-label\">Store default</span>");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "fw-bold");
                // A store default of 0 shows None.
                builder.AddContent(34, row.DefaultPrinterId == 0 ? "None" : NameOf(row.DefaultPrinterId));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn btn-primary ps-btn");
                // On a single register the picker edits register 0, the store default; PickAsync
                // then clears any entry for this register so it cannot shadow the new default.
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPicker(purpose, 0)));
                builder.AddMarkupContent(38, "<i class=\"fa-solid fa-right-left me-2\"></i>Change");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// One printer card: name, how it is reached, owner register, and its action buttons.
        /// </summary>
        private void RenderPrinter(RenderTreeBuilder builder, Services.Interop.InteropPrinterInfo printer)
        {
            bool off = printer.Active == 0;
            bool testing = _testingId == printer.PrinterId;

            builder.OpenElement(0, "div");
            // Off printers get an extra class and an off badge.
            builder.AddAttribute(1, "class", "ps-printer " + (off ? "ps-printer-off" : ""));

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ps-printer-what");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "fw-bold fs-4");
            builder.AddContent(6, printer.Name);
            if (off)
                builder.AddMarkupContent(7, "<span class=\"badge bg-secondary fs-8 ms-1\">off</span>");
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "text-muted fs-6");
            builder.AddContent(10, HowText(printer));
            builder.CloseElement();
            // The owner line appears only on a multi-register store and only when the owner is not
            // 0 (Any).
            if (printer.OwnerRegister != 0 && Engine.IsMultiRegister)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "text-muted fs-7");
                builder.AddContent(13, "attached to register " + printer.OwnerRegister);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ps-printer-actions");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "class", "btn btn-primary ps-btn");
            // Only the printer being tested has its Test button disabled; other printers can still
            // be tested.
            builder.AddAttribute(18, "disabled", testing);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestAsync(printer)));
            builder.AddMarkupContent(20, testing
                ? "<span class=\"spinner-border spinner-border-sm me-2\"></span><span>Testing</span>"
                : "<i class=\"fa-solid fa-receipt me-2\"></i><span>Test</span>");
            builder.CloseElement();
            if (_canManage)
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn btn-light ps-btn");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(printer)));
                builder.AddMarkupContent(24, "<i class=\"fa-solid fa-pen me-2\"></i>Edit");
                builder.CloseElement();

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "btn btn-light ps-btn");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActiveAsync(printer)));
                builder.AddContent(28, off ? "Turn on" : "Turn off");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>The sheet that picks the printer for one purpose.</summary>
        private void RenderPicker(RenderTreeBuilder builder)
        {
            // Sheet for choosing the printer for the open purpose; it is drawn only while
            // _pickCode is set.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ps-backdrop");
            // Clicking the backdrop closes the picker without saving.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ps-sheet");
            // Stops clicks inside the sheet from reaching the backdrop, which would close it.
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "ps-sheet-head");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "fw-bold fs-3");
            builder.AddContent(10, _pickDescription + " prints to");
            builder.CloseElement();
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-muted fs-6");
            builder.AddContent(13, PickScopeText);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "ps-sheet-body");
            // Lists active printers plus the current one even when it is off, so the current
            // choice stays visible; an off printer is marked with (off).
            foreach (var choice in _printers.Where(p => p.Active != 0 || p.PrinterId == _pickCurrent))
            {
                builder.OpenRegion(16);
                RenderChoice(builder, choice.Name,
                             HowText(choice) + (choice.Active == 0 ? " (off)" : ""),
                             choice.PrinterId == _pickCurrent,
                             () => PickAsync(choice.PrinterId));
                builder.CloseRegion();
            }
            builder.OpenRegion(17);
            // The extra choice with id 0 always appears: no printer, or store default on a single
            // register of a multi-register store.
            RenderChoice(builder, PickNoneTitle, PickNoneText, _pickCurrent == 0, () => PickAsync(0));
            builder.CloseRegion();
            // When no printer is active, a note asks to add one first.
            if (!_printers.Any(p => p.Active != 0))
                builder.AddMarkupContent(18, "<div class=\"text-muted fs-6 mt-2\">There is no printer to choose yet. Add one first.</div>");
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "ps-sheet-foot");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn btn-light ps-btn w-100");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePicker));
            builder.AddContent(24, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// One tappable choice. The chosen one is drawn as primary with a check mark, and tapping
        /// runs onPick.
        /// </summary>
        private void RenderChoice(RenderTreeBuilder builder, string title, string hint, bool chosen, Func<Task> onPick)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "btn ps-choice " + (chosen ? "btn-primary" : "btn-light"));
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onPick));
            builder.OpenElement(3, "span");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "d-block fw-bold fs-4");
            builder.AddContent(6, title);
            builder.CloseElement();
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "d-block fs-7 opacity-75");
            builder.AddContent(9, hint);
            builder.CloseElement();
            builder.CloseElement();
            if (chosen)
                builder.AddMarkupContent(10, "<i class=\"fa-solid fa-check fs-3\"></i>");
            builder.CloseElement();
        }

        /// <summary>The add/edit sheet.</summary>
        private void RenderForm(RenderTreeBuilder builder)
        {
            // The add/edit sheet. Its backdrop has no click handler, so only Cancel closes it.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ps-backdrop");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ps-sheet ps-sheet-wide");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ps-sheet-head");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "fw-bold fs-3");
            builder.AddContent(8, IsEditing ? "Edit " + _editingName : "Add a printer");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "ps-sheet-body");
            builder.OpenRegion(11);
            RenderTransportTiles(builder);
            builder.CloseRegion();
            builder.OpenRegion(12);
            RenderConnection(builder);
            builder.CloseRegion();
            // The owner stepper is shown only for serial or Windows printers on a multi-register
            // store; on a single register OwnerForSave uses this register.
            if ((_newTransport == "serial" || _newTransport == "windows") && Engine.IsMultiRegister)
            {
                builder.OpenRegion(13);
                RenderOwner(builder);
                builder.CloseRegion();
            }
            builder.OpenRegion(14);
            RenderNameChoice(builder);
            builder.CloseRegion();
            // The delete section appears only while editing an existing printer.
            if (IsEditing)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "ps-danger");
                builder.AddMarkupContent(17,
                    "<div class=\"ps-label\">Remove this printer</div>" +
                    "<div class=\"text-muted fs-7 mb-2\">For a printer added by mistake or gone for good. If it is coming back, turn it off instead.</div>");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-outline-danger ps-btn");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskDelete));
                builder.AddMarkupContent(21, "<i class=\"fa-solid fa-trash me-2\"></i>Delete printer");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "ps-sheet-foot d-flex gap-3");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-light ps-btn flex-grow-1");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseForm));
            builder.AddContent(27, "Cancel");
            builder.CloseElement();
            if (IsEditing)
            {
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "class", "btn btn-primary ps-btn flex-grow-1");
                // Save and Add are disabled until CanSave holds; their handlers check it again.
                builder.AddAttribute(30, "disabled", !CanSave);
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
                builder.AddMarkupContent(32, "<i class=\"fa-solid fa-check me-2\"></i>Save changes");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "btn btn-primary ps-btn flex-grow-1");
                builder.AddAttribute(35, "disabled", !CanSave);
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
                builder.AddMarkupContent(37, "<i class=\"fa-solid fa-plus me-2\"></i>Add printer");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws one tile per transport; the selected code is drawn as primary.
        /// </summary>
        private void RenderTransportTiles(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"ps-label\">1. How it connects</div>");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "ps-tiles");
            foreach (var tile in Transports)
            {
                builder.OpenElement(3, "button");
                builder.AddAttribute(4, "class", "btn ps-tile " + (_newTransport == tile.Code ? "btn-primary" : "btn-light"));
                // SetTransport clears the connection only when the transport actually changes.
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTransport(tile.Code)));
                builder.OpenElement(6, "i");
                builder.AddAttribute(7, "class", tile.Icon + " fs-2 mb-2");
                builder.CloseElement();
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "d-block fw-bold fs-5");
                builder.AddContent(10, tile.Title);
                builder.CloseElement();
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "d-block fs-8 opacity-75");
                builder.AddContent(13, tile.Hint);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>Step 2: where the printer is, by transport.</summary>
        private void RenderConnection(RenderTreeBuilder builder)
        {
            // Step two changes with the transport: keypad and address field for network, device
            // lists with a typed fallback for Windows and serial, and a note only for none.
            if (_newTransport == "network")
            {
                builder.AddMarkupContent(0, "<div class=\"ps-label\">2. The printer's address</div>");
                builder.OpenRegion(1);
                // numeric is true here, so touch devices get a number keyboard; the keypad below
                // also edits the same field.
                RenderInput(builder, "form-control form-control-lg ps-input", "192.168.1.50", true, true,
                            _newConnection, value => _newConnection = value);
                builder.CloseRegion();
                builder.AddMarkupContent(2,
                    "<div class=\"text-muted fs-7 mt-1 mb-2\">The IP address printed on the printer's own test slip. " +
                    "Port 9100 is used unless you add another, as in 192.168.1.50:9101.</div>");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "ps-pad");
                foreach (var key in PadKeys)
                {
                    builder.OpenElement(5, "button");
                    builder.AddAttribute(6, "class", "btn btn-light ps-key");
                    // foreach declares a fresh key on each pass, so each button appends its own
                    // key.
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PadPress(key)));
                    builder.AddContent(8, key);
                    builder.CloseElement();
                }
                builder.OpenElement(9, "button");
                builder.AddAttribute(10, "class", "btn btn-light ps-key");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PadBack));
                builder.AddMarkupContent(12, "<i class=\"fa-solid fa-delete-left\"></i>");
                builder.CloseElement();
                builder.OpenElement(13, "button");
                builder.AddAttribute(14, "class", "btn btn-light ps-key");
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PadColon));
                builder.AddContent(16, ":");
                builder.CloseElement();
                builder.OpenElement(17, "button");
                builder.AddAttribute(18, "class", "btn btn-light ps-key ps-key-wide");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PadClear));
                builder.AddContent(20, "Clear");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_newTransport == "windows")
            {
                builder.AddMarkupContent(21, "<div class=\"ps-label\">2. Which Windows printer</div>");
                if (_windowsPrinters.Any())
                {
                    foreach (var device in _windowsPrinters)
                    {
                        // Matches are found ignoring case and surrounding spaces, so a typed name
                        // still marks its listed device.
                        bool chosen = SameText(_newConnection, device);
                        builder.OpenElement(22, "button");
                        builder.AddAttribute(23, "class", "btn ps-choice " + (chosen ? "btn-primary" : "btn-light"));
                        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDevice(device)));
                        builder.OpenElement(25, "span");
                        builder.AddAttribute(26, "class", "fw-bold fs-5");
                        builder.AddContent(27, device);
                        builder.CloseElement();
                        if (chosen)
                            builder.AddMarkupContent(28, "<i class=\"fa-solid fa-check fs-3\"></i>");
                        builder.CloseElement();
                    }
                    builder.AddMarkupContent(29, "<div class=\"text-muted fs-7 mt-2 mb-1\">Not listed? Type its Windows name:</div>");
                }
                else
                {
                    builder.AddMarkupContent(30, "<div class=\"text-muted fs-7 mb-1\">No printers found in Windows on this machine. Type the Windows name:</div>");
                }
                builder.OpenRegion(31);
                RenderInput(builder, "form-control form-control-lg ps-input", "Star TSP100 Cutter", false, true,
                            _newConnection, value => _newConnection = value);
                builder.CloseRegion();
            }
            else if (_newTransport == "serial")
            {
                builder.AddMarkupContent(32, "<div class=\"ps-label\">2. Which port</div>");
                if (_serialPorts.Any())
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "class", "ps-tiles ps-tiles-small");
                    foreach (var port in _serialPorts)
                    {
                        builder.OpenElement(35, "button");
                        // The same loose match marks the selected port tile.
                        builder.AddAttribute(36, "class", "btn ps-tile " + (SameText(_newConnection, port) ? "btn-primary" : "btn-light"));
                        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDevice(port)));
                        builder.OpenElement(38, "span");
                        builder.AddAttribute(39, "class", "fw-bold fs-4");
                        builder.AddContent(40, port);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(41, "<div class=\"text-muted fs-7 mt-2 mb-1\">Not listed? Type the port:</div>");
                }
                else
                {
                    builder.AddMarkupContent(42, "<div class=\"text-muted fs-7 mb-1\">No serial ports found on this machine. Type the port:</div>");
                }
                builder.OpenRegion(43);
                RenderInput(builder, "form-control form-control-lg ps-input", "COM1", false, true,
                            _newConnection, value => _newConnection = value);
                builder.CloseRegion();
            }
            else
            {
                // For none there is no connection to enter, and RenderNameChoice calls its step 2.
                builder.AddMarkupContent(44,
                    "<div class=\"text-muted fs-6 mb-2\">Nothing is printed. Use this for a till with no printer yet: sales still ring.</div>");
            }
        }

        /// <summary>Which register a device on this machine belongs to.</summary>
        private void RenderOwner(RenderTreeBuilder builder)
        {
            // Stepper for the owner register; 0 is shown as Any.
            builder.AddMarkupContent(0, "<div class=\"ps-label\">Attached to register</div>");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "ps-stepper");
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", "btn btn-light ps-key");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepOwner(-1)));
            builder.AddMarkupContent(6, "<i class=\"fa-solid fa-minus\"></i>");
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "ps-stepper-value");
            builder.AddContent(9, _newOwner == 0 ? "Any" : _newOwner.ToString());
            builder.CloseElement();
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "btn btn-light ps-key");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepOwner(1)));
            builder.AddMarkupContent(13, "<i class=\"fa-solid fa-plus\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14,
                "<div class=\"text-muted fs-7 mt-1\">Any, if every till can reach it. A device on a COM port can only be " +
                "driven by the machine it is plugged into.</div>");
        }

        /// <summary>
        /// Name step: preset buttons plus a free text box bound to _newName.
        /// </summary>
        private void RenderNameChoice(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ps-label");
            // The step number is 2 for none, which has no connection step, and 3 otherwise.
            builder.AddContent(2, (_newTransport == "none" ? "2" : "3") + ". What to call it");
            builder.CloseElement();
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ps-presets");
            foreach (var preset in NamePresets)
            {
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "class", "btn ps-btn " + (SameText(_newName, preset) ? "btn-primary" : "btn-light"));
                // A preset replaces whatever name was typed.
                builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newName = preset; }));
                builder.AddContent(8, preset);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenRegion(9);
            RenderInput(builder, "form-control form-control-lg ps-input mt-2", "Or type a name", false, false,
                        _newName, value => _newName = value);
            builder.CloseRegion();
        }

        /// <summary>A text box bound as it is typed.</summary>
        private void RenderInput(RenderTreeBuilder builder, string cssClass, string placeholder, bool numeric,
                                 bool noSpellcheck, string value, Action<string> setValue)
        {
            // A text input bound on every keystroke, as @bind with the oninput event would be.
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "class", cssClass);
            // decimal input mode brings up a number keyboard with a decimal point on touch
            // devices.
            if (numeric)
                builder.AddAttribute(2, "inputmode", "decimal");
            builder.AddAttribute(3, "autocomplete", "off");
            if (noSpellcheck)
                builder.AddAttribute(4, "spellcheck", "false");
            builder.AddAttribute(5, "placeholder", placeholder);
            builder.AddAttribute(6, "value", BindConverter.FormatValue(value));
            // The binder calls setValue with the typed text on each input event.
            builder.AddAttribute(7, "oninput", EventCallback.Factory.CreateBinder(this, setValue, value));
            // Tells the renderer the browser itself updates value, so the diff keeps the field in
            // step with typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }

        /// <summary>
        /// Confirmation sheet over the form. Its backdrop has no click handler, so only Cancel or
        /// Delete closes it.
        /// </summary>
        private void RenderConfirmDelete(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ps-backdrop");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ps-sheet");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "ps-sheet-head");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "fw-bold fs-3");
            builder.AddContent(8, "Delete " + _editingName + "?");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(9,
                "<div class=\"ps-sheet-body\"><div class=\"fs-5 mb-2\">It is removed from this store's printers. This cannot be undone.</div>" +
                "<div class=\"text-muted fs-6\">A printer that something still prints to is not deleted; you are told what uses it.</div></div>");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "ps-sheet-foot d-flex gap-3");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn btn-light ps-btn flex-grow-1");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
            builder.AddContent(15, "Cancel");
            builder.CloseElement();
            builder.OpenElement(16, "button");
            // DeleteAsync closes this sheet and the form whatever the result.
            builder.AddAttribute(17, "class", "btn btn-danger ps-btn");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            builder.AddMarkupContent(19, "<i class=\"fa-solid fa-trash me-2\"></i>Delete");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        #endregion

        #region Rendering helpers
        /// <summary>True while a printer is being edited rather than added.</summary>
        private bool IsEditing => _editingId != 0;

        /// <summary>
        /// The name must not be blank, and the connection must not be blank unless the transport is
        /// none.
        /// </summary>
        private bool CanSave =>
            !string.IsNullOrWhiteSpace(_newName) &&
            (_newTransport == "none" || !string.IsNullOrWhiteSpace(_newConnection));
        #endregion

        /// <summary>
        /// Null counts as empty; both sides are trimmed and compared ignoring case, so " com1"
        /// matches "COM1".
        /// </summary>
        private static bool SameText(string a, string b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The plain-words description of how a printer is reached.</summary>
        private static string HowText(Services.Interop.InteropPrinterInfo printer)
        {
            // A null transport is treated as empty and falls to the default case.
            switch (printer.Transport ?? "")
            {
                case "network": return "Network, " + printer.Connection;
                case "serial": return "Serial port " + printer.Connection;
                case "windows": return "Windows printer: " + printer.Connection;
                case "none": return "No printing. Output is discarded.";
                // Any other transport shows its code and connection; Trim removes the stray space
                // when one is empty.
                default: return (printer.Transport + " " + printer.Connection).Trim();
            }
        }

        /// <summary>A printer's name for the screen. An id with no printer behind it is said as one.</summary>
        private string NameOf(int printerId)
        {
            // 0 reads as store default.
            if (printerId == 0) return "store default";
            var printer = _printers.FirstOrDefault(p => p.PrinterId == printerId);
            // No matching id gives the default value, whose Name is null, so the text becomes
            // printer plus the id, for example printer 7.
            return printer.Name ?? "printer " + printerId;
        }

        /// <summary>
        /// Sets the message and its alert class together; RenderMain shows it until it is clicked
        /// or replaced.
        /// </summary>
        private void Say(string text, string cssClass)
        {
            _message = text;
            _messageClass = cssClass;
        }
    }
}
