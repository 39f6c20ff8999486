/*
 * Renders a manager-only setup page for one point-of-sale machine and runs its buttons: the
 * register number, the database the app will open on its next start, cloud enrolment, a manual
 * sync, the till window, the card terminal and the idle sign-out time. OnInitializedAsync checks
 * security level 8 first, and only for a manager does it copy current values from the engine and
 * services into private fields. BuildRenderTree draws one card per topic from those fields. Each
 * handler writes through the engine or a service and then reloads or re-reads what it changed, so
 * the page shows stored values rather than what was typed. The async handlers set a busy flag
 * before awaiting and clear it in finally, which keeps their buttons disabled while they run.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GarmeTo.POS.Shared;
using GarmeTo.POS.Services.UI;
using GarmeTo.POS.Services.Sync;
using GarmeTo.POS.Services.Licensing;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The page is reached at /RegisterSetup. SetPageHeader, awaited in OnInitializedAsync, comes from
/// the base class.
/// </summary>
[Route("/RegisterSetup")]
public class RegisterSetup : CosmicMainLayoutPageComponentBase
{
    /// <summary>
    /// The card-terminal client. The page reads its LocalOverride, IsConfigured, Environment, Epi,
    /// Label and CustomerTimeout, and calls its settle, test, clear and override methods.
    /// </summary>
    [Inject] private Services.Payments.ValorConnectClient Valor { get; set; } = default!;
    /// <summary>
    /// Drives the app window: till mode on or off, exit and restart.
    /// </summary>
    [Inject] private TillWindowService TillWindow { get; set; } = default!;
    /// <summary>
    /// Supplies the sync status text shown on the page, and runs a manual sync or an immediate
    /// terminal pull on request.
    /// </summary>
    [Inject] private BackofficeSyncService SyncService { get; set; } = default!;
    /// <summary>
    /// Supplies enrolment state, claims and messages for the enrolment card, and performs the
    /// enrolment itself.
    /// </summary>
    [Inject] private LicenceService Licence { get; set; } = default!;
    [Inject] private Services.PosSessionService Session { get; set; } = default!;
    /// <summary>
    /// Engine facade used throughout the page: per-machine settings and secrets, config values,
    /// database settings, the register number, the schema versions and the security check.
    /// </summary>
    [Inject] private Services.Interop.PosEngine Engine { get; set; } = default!;

    // Card terminal (Valor) fields, drawn from the vault when the page loads.
    private string _valorEpi = "";
    /// <summary>
    /// Only ever "staging" or "production" here. LoadValor maps any other environment reported by
    /// the client to "staging".
    /// </summary>
    private string _valorEnv = "staging";
    /// <summary>
    /// Asked for only when the environment is production, but it is saved, trimmed, whatever the
    /// environment.
    /// </summary>
    private string _valorBaseUrl = "";
    /// <summary>
    /// Kept as text so that blank can mean "the terminal's own limit". SaveValor accepts blank or a
    /// whole number from 10 to 300.
    /// </summary>
    private string _valorTimeout = "";
    /// <summary>
    /// The four key boxes only ever hold a newly typed value. LoadValor blanks them, so a stored
    /// secret is never read back into the page.
    /// </summary>
    private string _valorAppId = "";
    private string _valorAppKey = "";
    private string _valorChannel = "";
    private string _valorIsv = "";
    /// <summary>
    /// One message and one CSS class are shared by every card-terminal action, so whichever action
    /// finishes last decides what is shown.
    /// </summary>
    private string _valorMessage = "";
    private string _valorMessageClass = "text-success";

    // True once a key is saved, so an empty box reads as "leave it"
    // rather than "you knocked it out".
    private bool _valorHasAppId, _valorHasAppKey, _valorHasChannel, _valorHasIsv;
    /// <summary>
    /// Busy flags that disable the matching card-terminal buttons while their awaits run.
    /// </summary>
    private bool _valorTesting, _valorRefreshing, _valorSettling;
    /// <summary>
    /// Read from the window service at load. A change to the switch does nothing until Apply is
    /// pressed.
    /// </summary>
    private bool _tillMode;
    private string _tillMessage = "";
    /// <summary>
    /// Both buttons share this field. Pressing Exit and then Restart arms restart instead of
    /// exiting, so only two presses of the same button in a row act.
    /// </summary>
    private string _exitArmed = ""; // "exit" or "restart" once asked, acts on the second

    // Idle log-off, seconds of inactivity before the sign-out, 0 = off.
    private int _idleSeconds;
    private string _idleMessage = "";

    /// <summary>
    /// Shared by Sync now and Load the sample menu, so running either one disables the other.
    /// </summary>
    private bool _syncing;
    private string _syncMessage = "";
    /// <summary>
    /// Decides whether the sample-menu button appears. It is rechecked after an install so the
    /// button goes away once the menu exists.
    /// </summary>
    private bool _tillIsEmpty;

    // GarmeTo (cloud) enrolment.
    private bool _enrolling;
    /// <summary>
    /// Only matters once the till is enrolled. An unenrolled till always shows the enrolment form.
    /// </summary>
    private bool _showEnrolForm;
    private string _enrolServer = "https://backoffice.example";
    /// <summary>
    /// Cleared after a successful enrolment, so a one-time code is not left in the box.
    /// </summary>
    private string _enrolCode = "";
    private string _enrolMessage = "";
    private string _enrolMessageClass = "alert-info";

    // This register's number.
    private bool _isManager;
    /// <summary>
    /// Zero means the engine reports no register number for this machine.
    /// </summary>
    private int _registerNumber;
    private bool _isBackOffice;
    /// <summary>
    /// Defaults to 1 when the machine has no number yet, because the input accepts 1..254.
    /// </summary>
    private int _editRegisterNumber; // what is in the box, which can differ until saved
    private string _registerMessage = "";
    private string _registerMessageClass = "alert-info";

    // Where this register's data lives.
    private string _backend = "sqlite";
    private string _host = "";
    /// <summary>
    /// 5433 is both the starting value and the fallback used by Load when the stored port is zero
    /// or negative.
    /// </summary>
    private int _port = 5433;
    private string _database = "garmeto_store";
    private string _user = "garmeto";
    /// <summary>
    /// Also cleared after the password is stored successfully, so the box never holds a saved
    /// password.
    /// </summary>
    private string _password = ""; // never preloaded, and left empty to keep
    /// <summary>
    /// Taken from the stored settings' HasPassword flag. It decides between the "stored" and "not
    /// set" badges and the keep-it placeholder.
    /// </summary>
    private bool _hasPassword;
    private string _dbMessage = "";
    private string _dbMessageClass = "alert-info";
    /// <summary>
    /// What this process actually opened, from DescribeDatabase. It is not the form's values, which
    /// only apply after a restart.
    /// </summary>
    private string _activeDatabase = "";
    /// <summary>
    /// Set by a fully successful database save and not cleared anywhere on this page. It shows the
    /// restart banner and qualifies the test-failure message.
    /// </summary>
    private bool _restartNeeded;
    private bool _testing;

    /// <summary>
    /// The version this process runs on and the version this build expects. A mismatch is flagged
    /// in the "Currently running" card.
    /// </summary>
    private int _schemaVersion;
    private int _expectedSchema;

	/// <summary>
	/// The markup is built by hand with sequence numbers. Each call site keeps a fixed number, and
	/// each conditional branch uses its own numbers, so the renderer's diff can match elements
	/// between renders. Renumbering or reusing a number within a branch breaks that matching.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "row g-4");
		// A non-manager sees only this warning. The fields below were never loaded for them, so
		// nothing else may render.
		if (!_isManager)
		{
			builder.AddMarkupContent(2, "<div class=\"col-12\"><div class=\"alert alert-warning\"><i class=\"fa-solid fa-lock me-2\"></i> Register setup is manager-only. It decides which till this machine is and which database the store runs on. </div></div>");
			// Closes the outer row opened above. Without it the early return would leave an
			// element open.
			builder.CloseElement();
			return;
		}

		// This register
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "col-md-6");
		builder.OpenElement(5, "div");
		builder.AddAttribute(6, "class", "card h-100");
		builder.AddMarkupContent(7, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-cash-register me-2\"></i>This Register </h5></div> ");
		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "card-body pt-0");
		// Zero is treated as "no number". The badge and number display need a real value.
		if (_registerNumber == 0)
		{
			builder.AddMarkupContent(10, "<div class=\"alert alert-danger py-2 fs-7\"><i class=\"fa-solid fa-triangle-exclamation me-2\"></i> <strong>This till has no register number.</strong> It will still take orders, but its sales and its cash drawer cannot be attributed to it at end of day. Set one below. </div>");
		}
		else
		{
			builder.OpenElement(11, "div");
			builder.AddAttribute(12, "class", "d-flex align-items-center mb-3");
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "display-4 fw-bold me-3");
			builder.AddContent(15, _registerNumber);
			builder.CloseElement();
			builder.AddMarkupContent(16, " ");
			builder.OpenElement(17, "div");
			// Whether this is the back office is the engine's own flag, re-read after saving. It
			// is not worked out from the number here.
			if (_isBackOffice)
				builder.AddMarkupContent(18, "<span class=\"badge bg-info\">Back office</span> <div class=\"text-muted fs-8 mt-1\"> 99 is the back office by convention, inherited from the legacy system. </div>");
			else
				builder.AddMarkupContent(19, "<span class=\"badge bg-success\">Till</span>");
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "mb-3");
		builder.AddMarkupContent(22, "<label class=\"form-label fw-bold fs-7\">Register number</label> ");
		builder.OpenElement(23, "input");
		builder.AddAttribute(24, "type", "number");
		builder.AddAttribute(25, "class", "form-control");
		// min and max only limit the browser's spinner. A typed 300 still reaches the field, so
		// SaveRegisterNumber checks the range again.
		builder.AddAttribute(26, "min", "1");
		builder.AddAttribute(27, "max", "254");
		// This is a two-way binding written out in full. The value is formatted with the invariant
		// culture, onchange parses it back into an int, and SetUpdatesAttributeName tells the
		// renderer which attribute the event changes.
		builder.AddAttribute(28, "value", BindConverter.FormatValue(_editRegisterNumber, CultureInfo.InvariantCulture));
		builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _editRegisterNumber = value, _editRegisterNumber, CultureInfo.InvariantCulture));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.AddMarkupContent(30, " <div class=\"form-text fs-8\"> 1&ndash;254, unique within the store. 99 means the back office. Resolved from this machine's settings, falling back to the last part of its IP address &mdash; so a replacement till on the same static address becomes the same register automatically. </div>");
		builder.CloseElement();
		builder.AddMarkupContent(31, " ");
		builder.OpenElement(32, "button");
		builder.AddAttribute(33, "class", "btn btn-primary");
		// Saves through the engine and then re-reads the number the engine reports.
		builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRegisterNumber));
		builder.AddMarkupContent(35, " Save register number ");
		builder.CloseElement();
		// The message block is left out entirely until a save has produced text.
		if (!string.IsNullOrEmpty(_registerMessage))
		{
			builder.OpenElement(36, "div");
			builder.AddAttribute(37, "class", $"alert {_registerMessageClass} py-2 mt-3 fs-7");
			builder.AddContent(38, _registerMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Database
		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "col-md-6");
		builder.OpenElement(42, "div");
		builder.AddAttribute(43, "class", "card h-100");
		builder.AddMarkupContent(44, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-database me-2\"></i>Database </h5></div> ");
		builder.OpenElement(45, "div");
		builder.AddAttribute(46, "class", "card-body pt-0");
		builder.OpenElement(47, "div");
		builder.AddAttribute(48, "class", "mb-3");
		builder.AddMarkupContent(49, "<label class=\"form-label fw-bold fs-7\">Where the data lives</label> ");
		builder.OpenElement(50, "select");
		builder.AddAttribute(51, "class", "form-select");
		// Bound like the inputs. Picking an option re-renders the page, which shows or hides the
		// server fields below.
		builder.AddAttribute(52, "value", BindConverter.FormatValue(_backend));
		builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _backend = value, _backend));
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(54, "option");
		builder.AddAttribute(55, "value", "sqlite");
		builder.AddContent(56, "This machine only (SQLite)");
		builder.CloseElement();
		builder.AddMarkupContent(57, " ");
		builder.OpenElement(58, "option");
		builder.AddAttribute(59, "value", "postgres");
		builder.AddContent(60, "A store server (PostgreSQL)");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(61, " <div class=\"form-text fs-8\"> A single-till store keeps SQLite and needs nothing else. Choose a store server only when more than one register shares the data &mdash; and never put the SQLite file on a shared folder, which appears to work and corrupts the database. </div>");
		builder.CloseElement();
		// With SQLite chosen these fields are hidden, but their last values stay in the page's
		// fields and are still sent by SaveDbConfig.
		if (_backend == "postgres")
		{
			builder.OpenElement(62, "div");
			builder.AddAttribute(63, "class", "row g-2 mb-3");
			builder.OpenElement(64, "div");
			builder.AddAttribute(65, "class", "col-8");
			builder.AddMarkupContent(66, "<label class=\"form-label fw-bold fs-7\">Server address</label> ");
			builder.OpenElement(67, "input");
			builder.AddAttribute(68, "class", "form-control");
			builder.AddAttribute(69, "placeholder", "192.168.1.10");
			builder.AddAttribute(70, "value", BindConverter.FormatValue(_host));
			builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _host = value, _host));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(72, "div");
			builder.AddAttribute(73, "class", "col-4");
			builder.AddMarkupContent(74, "<label class=\"form-label fw-bold fs-7\">Port</label> ");
			builder.OpenElement(75, "input");
			builder.AddAttribute(76, "type", "number");
			builder.AddAttribute(77, "class", "form-control");
			builder.AddAttribute(78, "value", BindConverter.FormatValue(_port, CultureInfo.InvariantCulture));
			builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _port = value, _port, CultureInfo.InvariantCulture));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(80, "div");
			builder.AddAttribute(81, "class", "row g-2 mb-3");
			builder.OpenElement(82, "div");
			builder.AddAttribute(83, "class", "col-6");
			builder.AddMarkupContent(84, "<label class=\"form-label fw-bold fs-7\">Database</label> ");
			builder.OpenElement(85, "input");
			builder.AddAttribute(86, "class", "form-control");
			builder.AddAttribute(87, "value", BindConverter.FormatValue(_database));
			builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _database = value, _database));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(89, "div");
			builder.AddAttribute(90, "class", "col-6");
			builder.AddMarkupContent(91, "<label class=\"form-label fw-bold fs-7\">User</label> ");
			builder.OpenElement(92, "input");
			builder.AddAttribute(93, "class", "form-control");
			builder.AddAttribute(94, "value", BindConverter.FormatValue(_user));
			builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _user = value, _user));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(96, "div");
			builder.AddAttribute(97, "class", "mb-3");
			builder.OpenElement(98, "label");
			builder.AddAttribute(99, "class", "form-label fw-bold fs-7");
			builder.AddMarkupContent(100, " Password ");
			// The badge follows the stored flag, not the box. An empty box with "stored" means the
			// saved password will be kept.
			builder.AddMarkupContent(101, _hasPassword
				? "<span class=\"badge bg-success ms-2\">stored</span>"
				: "<span class=\"badge bg-secondary ms-2\">not set</span>");
			builder.CloseElement();
			builder.OpenElement(102, "input");
			builder.AddAttribute(103, "type", "password");
			builder.AddAttribute(104, "class", "form-control");
			builder.AddAttribute(105, "placeholder", _hasPassword ? "leave blank to keep the stored password" : "");
			// Load never fills this, so the box starts empty. SaveDbConfig sends it only when it
			// is non-empty.
			builder.AddAttribute(106, "value", BindConverter.FormatValue(_password));
			builder.AddAttribute(107, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _password = value, _password));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.AddMarkupContent(108, " <div class=\"form-text fs-8\"> Encrypted for this machine before it is stored, and never shown again &mdash; not even here. Copying the settings to another machine will not carry the password with them. </div>");
			builder.CloseElement();
		}
		builder.OpenElement(110, "button");
		builder.AddAttribute(111, "class", "btn btn-primary me-2");
		// Save writes the form values for the next start. It does not reopen the database in this
		// process.
		builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDbConfig));
		builder.AddContent(113, "Save");
		builder.CloseElement();
		builder.AddMarkupContent(114, " ");
		builder.OpenElement(115, "button");
		builder.AddAttribute(116, "class", "btn btn-outline-secondary");
		builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
		// Disabled while a test runs. TestConnection forces a render first so the spinner and
		// disabled state show during the await.
		builder.AddAttribute(118, "disabled", _testing);
		if (_testing)
			builder.AddMarkupContent(119, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
		builder.AddMarkupContent(120, " Test connection ");
		builder.CloseElement();
		if (!string.IsNullOrEmpty(_dbMessage))
		{
			builder.OpenElement(121, "div");
			builder.AddAttribute(122, "class", $"alert {_dbMessageClass} py-2 mt-3 fs-7");
			builder.AddContent(123, _dbMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Currently running
		builder.OpenElement(130, "div");
		builder.AddAttribute(131, "class", "col-12");
		builder.OpenElement(132, "div");
		builder.AddAttribute(133, "class", "card");
		builder.AddMarkupContent(134, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-circle-info me-2\"></i>Currently running </h5></div> ");
		builder.OpenElement(135, "div");
		builder.AddAttribute(136, "class", "card-body pt-0");
		// This card shows only values read from the running process, so it can disagree with the
		// form after a save.
		builder.AddMarkupContent(137, "<div class=\"alert alert-secondary py-2 fs-8\"> This is what this process started with. It is deliberately separate from the form above, which shows what it will start with next time. </div> ");
		builder.OpenElement(138, "div");
		builder.AddAttribute(139, "class", "row");
		builder.OpenElement(140, "div");
		builder.AddAttribute(141, "class", "col-md-4 mb-2");
		builder.AddMarkupContent(142, "<div class=\"text-muted fs-8\">Database</div> ");
		builder.OpenElement(143, "div");
		builder.AddAttribute(144, "class", "fw-bold");
		builder.OpenElement(145, "code");
		builder.AddContent(146, _activeDatabase);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(147, "div");
		builder.AddAttribute(148, "class", "col-md-4 mb-2");
		builder.AddMarkupContent(149, "<div class=\"text-muted fs-8\">Schema version</div> ");
		builder.OpenElement(150, "div");
		builder.AddAttribute(151, "class", "fw-bold");
		builder.AddContent(152, _schemaVersion);
		// The badge appears only when the versions differ and the running one is not negative. For
		// example, 12 against 13 shows "this build expects 13", while -1 shows just -1 with no
		// badge.
		if (_schemaVersion != _expectedSchema && _schemaVersion >= 0)
		{
			builder.OpenElement(153, "span");
			builder.AddAttribute(154, "class", "badge bg-danger ms-2");
			builder.AddMarkupContent(155, " this build expects ");
			builder.AddContent(156, _expectedSchema);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(157, "div");
		builder.AddAttribute(158, "class", "col-md-4 mb-2");
		builder.AddMarkupContent(159, "<div class=\"text-muted fs-8\">Engine</div> ");
		builder.OpenElement(160, "div");
		builder.AddAttribute(161, "class", "fw-bold");
		// Engine.IsNativeMode is read on every render, not cached in a field.
		builder.AddMarkupContent(162, Engine.IsNativeMode
			? "<span class=\"text-success\">native</span>"
			: "<span class=\"text-danger\">unavailable</span>");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		// Shown after any successful database save in this visit, because the new settings only
		// apply once the app restarts.
		if (_restartNeeded)
			builder.AddMarkupContent(163, "<div class=\"alert alert-warning py-2 mt-3 fs-7\"><i class=\"fa-solid fa-rotate me-2\"></i> Saved. <strong>Restart the app for the new database settings to take effect</strong> &mdash; the database is opened once at startup, so this till is still using the one shown above. </div>");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Enrolment
		builder.OpenElement(170, "div");
		builder.AddAttribute(171, "class", "row mt-4");
		builder.OpenElement(172, "div");
		builder.AddAttribute(173, "class", "col-12");
		builder.OpenElement(174, "div");
		builder.AddAttribute(175, "class", "card");
		builder.AddMarkupContent(176, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-cloud me-2\"></i>GarmeTo enrolment </h5></div> ");
		builder.OpenElement(177, "div");
		builder.AddAttribute(178, "class", "card-body pt-0");
		// An enrolled till gets a summary and an optional re-enrol form. A till that is not
		// enrolled gets instructions and the form straight away.
		if (Licence.IsEnrolled)
		{
			var claims = Licence.Claims;
			builder.OpenElement(179, "div");
			builder.AddAttribute(180, "class", "d-flex flex-wrap align-items-center gap-3 mb-3");
			builder.OpenElement(181, "span");
			// Valid is green and Grace is amber. Any other state is red. The badge text is the
			// state's name as AddContent writes it.
			builder.AddAttribute(182, "class", "badge fs-7 " + (Licence.State switch
			{
				LicenceState.Valid => "badge-light-success",
				LicenceState.Grace => "badge-light-warning",
				_ => "badge-light-danger",
			}));
			builder.AddContent(183, Licence.State);
			builder.CloseElement();
			// Claims may be null even on an enrolled till. Then only the state badge is shown.
			if (claims is not null)
			{
				builder.OpenElement(184, "span");
				builder.AddAttribute(185, "class", "fs-7");
				builder.OpenElement(186, "strong");
				builder.AddContent(187, claims.TenantName);
				builder.CloseElement();
				builder.AddMarkupContent(188, " · store ");
				builder.AddContent(189, claims.StoreNumber);
				builder.AddMarkupContent(190, " · register ");
				builder.AddContent(191, claims.RegisterNumber);
				builder.AddMarkupContent(192, " · plan ");
				builder.AddContent(193, claims.Plan);
				builder.AddContent(194, " (");
				builder.AddContent(195, claims.MaxRegisters);
				// A count of exactly 1 reads "1 register", and any other count is plural, for
				// example "3 registers".
				builder.AddContent(196, claims.MaxRegisters == 1 ? " register" : " registers");
				builder.AddMarkupContent(197, ") · licence to ");
				// The expiry is converted to this machine's local time and formatted as a short
				// date in the current culture.
				builder.AddContent(198, claims.ExpiresAt.LocalDateTime.ToString("d"));
				builder.CloseElement();
			}
			builder.CloseElement();
			if (!string.IsNullOrEmpty(Licence.StateMessage))
			{
				builder.OpenElement(199, "div");
				builder.AddAttribute(200, "class", "alert alert-warning py-2 fs-7");
				builder.AddContent(201, Licence.StateMessage);
				builder.CloseElement();
			}
			builder.OpenElement(202, "div");
			builder.AddAttribute(203, "class", "form-text fs-8 mb-3");
			builder.AddMarkupContent(204, " Server: ");
			builder.AddContent(205, Licence.ServerUrl);
			builder.AddMarkupContent(206, ". Re-enrol only to move this till to another register or company &mdash; ask a manager for a new code in Back Office. ");
			builder.CloseElement();
			builder.AddMarkupContent(207, " ");
			builder.OpenElement(208, "button");
			builder.AddAttribute(209, "class", "btn btn-sm btn-light");
			// Only toggles the form. The button reads "Cancel" while the form is open.
			builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showEnrolForm = !_showEnrolForm; }));
			builder.AddContent(211, _showEnrolForm ? "Cancel" : "Re-enrol with a new code");
			builder.CloseElement();
		}
		else
		{
			builder.AddMarkupContent(212, "<div class=\"form-text fs-8 mb-3\"> In Back Office &rarr; Registers, choose this register and click <strong>Enrol desktop POS</strong> to get a one-time code (valid 15 minutes). Enrolment records which company and register this till is, and licenses it. </div>");
		}
		// The form appears when the till is not enrolled, or when an enrolled till asked to
		// re-enrol.
		if (!Licence.IsEnrolled || _showEnrolForm)
		{
			builder.OpenElement(213, "div");
			builder.AddAttribute(214, "class", "row g-2 mb-3");
			builder.OpenElement(215, "div");
			builder.AddAttribute(216, "class", "col-md-6");
			builder.AddMarkupContent(217, "<label class=\"form-label fw-bold fs-7\">Server</label> ");
			builder.OpenElement(218, "input");
			builder.AddAttribute(219, "class", "form-control");
			builder.AddAttribute(220, "placeholder", "https://backoffice.example");
			builder.AddAttribute(221, "value", BindConverter.FormatValue(_enrolServer));
			builder.AddAttribute(222, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _enrolServer = value, _enrolServer));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(223, "div");
			builder.AddAttribute(224, "class", "col-md-3");
			builder.AddMarkupContent(225, "<label class=\"form-label fw-bold fs-7\">Enrolment code</label> ");
			builder.OpenElement(226, "input");
			builder.AddAttribute(227, "class", "form-control text-uppercase");
			builder.AddAttribute(228, "placeholder", "K7Q4-9WTM");
			builder.AddAttribute(229, "value", BindConverter.FormatValue(_enrolCode));
			builder.AddAttribute(230, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _enrolCode = value, _enrolCode));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(231, "div");
			builder.AddAttribute(232, "class", "col-md-3 d-flex align-items-end");
			builder.OpenElement(233, "button");
			builder.AddAttribute(234, "class", "btn btn-primary w-100");
			builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnrolAsync));
			builder.AddAttribute(236, "disabled", _enrolling);
			builder.AddContent(237, _enrolling ? "Enrolling…" : "Enrol");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}
		// Rendered outside both branches, so the result of an enrolment stays visible after the
		// form closes on success.
		if (!string.IsNullOrEmpty(_enrolMessage))
		{
			builder.OpenElement(238, "div");
			builder.AddAttribute(239, "class", $"alert {_enrolMessageClass} py-2 fs-7");
			builder.AddContent(240, _enrolMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Back Office sync
		builder.OpenElement(250, "div");
		builder.AddAttribute(251, "class", "row mt-4");
		builder.OpenElement(252, "div");
		builder.AddAttribute(253, "class", "col-12");
		builder.OpenElement(254, "div");
		builder.AddAttribute(255, "class", "card");
		builder.AddMarkupContent(256, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-arrows-rotate me-2\"></i>Back Office sync </h5></div> ");
		builder.OpenElement(257, "div");
		builder.AddAttribute(258, "class", "card-body pt-0");
		builder.AddMarkupContent(259, "<div class=\"form-text fs-8 mb-3\"> Every couple of minutes the till sends its tickets, garmeto and punches to Back Office and picks up the menu, prices, taxes, pay types, employees and roles designed there. Menus and staff are edited in Back Office only; this till applies what it receives. </div>");
		// The plan notice comes from the sync service and appears only when it is non-empty.
		if (!string.IsNullOrEmpty(SyncService.PlanNotice))
		{
			builder.OpenElement(260, "div");
			builder.AddAttribute(261, "class", "alert alert-warning fs-7 mb-3");
			builder.AddAttribute(262, "role", "alert");
			builder.AddContent(263, SyncService.PlanNotice);
			builder.CloseElement();
		}
		builder.OpenElement(264, "dl");
		builder.AddAttribute(265, "class", "row fs-7 mb-3");
		builder.AddMarkupContent(266, "<dt class=\"col-sm-3\">Last push</dt>");
		builder.OpenElement(267, "dd");
		builder.AddAttribute(268, "class", "col-sm-9");
		builder.AddContent(269, SyncService.LastResult);
		builder.CloseElement();
		if (!string.IsNullOrEmpty(SyncService.LastCatchUp))
		{
			builder.AddMarkupContent(270, "<dt class=\"col-sm-3\">Catch-up</dt>");
			builder.OpenElement(271, "dd");
			builder.AddAttribute(272, "class", "col-sm-9");
			builder.AddContent(273, SyncService.LastCatchUp);
			builder.CloseElement();
		}
		builder.AddMarkupContent(274, "<dt class=\"col-sm-3\">Catalog on this till</dt> ");
		builder.OpenElement(275, "dd");
		builder.AddAttribute(276, "class", "col-sm-9");
		// An empty catalog version means nothing has been pulled yet, and that is shown in words
		// instead of a blank.
		builder.AddContent(277, string.IsNullOrEmpty(SyncService.CatalogVersion) ? "none yet (menu as imported)" : SyncService.CatalogVersion);
		builder.CloseElement();
		builder.AddMarkupContent(278, " <dt class=\"col-sm-3\">Last catalog pull</dt>");
		builder.OpenElement(279, "dd");
		builder.AddAttribute(280, "class", "col-sm-9");
		builder.AddContent(281, SyncService.LastCatalog);
		builder.CloseElement();
		builder.CloseElement();
		if (!string.IsNullOrEmpty(_syncMessage))
		{
			builder.OpenElement(282, "div");
			builder.AddAttribute(283, "class", "alert alert-info py-2 fs-7");
			builder.AddContent(284, _syncMessage);
			builder.CloseElement();
		}
		builder.OpenElement(285, "button");
		builder.AddAttribute(286, "class", "btn btn-sm btn-primary");
		builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
		// Disabled during any sync or sample install, and on a till that is not enrolled.
		builder.AddAttribute(288, "disabled", _syncing || !Licence.IsEnrolled);
		builder.AddContent(289, _syncing ? "Syncing…" : "Sync now");
		builder.CloseElement();
		if (!Licence.IsEnrolled)
			builder.AddMarkupContent(290, "<span class=\"text-muted fs-8 ms-2\">Enrol this till first.</span>");
		// The sample-menu button appears only while the till has no catalog. It shares the sync
		// busy flag.
		if (_tillIsEmpty)
		{
			builder.OpenElement(291, "button");
			builder.AddAttribute(292, "class", "btn btn-sm btn-light-success ms-3");
			builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadSampleAsync));
			builder.AddAttribute(294, "disabled", _syncing);
			builder.AddMarkupContent(295, "<i class=\"fa-solid fa-pizza-slice me-1\"></i>Load the sample menu ");
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Till mode
		builder.OpenElement(300, "div");
		builder.AddAttribute(301, "class", "row mt-4");
		builder.OpenElement(302, "div");
		builder.AddAttribute(303, "class", "col-12");
		builder.OpenElement(304, "div");
		builder.AddAttribute(305, "class", "card");
		builder.AddMarkupContent(306, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-expand me-2\"></i>Till mode </h5></div> ");
		builder.OpenElement(307, "div");
		builder.AddAttribute(308, "class", "card-body pt-0");
		builder.AddMarkupContent(309, "<div class=\"form-text fs-8 mb-3\"> Full screen with no title bar, and closing the window (Alt+F4, the taskbar) asks for a level-8 approval instead of just closing. The legacy did this when the Windows account was named POS; here it is a setting for this machine. For a real lockdown (no desktop, no Alt-Tab) see the Assigned Access install guide. </div> ");
		builder.OpenElement(310, "div");
		builder.AddAttribute(311, "class", "d-flex align-items-center gap-3 flex-wrap");
		builder.OpenElement(312, "div");
		builder.AddAttribute(313, "class", "form-check form-switch");
		builder.OpenElement(314, "input");
		builder.AddAttribute(315, "class", "form-check-input");
		builder.AddAttribute(316, "type", "checkbox");
		builder.AddAttribute(317, "id", "tillMode");
		// Bound to _tillMode only. The window changes when Apply calls the window service.
		builder.AddAttribute(318, "checked", BindConverter.FormatValue(_tillMode));
		builder.AddAttribute(319, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _tillMode = value, _tillMode));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddMarkupContent(320, " <label class=\"form-check-label fw-bold fs-7\" for=\"tillMode\">Till mode on this machine</label>");
		builder.CloseElement();
		builder.OpenElement(321, "button");
		builder.AddAttribute(322, "class", "btn btn-primary btn-sm");
		builder.AddAttribute(323, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyTillMode));
		builder.AddContent(324, "Apply");
		builder.CloseElement();
		builder.AddMarkupContent(325, " <span class=\"vr\"></span> ");
		builder.OpenElement(326, "button");
		builder.AddAttribute(327, "class", "btn btn-light-danger btn-sm");
		builder.AddAttribute(328, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitToWindows));
		builder.AddMarkupContent(329, "<i class=\"fa-solid fa-power-off me-1\"></i>");
		// The label becomes a question once the first press has armed this button.
		builder.AddContent(330, _exitArmed == "exit" ? "Really exit?" : "Exit to Windows");
		builder.CloseElement();
		builder.OpenElement(331, "button");
		builder.AddAttribute(332, "class", "btn btn-light-warning btn-sm");
		builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartRegister));
		builder.AddMarkupContent(334, "<i class=\"fa-solid fa-rotate-right me-1\"></i>");
		builder.AddContent(335, _exitArmed == "restart" ? "Really restart?" : "Restart register");
		builder.CloseElement();
		if (!string.IsNullOrEmpty(_tillMessage))
		{
			builder.OpenElement(336, "span");
			builder.AddAttribute(337, "class", "text-success fs-7");
			builder.AddContent(338, _tillMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Card terminal
		builder.OpenElement(340, "div");
		builder.AddAttribute(341, "class", "row mt-4");
		builder.OpenElement(342, "div");
		builder.AddAttribute(343, "class", "col-12");
		builder.OpenElement(344, "div");
		builder.AddAttribute(345, "class", "card");
		builder.AddMarkupContent(346, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-credit-card me-2\"></i>Card terminal (Valor) </h5></div> ");
		builder.OpenElement(347, "div");
		builder.AddAttribute(348, "class", "card-body pt-0");
		builder.AddMarkupContent(349, "<div class=\"form-text fs-8 mb-3\"> Card pay types send the sale to this register's Valor terminal over the internet (Valor Connect); no cable to the till. The terminal prices the sale itself (dual pricing / surcharge from the Valor portal), so the till sends the base amount. The keys are stored encrypted on this machine. In the Valor portal the terminal needs Device Parameters → Terminal &amp; Transaction → Valor Connect → Connection Type switched on. </div>");
		// Two modes. Managed by Back Office shows a read-only summary and actions. Local override
		// shows an editable form whose keys are stored on this machine.
		if (!Valor.LocalOverride)
		{
			builder.AddMarkupContent(350, "<div class=\"fs-7 mb-2\"><span class=\"badge badge-light-primary me-2\">Managed by Back Office</span> Set up in Back Office: Integrations → Valor, then POS → Registers → card terminal. This till picks it up every couple of minutes. </div> ");
			builder.OpenElement(351, "div");
			builder.AddAttribute(352, "class", "fs-7 " + (Valor.IsConfigured ? "text-success" : "text-muted"));
			// With no label set, the generic wording "the Valor terminal" is used.
			builder.AddContent(353, Valor.IsConfigured
				? $"Card payments go to {(string.IsNullOrEmpty(Valor.Label) ? "the Valor terminal" : Valor.Label)} (EPI {Valor.Epi}, {Valor.Environment})."
				: "No Valor terminal for this register yet: card pay types use the Stripe reader or tender the old way.");
			builder.CloseElement();
			builder.OpenElement(354, "div");
			builder.AddAttribute(355, "class", "fs-7 text-muted");
			// Any tip mode other than "off", "till" or "receipt" falls to the last arm, which says
			// tips are asked on the terminal.
			builder.AddContent(356, Engine.TipMode switch
			{
				"off" => "Tips: off.",
				"till" => "Tips: asked on the till; the terminal takes the amount without asking.",
				"receipt" => "Tips: a tip line on the card slip, keyed afterwards on the Tips page. The terminal must settle its batch later than the last slip is keyed.",
				_ => "Tips: asked on the card terminal, with the percentages set in the Valor portal.",
			});
			builder.AddMarkupContent(357, " Set in Back Office → POS → Store settings → Tips. ");
			builder.CloseElement();
			builder.OpenElement(358, "div");
			builder.AddAttribute(359, "class", "fs-7 text-muted");
			// A CustomerTimeout of null means no local limit. A value of 45, for example, reads
			// "Waits up to 45 seconds".
			builder.AddContent(360, Valor.CustomerTimeout is int wait
				? $"Waits up to {wait} seconds for the customer, then cancels the sale on the terminal."
				: "Waits as long as the terminal allows (about 30 seconds on a VP550).");
			builder.CloseElement();
			builder.OpenElement(361, "div");
			builder.AddAttribute(362, "class", "fs-8 text-muted mt-1");
			builder.AddContent(363, "Last check with Back Office: ");
			builder.AddContent(364, SyncService.LastTerminal);
			builder.CloseElement();
			builder.OpenElement(365, "div");
			builder.AddAttribute(366, "class", "d-flex align-items-center gap-3 flex-wrap mt-3");
			builder.OpenElement(367, "button");
			builder.AddAttribute(368, "class", "btn btn-primary");
			builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshValor));
			builder.AddAttribute(370, "disabled", _valorRefreshing);
			builder.AddContent(371, _valorRefreshing ? "Refreshing…" : "Refresh from Back Office");
			builder.CloseElement();
			builder.OpenElement(372, "button");
			builder.AddAttribute(373, "class", "btn btn-light-primary");
			builder.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestValor));
			// In managed mode, test and settle need a configured terminal. The local-override test
			// button below has no such condition.
			builder.AddAttribute(375, "disabled", _valorTesting || !Valor.IsConfigured);
			builder.AddContent(376, _valorTesting ? "Testing…" : "Test connection");
			builder.CloseElement();
			builder.OpenElement(377, "button");
			builder.AddAttribute(378, "class", "btn btn-light-warning");
			builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SettleValor));
			builder.AddAttribute(380, "disabled", _valorSettling || !Valor.IsConfigured);
			builder.AddContent(381, _valorSettling ? "Settling…" : "Settle card batch now");
			builder.CloseElement();
			builder.OpenElement(382, "button");
			builder.AddAttribute(383, "class", "btn btn-light");
			// Switching to local keeps the current settings and only stops Back Office from
			// replacing them.
			builder.AddAttribute(384, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseLocalValor(true)));
			builder.AddContent(385, "Use local settings (testing)");
			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			builder.AddMarkupContent(390, "<div class=\"alert alert-warning fs-7 py-2 mb-3\"> Local override: this till ignores Back Office's Valor settings until you switch back. Leave a key field empty to keep the saved one. </div> ");
			builder.OpenElement(391, "div");
			builder.AddAttribute(392, "class", "row g-3");
			builder.OpenElement(393, "div");
			builder.AddAttribute(394, "class", "col-md-3");
			builder.AddMarkupContent(395, "<label class=\"form-label fw-bold fs-7\">Terminal EPI</label> ");
			builder.OpenElement(396, "input");
			builder.AddAttribute(397, "class", "form-control");
			builder.AddAttribute(398, "placeholder", "10 digits, starts with 2");
			builder.AddAttribute(399, "value", BindConverter.FormatValue(_valorEpi));
			builder.AddAttribute(400, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _valorEpi = value, _valorEpi));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(401, "div");
			builder.AddAttribute(402, "class", "col-md-3");
			builder.AddMarkupContent(403, "<label class=\"form-label fw-bold fs-7\">Environment</label> ");
			builder.OpenElement(404, "select");
			builder.AddAttribute(405, "class", "form-select");
			builder.AddAttribute(406, "value", BindConverter.FormatValue(_valorEnv));
			builder.AddAttribute(407, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _valorEnv = value, _valorEnv));
			builder.SetUpdatesAttributeName("value");
			builder.OpenElement(408, "option");
			builder.AddAttribute(409, "value", "staging");
			builder.AddContent(410, "Staging (test)");
			builder.CloseElement();
			builder.AddMarkupContent(411, " ");
			builder.OpenElement(412, "option");
			builder.AddAttribute(413, "value", "production");
			builder.AddContent(414, "Production");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			// The address box appears only for production. Staging needs no address typed here.
			if (_valorEnv == "production")
			{
				builder.OpenElement(415, "div");
				builder.AddAttribute(416, "class", "col-md-6");
				builder.AddMarkupContent(417, "<label class=\"form-label fw-bold fs-7\">Production address (from Valor)</label> ");
				builder.OpenElement(418, "input");
				builder.AddAttribute(419, "class", "form-control");
				builder.AddAttribute(420, "placeholder", "https://…");
				builder.AddAttribute(421, "value", BindConverter.FormatValue(_valorBaseUrl));
				builder.AddAttribute(422, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _valorBaseUrl = value, _valorBaseUrl));
				builder.SetUpdatesAttributeName("value");
				builder.CloseElement();
				builder.CloseElement();
			}
			// The three 32-character keys and the ISV ID all go through the same masked helper.
			// Empty keeps the saved key.
			KeyField(423, "APP ID", _valorHasAppId, "32 characters", _valorAppId, value => _valorAppId = value);
			KeyField(424, "APP Key (this terminal)", _valorHasAppKey, "32 characters", _valorAppKey, value => _valorAppKey = value);
			KeyField(425, "Channel ID", _valorHasChannel, "32 characters", _valorChannel, value => _valorChannel = value);
			// The timeout box is plain text. SaveValor parses and range-checks it.
			builder.OpenElement(426, "div");
			builder.AddAttribute(427, "class", "col-md-3");
			builder.AddMarkupContent(428, "<label class=\"form-label fw-bold fs-7\">Wait for customer (seconds)</label> ");
			builder.OpenElement(429, "input");
			builder.AddAttribute(430, "class", "form-control");
			builder.AddAttribute(431, "placeholder", "blank = terminal's own limit");
			builder.AddAttribute(432, "value", BindConverter.FormatValue(_valorTimeout));
			builder.AddAttribute(433, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _valorTimeout = value, _valorTimeout));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			// The ISV ID box sits after the timeout box but uses the same helper and the same
			// keep-if-empty rule.
			KeyField(434, "ISV certificate ID (production)", _valorHasIsv, "optional on staging", _valorIsv, value => _valorIsv = value);
			builder.CloseElement();
			builder.OpenElement(440, "div");
			builder.AddAttribute(441, "class", "d-flex align-items-center gap-3 flex-wrap mt-3");
			builder.OpenElement(442, "button");
			builder.AddAttribute(443, "class", "btn btn-primary");
			builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveValor));
			builder.AddContent(445, "Save");
			builder.CloseElement();
			builder.OpenElement(446, "button");
			builder.AddAttribute(447, "class", "btn btn-light-primary");
			builder.AddAttribute(448, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestValor));
			// Enabled even when the terminal is not configured, so the test's own message can say
			// what is wrong.
			builder.AddAttribute(449, "disabled", _valorTesting);
			builder.AddContent(450, _valorTesting ? "Testing…" : "Test connection");
			builder.CloseElement();
			builder.OpenElement(451, "button");
			builder.AddAttribute(452, "class", "btn btn-light-danger");
			// Remove clears the terminal settings and keeps this till in local override.
			builder.AddAttribute(453, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearValor));
			builder.AddContent(454, "Remove");
			builder.CloseElement();
			builder.OpenElement(455, "button");
			builder.AddAttribute(456, "class", "btn btn-light");
			builder.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => UseLocalValor(false)));
			builder.AddContent(458, "Use Back Office settings");
			builder.CloseElement();
			builder.OpenElement(459, "span");
			builder.AddAttribute(460, "class", "fs-7 " + (Valor.IsConfigured ? "text-success" : "text-muted"));
			// When the terminal is not configured, MissingSetting supplies the name placed before
			// "missing" in the status line.
			builder.AddContent(461, Valor.IsConfigured
				? $"Card payments go to Valor terminal {Valor.Epi} ({Valor.Environment})."
				: "Not set up (" + Valor.MissingSetting() + " missing): card pay types use the Stripe reader or tender the old way.");
			builder.CloseElement();
			builder.CloseElement();
		}
		// Shared by both modes, and rendered after them.
		if (!string.IsNullOrEmpty(_valorMessage))
		{
			builder.OpenElement(462, "div");
			builder.AddAttribute(463, "class", "fs-7 mt-2 " + _valorMessageClass);
			builder.AddContent(464, _valorMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		// Idle sign-out
		builder.OpenElement(470, "div");
		builder.AddAttribute(471, "class", "row mt-4");
		builder.OpenElement(472, "div");
		builder.AddAttribute(473, "class", "col-12");
		builder.OpenElement(474, "div");
		builder.AddAttribute(475, "class", "card");
		builder.AddMarkupContent(476, "<div class=\"card-header border-0 pt-4\"><h5 class=\"card-title fw-bold\"><i class=\"fa-solid fa-hourglass-half me-2\"></i>Idle sign-out </h5></div> ");
		builder.OpenElement(477, "div");
		builder.AddAttribute(478, "class", "card-body pt-0");
		// The seconds box and Save sit in one flex row, with the result text beside them.
		builder.AddMarkupContent(479, "<div class=\"form-text fs-8 mb-3\"> When nobody touches the till for this long, the signed-in employee is signed out and the sign-in screen comes back, so a walked-away register cannot be used under someone else's name. A ten-second warning shows first. Held off while a dialog is open or a card payment is in flight. 0 turns it off. </div> ");
		builder.OpenElement(480, "div");
		builder.AddAttribute(481, "class", "d-flex align-items-end gap-3 flex-wrap");
		builder.OpenElement(482, "div");
		builder.AddMarkupContent(483, "<label class=\"form-label fw-bold fs-7\">Seconds without a touch</label> ");
		builder.OpenElement(484, "input");
		builder.AddAttribute(485, "type", "number");
		// The browser's 0..3600 limits can be typed past. SaveIdle clamps to the same range.
		builder.AddAttribute(486, "min", "0");
		builder.AddAttribute(487, "max", "3600");
		builder.AddAttribute(488, "class", "form-control");
		builder.AddAttribute(489, "style", "width: 160px");
		builder.AddAttribute(490, "value", BindConverter.FormatValue(_idleSeconds, CultureInfo.InvariantCulture));
		builder.AddAttribute(491, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _idleSeconds = value, _idleSeconds, CultureInfo.InvariantCulture));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.OpenElement(492, "button");
		builder.AddAttribute(493, "class", "btn btn-primary");
		builder.AddAttribute(494, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveIdle));
		builder.AddContent(495, "Save");
		builder.CloseElement();
		if (!string.IsNullOrEmpty(_idleMessage))
		{
			builder.OpenElement(496, "span");
			builder.AddAttribute(497, "class", "text-success fs-7");
			builder.AddContent(498, _idleMessage);
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		// A password-style box for one of the terminal keys; an empty box keeps the saved key.
		void KeyField(int sequence, string label, bool saved, string hint, string value, Action<string> set)
		{
			// OpenRegion gives each call its own sequence space, so the helper can reuse 0..9 at
			// all four call sites without clashing with the outer numbers.
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "col-md-3");
			builder.AddMarkupContent(2, $"<label class=\"form-label fw-bold fs-7\">{label}</label> ");
			builder.OpenElement(3, "input");
			builder.AddAttribute(4, "type", "password");
			builder.AddAttribute(5, "autocomplete", "off");
			builder.AddAttribute(6, "class", "form-control");
			builder.AddAttribute(7, "placeholder", saved ? "saved — leave empty to keep" : hint);
			builder.AddAttribute(8, "value", BindConverter.FormatValue(value));
			// The binder takes the caller's setter, so each box writes to its own key field.
			builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, set, value));
			builder.SetUpdatesAttributeName("value");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}
	}

	/// <summary>
	/// Plain settings are read as values, but for each secret only whether it exists is read. The
	/// four key boxes are then blanked, so after a load or save they are empty and the has-flags
	/// drive the "saved" placeholders.
	/// </summary>
	private void LoadValor()
	{
		_valorEpi = Engine.MachineGet("valor.epi") ?? "";
		// The environment comes from the client, not the machine store, and anything other than
		// "production" becomes "staging".
		_valorEnv = Valor.Environment == "production" ? "production" : "staging";
		_valorBaseUrl = Engine.MachineGet("valor.base_url") ?? "";
		// A null timeout becomes an empty box, which reads as the terminal's own limit.
		_valorTimeout = Valor.CustomerTimeout?.ToString() ?? "";
		_valorHasAppId = !string.IsNullOrEmpty(Engine.MachineGetSecret("valor.appid"));
		_valorHasAppKey = !string.IsNullOrEmpty(Engine.MachineGetSecret("valor.appkey"));
		_valorHasChannel = !string.IsNullOrEmpty(Engine.MachineGetSecret("valor.channel_id"));
		_valorHasIsv = !string.IsNullOrEmpty(Engine.MachineGetSecret("valor.isv"));
        _valorAppId = _valorAppKey = _valorChannel = _valorIsv = "";
	}

	/// <summary>
	/// Checks the EPI, then the timeout, and only then writes anything. A failed check stops the
	/// save with a message and nothing is stored.
	/// </summary>
	private void SaveValor()
	{
		var epi = _valorEpi.Trim();
		// An empty EPI is accepted. Otherwise it must be exactly 10 digits starting with 2.
		// "2012345678" passes, while "1012345678" or a 9-digit number fails.
		if (epi.Length > 0 && (epi.Length != 10 || !epi.All(char.IsDigit) || epi[0] != '2'))
		{
			_valorMessage = "The EPI is the 10-digit terminal number starting with 2 (on the terminal's info screen).";
			_valorMessageClass = "text-danger";
			return;
		}
		var timeout = _valorTimeout.Trim();
		// Blank passes, and a number must be 10..300. "5" and "abc" fail, and "45" passes.
		if (timeout.Length > 0 && (!int.TryParse(timeout, out var seconds) || seconds < 10 || seconds > 300))
		{
			_valorMessage = "Wait for customer is a number of seconds from 10 to 300, or blank for the terminal's own limit.";
			_valorMessageClass = "text-danger";
			return;
		}
		// The timeout is written, or its key deleted when blank, before the other settings.
		if (timeout.Length > 0) Engine.MachineSet("valor.customer_timeout", timeout);
		else Engine.MachineDelete("valor.customer_timeout");
		// && short-circuits. If the EPI write fails, environment and base URL are not attempted,
		// and ok is false.
		var ok = Engine.MachineSet("valor.epi", epi) && Engine.MachineSet("valor.environment", _valorEnv)
			&& Engine.MachineSet("valor.base_url", _valorBaseUrl.Trim());
		// Only non-blank keys are written, trimmed, so a blank box keeps the saved secret. &= does
		// not short-circuit, so every typed key is attempted even after one fails.
		foreach (var (key, value) in new[] { ("valor.appid", _valorAppId), ("valor.appkey", _valorAppKey), ("valor.channel_id", _valorChannel), ("valor.isv", _valorIsv) })
			if (!string.IsNullOrWhiteSpace(value)) ok &= Engine.MachineSetSecret(key, value.Trim());
		// Reloading refreshes the saved flags and empties the key boxes. That happens on failure
		// too, so typed keys are not kept.
		LoadValor();
		_valorMessage = ok ? "Saved." : "Could not save: " + Engine.GetLastError();
		_valorMessageClass = ok ? "text-success" : "text-danger";
	}

	/// <summary>
	/// Progress messages from the settle call replace the message as they arrive, and InvokeAsync
	/// routes each re-render through the component's dispatcher. The final result message then
	/// overwrites the last progress text.
	/// </summary>
	private async Task SettleValor()
	{
		_valorSettling = true;
		_valorMessage = "";
		try
		{
			var result = await Valor.SettleAsync(msg => { _valorMessage = msg; InvokeAsync(StateHasChanged); });
			_valorMessage = result.Message;
			_valorMessageClass = result.Ok ? "text-success" : "text-danger";
		}
		finally { _valorSettling = false; }
	}

	/// <summary>
	/// The flag is cleared in finally so the button comes back even if the test throws.
	/// </summary>
	private async Task TestValor()
	{
		_valorTesting = true;
		_valorMessage = "";
		try
		{
			var (ok, message) = await Valor.TestConnectionAsync();
			_valorMessage = message;
			_valorMessageClass = ok ? "text-success" : "text-danger";
		}
		finally { _valorTesting = false; }
	}

	private void ClearValor()
	{
		// LoadValor afterwards shows empty fields and no saved keys.
		Valor.ClearSettings();
		// Cleared here means cleared: without this the next refresh from Back
		// Office would find the connection just removed and put it back.
		Valor.SetLocalOverride(true);
		LoadValor();
		_valorMessage = "Valor removed from this register.";
		_valorMessageClass = "text-muted";
	}

	/// <summary>Ask Back Office now rather than waiting for the next sync sweep, so setting up a
	/// terminal straight after enrolling is not a couple of minutes of "I did something wrong".</summary>
	private async Task RefreshValor()
	{
		_valorRefreshing = true;
		_valorMessage = "";
		try
		{
			var message = await SyncService.PullTerminalNowAsync();
			_valorMessage = message;
			_valorMessageClass = message.StartsWith("Valor terminal") || message.StartsWith("no Valor")
				? "text-success" : "text-danger";
		}
		finally
		{
			_valorRefreshing = false;
			LoadValor();
		}
	}

	/// <summary>Toggle this till alone off Back Office control, for bench testing. Turning it
	/// off again asks Back Office right away.</summary>
	private async Task UseLocalValor(bool on)
	{
		_valorMessage = "";
		if (on)
		{
			Valor.SetLocalOverride(true);
			LoadValor();
		}
		else
		{
			Valor.ClearSettings();
			await RefreshValor();
		}
	}

	/// <summary>
	/// Applies the switch state to the window and reports the result in words.
	/// </summary>
	private void ApplyTillMode()
	{
		TillWindow.SetTillMode(_tillMode);
		_tillMessage = _tillMode
			? "Till mode on: full screen, guarded close."
			: "Till mode off: ordinary window.";
	}

	/// <summary>
	/// The first press only arms, and the second consecutive press exits.
	/// </summary>
	private void ExitToWindows()
	{
		if (_exitArmed != "exit") { _exitArmed = "exit"; return; }
		TillWindow.Exit();
	}

	/// <summary>
	/// Same two-press rule as exit, but it arms "restart".
	/// </summary>
	private void RestartRegister()
	{
		if (_exitArmed != "restart") { _exitArmed = "restart"; return; }
		TillWindow.Restart();
	}

	/// <summary>
	/// Clamping first means the saved value and the box agree. 5000 becomes 3600, and -5 becomes 0,
	/// which turns sign-out off. The engine's boolean result decides between the confirmation and
	/// the error.
	/// </summary>
	private void SaveIdle()
	{
		_idleSeconds = Math.Clamp(_idleSeconds, 0, 3600);
		_idleMessage = Engine.SetConfig("idle_logoff_seconds", _idleSeconds.ToString())
			? (_idleSeconds == 0 ? "Idle sign-out is off." : $"Signs out after {_idleSeconds} seconds without a touch.")
			: "Could not save: " + Engine.GetLastError();
	}

	/// <summary>
	/// The service's returned text is shown as it is.
	/// </summary>
	private async Task SyncNowAsync()
	{
		_syncing = true;
		_syncMessage = "";
		try { _syncMessage = await SyncService.SyncNowAsync(); }
		finally { _syncing = false; }
	}

	/// <summary>
	/// Holds the shared busy flag during the install, then rechecks emptiness so the button
	/// disappears after a successful load.
	/// </summary>
	private async Task LoadSampleAsync()
	{
		_syncing = true;
		try
		{
			var (ok, message) = await SampleCatalog.InstallAsync(Engine);
			_syncMessage = ok ? "Sample menu loaded: " + message : "Could not load the sample menu: " + message;
			_tillIsEmpty = SampleCatalog.TillIsEmpty(Engine);
		}
		finally { _syncing = false; }
	}

	/// <summary>
	/// A blank or whitespace code returns without a message. On success the code box is cleared,
	/// the form closes, and Load refreshes the register and database fields from the engine.
	/// </summary>
	private async Task EnrolAsync()
	{
		if (string.IsNullOrWhiteSpace(_enrolCode)) return;
		_enrolling = true;
		_enrolMessage = "";
		try
		{
			var result = await Licence.EnrolAsync(_enrolServer, _enrolCode);
			_enrolMessage = result.Message;
			_enrolMessageClass = result.Ok ? "alert-success" : "alert-danger";
			if (result.Ok)
			{
				_enrolCode = "";
				_showEnrolForm = false;
				Load();
			}
		}
		finally { _enrolling = false; }
	}

	protected override async Task OnInitializedAsync()
	{
		// The header is set before the security check.
		await SetPageHeader("Register Setup");

		// OnAfterRenderAsync is not where these belong. SetPageHeader's continuation
		// is the thing that calls StateHasChanged, and nothing guarantees the render
		// it triggers follows the first one - so "_isManager is set by the time the
		// markup reads it" was hostage to a race, and the failure looked like an
		// access problem because that is the screen it hid.
		_isManager = Engine.HasSecurityLevel(8);
		// A non-manager returns here with every other field at its default. BuildRenderTree
		// returns early, so none of them are read.
		if (!_isManager) return;

		LoadValor();
		_tillMode = TillWindow.IsTillMode;
        // Checked once at load. LoadSampleAsync checks it again after an install.
        _tillIsEmpty = SampleCatalog.TillIsEmpty(Engine);
		var idle = Engine.GetConfig("idle_logoff_seconds");
		// A missing or non-numeric config value falls back to the layout's default idle time.
		_idleSeconds = int.TryParse(idle, out var n) ? n : Shared.Layout.MainLayout.DefaultIdleSeconds;
		// Evaluated on each visit, before the enrolment card reads the licence state.
		Licence.Evaluate();
		Load();
	}

	/// <summary>
	/// Fills the register and database fields from the engine, applying defaults for blank stored
	/// values. It is called at load and after enrolment.
	/// </summary>
	private void Load()
	{
		_registerNumber = Engine.RegisterNumber;
		_isBackOffice = Engine.IsBackOffice;
		// No number (0) starts the box at 1. Register 7 starts it at 7.
		_editRegisterNumber = _registerNumber > 0 ? _registerNumber : 1;

		var cfg = Engine.GetDbConfig();
		// Blank stored values get the same defaults as the fields: sqlite, port 5433,
		// garmeto_store and garmeto. A stored port of 0 shows 5433.
		_backend = string.IsNullOrWhiteSpace(cfg.Backend) ? "sqlite" : cfg.Backend;
		_host = cfg.Host ?? "";
		_port = cfg.Port > 0 ? cfg.Port : 5433;
		_database = string.IsNullOrWhiteSpace(cfg.Database) ? "garmeto_store" : cfg.Database;
		_user = string.IsNullOrWhiteSpace(cfg.User) ? "garmeto" : cfg.User;
		// The stored flag is an integer, and any non-zero value means a password is saved.
		_hasPassword = cfg.HasPassword != 0;

		// These three describe the running process, not the saved form. They are kept apart so the
		// page can show both.
		_activeDatabase = Engine.DescribeDatabase();
		_schemaVersion = Engine.SchemaVersion;
		_expectedSchema = Engine.ExpectedSchemaVersion;
	}

	private void SaveRegisterNumber()
	{
		// The same 1..254 range as the input, checked here because the browser limits can be typed
		// past.
		if (_editRegisterNumber < 1 || _editRegisterNumber > 254)
		{
			_registerMessage = "A register number must be between 1 and 254.";
			_registerMessageClass = "alert-danger";
			return;
		}

		// On failure the engine's last error is shown, and the displayed number stays as it was.
		if (!Engine.SetRegisterNumber(_editRegisterNumber))
		{
			_registerMessage = "Could not save. " + Engine.GetLastError();
			_registerMessageClass = "alert-danger";
			return;
		}

		// Re-read from the engine rather than trusting the form, because the engine
		// has the final say on the number that is in force.
		_registerNumber = Engine.RegisterNumber;
		_isBackOffice = Engine.IsBackOffice;

		// For example, saving 3 shows "This is now register 3."
		_registerMessage = $"This is now register {_registerNumber}. " +
			"Tickets and drawer events from here are recorded against it.";
		_registerMessageClass = "alert-success";
	}

	/// <summary>
	/// Sends the settings with HasPassword 0 and stores any new password in a separate call
	/// afterwards. If the settings fail, the password is not tried. If only the password fails, the
	/// settings are already saved, a warning is shown and the restart banner is not set.
	/// </summary>
	private void SaveDbConfig()
	{
		var cfg = new Services.Interop.InteropDbConfig
		{
			Backend = _backend,
			Host = _host ?? "",
			Port = _port,
			Database = _database ?? "",
			User = _user ?? "",
			HasPassword = 0,
		};

		if (!Engine.SetDbConfig(cfg))
		{
			_dbMessage = Engine.GetLastError();
			_dbMessageClass = "alert-danger";
			return;
		}

		// An empty box skips the password step, so the stored password is kept.
		if (!string.IsNullOrEmpty(_password))
		{
			if (!Engine.SetDbPassword(_password))
			{
				_dbMessage = "Settings saved, but the password could not be stored. " + Engine.GetLastError();
				_dbMessageClass = "alert-warning";
				return;
			}
			// The box is cleared once the password is stored, and the badge switches to "stored".
			_password = "";
			_hasPassword = true;
		}

		_restartNeeded = true;
		_dbMessage = "Saved.";
		_dbMessageClass = "alert-success";
	}

	/// <summary>
	/// Tests the database this process opened, not the form values. StateHasChanged before the
	/// await shows the spinner. CheckDatabase runs on a pool thread so the page stays responsive,
	/// and the error text is read right after it returns.
	/// </summary>
	private async Task TestConnection()
	{
		_testing = true;
		_dbMessage = "";
		StateHasChanged();

		var ok = await Task.Run(() => Engine.CheckDatabase());
		var error = ok ? "" : Engine.GetLastError();

		// Cleared before the message is set, so the button comes back with either result.
		_testing = false;

		if (ok)
		{
			// DescribeDatabase names the running database in the success text, the same value
			// shown in "Currently running".
			_dbMessage = "Reached " + Engine.DescribeDatabase() + " and ran a query successfully.";
			_dbMessageClass = "alert-success";
		}
		else
		{
			// Be explicit that this tests the database this process started
			// with, not what is in the box, because those commonly differ and
			// "failed" then reads as "you typed it wrong".
			_dbMessage = "Could not use " + Engine.DescribeDatabase() + ": " + error +
				(_restartNeeded ? " (this tested the database this app started with, not the settings just saved)" : "");
			_dbMessageClass = "alert-danger";
		}
	}
}
