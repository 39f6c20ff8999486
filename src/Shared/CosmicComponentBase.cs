using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace GarmeTo.POS.Shared;

/// <summary>
/// Base component shared by most components, providing request status and JSInvoke methods
/// </summary>
public abstract class CosmicComponentBase : ComponentBase
{
    #region Injections

    /// <summary>
    /// Injection for Using JSInvoke methods
    /// </summary>
    [Inject] protected IJSRuntime JS { get; set; }

    /// <summary>
    /// Injection for Using Blocking service
    /// </summary>
    [Inject] protected UserDialogsService UserDialogsService { get; set; }

    #endregion

    /// <summary>
    /// Shows the blocking overlay while func runs. The finally makes sure UnBlock runs even when
    /// func throws, and the exception still reaches the caller.
    /// </summary>
    public async Task SetBusyAsync(Func<Task> func)
    {
        // This call sits outside the try, so UnBlock is not called if Block itself fails.
        await UserDialogsService.Block("");
        try
        {
            await func.Invoke();
        }
        finally
        {
            await UserDialogsService.UnBlock("");
        }
    }
}
