namespace GarmeTo.POS.Services.UI;

/// <summary>
/// Single source of truth for the page header. Setting the title, the screen
/// name or the buttons raises the matching change event for the header to
/// listen to.
/// </summary>
public class PageHeaderService
{
	private string _screenName = "";

	private string _title;
	public string Title
	{
		get => _title;
		set
		{
			// Unlike ScreenName, this raises TitleChanged on every set, even when the value is
			// unchanged.
			_title = value;
			TitleChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	public event EventHandler TitleChanged;

	public string ScreenName
	{
		get => _screenName;
		set
		{
			// Null is stored as an empty string, and setting the same name again raises no event.
			if (_screenName == (value ?? "")) return;
			_screenName = value ?? "";
			ScreenNameChanged?.Invoke(this, EventArgs.Empty);
		}
	}
	public event EventHandler ScreenNameChanged;

	public List<PageHeaderButton> Buttons { get; private set; } = new();
	public event EventHandler ButtonsChanged;

	public void SetButtons(List<PageHeaderButton> buttons)
	{
		// Keeps the caller's list itself, so later edits to it raise no ButtonsChanged.
		Buttons = buttons;
		ButtonsChanged?.Invoke(this, EventArgs.Empty);
	}

	public void ClearButtons()
	{
		// A new list rather than clearing, so a list passed to SetButtons is left untouched.
		Buttons = new List<PageHeaderButton>();
		ButtonsChanged?.Invoke(this, EventArgs.Empty);
	}
}

public class PageHeaderButton
{
	public string Text { get; set; }
	public Func<Task> ClickAction { get; set; }

	public PageHeaderButton(string text, Func<Task> clickAction)
	{
		Text = text;
		ClickAction = clickAction;
	}
}
