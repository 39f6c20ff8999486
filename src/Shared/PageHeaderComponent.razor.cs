/*
 * Re-renders the page header whenever the header service reports a title or button change, and
 * unsubscribes on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Shared;

public partial class PageHeaderComponent : IDisposable
{
    #region Injections

    /// <summary>
    /// Injection for Using PageHeaderService
    /// </summary>
    [Inject] protected Services.UI.PageHeaderService PageHeaderService { get; set; }

    #endregion

    protected override void OnInitialized()
    {
        PageHeaderService.TitleChanged += OnChanged;
        PageHeaderService.ButtonsChanged += OnChanged;
    }

    void OnChanged(object sender, EventArgs e)
    {
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Detaching both handlers stops the service from holding and re-rendering this component after
    /// it leaves the page.
    /// </summary>
    public void Dispose()
    {
        PageHeaderService.TitleChanged -= OnChanged;
        PageHeaderService.ButtonsChanged -= OnChanged;
    }
}
