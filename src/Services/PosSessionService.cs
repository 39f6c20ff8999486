namespace GarmeTo.POS.Services;

/// <summary>
/// How the till is being operated right now (staff or self-checkout), and the signal that the
/// signed-in employee changed, for the layout and menus to rebuild.
/// </summary>
public class PosSessionService
{
	public PosMode Mode { get; private set; } = PosMode.Employee;

	public bool IsSelfCheckout => Mode == PosMode.SelfCheckout;

	public event EventHandler? OnSessionChanged;

	public void SetMode(PosMode mode) => Mode = mode;

	public void NotifyLoginChanged() => OnSessionChanged?.Invoke(this, EventArgs.Empty);
}
