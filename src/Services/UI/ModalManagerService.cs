using Microsoft.JSInterop;

namespace GarmeTo.POS.Services.UI;

/// <summary>
/// Handles interactions between .NET code and the <br/>
/// blazor-modal-manager.js file. <br/>
/// <br/>
/// This service is for the Blazor side. JavaScript should be <br/>
/// called using the IJSRuntime.
/// </summary>
public class ModalManagerService
{
	/// <summary>
	/// Show the modal via query selector
	/// </summary>
	public async Task Show(IJSRuntime js, string jquerySelector)
	{
		// The name must match a function on the page's BlazorModalManagerService object; the
		// selector is passed through unchanged.
		await js.InvokeVoidAsync("BlazorModalManagerService.show", jquerySelector);
	}

	/// <summary>
	/// Hide the modal via query selector
	/// </summary>
	public async Task Hide(IJSRuntime js, string jquerySelector)
	{
		// Same contract as Show.
		await js.InvokeVoidAsync("BlazorModalManagerService.hide", jquerySelector);
	}
}
