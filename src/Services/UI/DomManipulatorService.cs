using Microsoft.JSInterop;

namespace GarmeTo.POS.Services.UI;

/// <summary>Sets attributes on page elements outside the Blazor tree (the body).</summary>
public class DomManipulatorService
{
	public Task SetAttribute(IJSRuntime js, string selector, string name, string value) =>
		js.InvokeVoidAsync("DomManipulator.setAttribute", selector, name, value).AsTask();

	public Task ClearAllAttributes(IJSRuntime js, string selector) =>
		js.InvokeVoidAsync("DomManipulator.clearAllAttributes", selector).AsTask();
}
