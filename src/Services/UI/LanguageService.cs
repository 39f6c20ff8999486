/*
 * Notifies subscribers that the language changed, passing no language value; nothing happens
 * without subscribers.
 */
namespace GarmeTo.POS.Services.UI;

public class LanguageService
{
	public event EventHandler OnLanguageChanged;

	public void ChangeLanguage()
	{
		OnLanguageChanged?.Invoke(this, EventArgs.Empty);
	}
}
