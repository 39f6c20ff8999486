/*
 * Backs the cash drawer page: it fetches the business date's expected drawer totals for this
 * register and the store, plus deposits, paid-in and paid-out lines and the cash log, from
 * PosEngine. Each action calls one engine method and, on failure, shows the engine's last error
 * through Say. On success it writes a TillLog entry and calls Reload, so the page shows fresh
 * engine state. Reload overwrites the count fields, so a caller that needs a value to survive it
 * must save it first.
 */
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Pages;

/// <summary>
/// The cash drawer: what should be in it right now, what was paid out, and what was banked.
/// </summary>
public partial class CashDrawer
{
	/// <summary>
	/// Garmeto line types that list the paid-out and paid-in buttons.
	/// </summary>
	const int PaidOutLineType = 12;
	const int PaidInLineType = 13;

	[Inject] private NavigationManager Navigation { get; set; } = default!;
	[Inject] private PosEngine Engine { get; set; } = default!;

	int _date;
	int _registers;
	InteropDrawerExpected? _mine;
	InteropDrawerExpected? _store;

	List<InteropCashDepositInfo> _deposits = [];
	List<InteropGarmeToComputedInfo> _paidOutLines = [];
	List<InteropGarmeToComputedInfo> _paidInLines = [];
	List<InteropCashLogEntry> _log = [];

	// Count and close
	double _counted;
	double _keep;

	// Deposit
	double _depositAmount;
	string _depositRef = "";

	// Paid out / paid in
	int _paidLine;
	double _paidAmount;
	string _paidNote = "";

	string? _message;
	string _messageClass = "alert-success";

	protected override async Task OnInitializedAsync()
	{
		await SetPageHeader("Cash Drawer");
		// Initialization errors are swallowed so Reload still runs and the page renders.
		try { await Engine.InitializeAsync(); } catch { }
		Reload();
	}

	void Reload()
	{
		_date = Engine.GetBusinessDate();
		_mine = Engine.GetDrawerExpected(_date, Engine.RegisterNumber);
		// Register 0 gives the store-wide figures, next to this register's own.
		_store = Engine.GetDrawerExpected(_date, 0);
		_registers = Engine.GetRegisterDrawer(0, _date).Select(e => e.RegisterId).Distinct().Count();
		// Clamped so the register count shown is at least 1 even when no register drawer rows
		// exist yet.
		if (_registers < 1)
		{
			_registers = 1;
		}

		_deposits = Engine.GetCashDeposits(_date);

		// Paid-out and paid-in buttons: lines that can be maintained and are not calculated.
		var lines = Engine.GetGarmeToComputed(_date);
		_paidOutLines = lines.Where(l => (int)l.Type == PaidOutLineType && l.IsMaintainable != 0 && l.IsCalculated == 0).ToList();
		_paidInLines = lines.Where(l => (int)l.Type == PaidInLineType && l.IsMaintainable != 0 && l.IsCalculated == 0).ToList();

		_log = Engine.GetCashLog(_date);

		// Prefills the count form: a saved count restores the saved values; otherwise counted
		// starts at the expected cash and the kept change fund starts at the opening float.
		if (_mine is { } m)
		{
			if (m.CountedEntered != 0)
			{
				_counted = m.Counted;
				_keep = m.ChangeFund;
			}
			else
			{
				_counted = m.Expected;
				_keep = m.OpeningFloat;
			}
		}
	}

	void Say(string text, bool ok)
	{
		_message = text;
		_messageClass = ok ? "alert-success" : "alert-danger";
	}

	void AddDeposit()
	{
		var dep = Engine.AddCashDeposit(_depositAmount, _depositRef);
		if (dep is null)
		{
			Say("Deposit not recorded: " + Engine.GetLastError(), false);
			return;
		}
		TillLog.Write("drawer", $"deposit {_depositAmount:F2} {_depositRef} (#{dep.Value.DetailNo})");
		Say($"Deposit {_depositAmount:C} recorded as #{dep.Value.DetailNo}.", true);
		_depositAmount = 0;
		_depositRef = "";
		Reload();
	}

	void VoidDeposit(InteropCashDepositInfo dep)
	{
		if (!Engine.VoidCashDeposit(_date, dep.DetailNo))
		{
			Say("Not voided: " + Engine.GetLastError(), false);
			return;
		}
		TillLog.Write("drawer", $"deposit #{dep.DetailNo} {dep.Amount:F2} voided");
		Say($"Deposit #{dep.DetailNo} voided.", true);
		Reload();
	}

	void AddPaid()
	{
		if (!Engine.AddPaidInOut(_paidLine, _paidAmount, _paidNote))
		{
			Say("Not recorded: " + Engine.GetLastError(), false);
			return;
		}
		// Any line not found among the paid-out lines is treated as paid in.
		bool paidOut = _paidOutLines.Any(l => (int)l.CashLine == _paidLine);
		TillLog.Write("drawer", $"{(paidOut ? "paid out" : "paid in")} line {_paidLine} {_paidAmount:F2} {_paidNote}");
		if (paidOut)
		{
			// A paid out takes cash out of the drawer.
			Engine.OpenCashDrawer();
		}
		Say($"{(paidOut ? "Paid out" : "Paid in")} {_paidAmount:C} recorded.", true);
		_paidAmount = 0;
		_paidNote = "";
		_paidLine = 0;
		Reload();
	}

	void DepositTheRest()
	{
		// Example: counted 350.00 with 100.00 kept gives a 250.00 deposit; a zero or negative
		// remainder deposits nothing.
		double rest = Math.Round(_counted - _keep, 2);
		if (rest <= 0.005)
		{
			return;
		}
		_depositAmount = rest;
		_depositRef = string.IsNullOrWhiteSpace(_depositRef) ? "Close" : _depositRef;
		// AddDeposit calls Reload, which resets _counted and _keep, so the kept amount is saved
		// first. Afterward, the drawer holds just that amount.
		double keep = _keep;
		AddDeposit();
		_counted = _keep = keep;
	}

	void SaveCount()
	{
		if (!Engine.SaveDrawerCount(_date, _counted, _keep))
		{
			Say("Count not saved: " + Engine.GetLastError(), false);
			return;
		}
		TillLog.Write("drawer", $"count {_counted:F2}, change fund kept {_keep:F2}, expected {_mine?.Expected:F2}");
		Say($"Count saved: {_counted:C} counted, {_keep:C} kept as change fund.", true);
		Reload();
	}

	/// <summary>
	/// Reads d as yyyyMMdd digits and prints month/day/year; zero or negative gives an empty
	/// string.
	/// </summary>
	static string FormatDate(int d) => d > 0 ? $"{d / 100 % 100:00}/{d % 100:00}/{d / 10000}" : "";
	/// <summary>
	/// Reads t as HHmmss, e.g. 143005 prints "14:30".
	/// </summary>
	static string FormatTime(int t) => t > 0 ? $"{t / 10000:00}:{t / 100 % 100:00}" : "";

	static string FormatStamp(int stamp)
	{
		try
		{
			// Treats stamp as Unix seconds; an out-of-range value throws and falls back to an
			// empty string.
			return DateTimeOffset.FromUnixTimeSeconds(stamp).ToLocalTime().ToString("HH:mm");
		}
		catch
		{
			return "";
		}
	}
}
