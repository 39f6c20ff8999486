using Microsoft.JSInterop;

namespace GarmeTo.POS.Services.UI;

/// <summary>The page-blocking overlay shown while a long call runs.</summary>
public class UserDialogsService
{
	private IJSRuntime? _js;

	/// <summary>Takes the current circuit's JS runtime; the layout calls this on start.</summary>
	public void Initialize(IJSRuntime js) => _js = js;

	public Task Block(string message) =>
		_js is null ? Task.CompletedTask : _js.InvokeVoidAsync("UserDialogs.block", message).AsTask();

	public Task UnBlock(string message) =>
		_js is null ? Task.CompletedTask : _js.InvokeVoidAsync("UserDialogs.unBlock", message).AsTask();
}
