using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Shared;

/// <summary>
/// Base of the pages shown inside MainLayout: gives them the shared page header.
/// </summary>
public abstract class CosmicMainLayoutPageComponentBase : CosmicComponentBase
{
	[Inject] protected PageHeaderService PageHeaderService { get; set; }

	/// <summary>Shows the title in the page header.</summary>
	protected Task SetPageHeader(string title)
	{
		PageHeaderService.Title = title;
		return Task.CompletedTask;
	}
}
