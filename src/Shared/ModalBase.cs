/*
 * Opens and closes a modal through the injected modal manager, using the ModalId that each
 * subclass supplies.
 */
using GarmeTo.POS.Services.UI;
using Microsoft.AspNetCore.Components;

namespace GarmeTo.POS.Shared;

/// <summary>
/// Base class for modals
/// </summary>
public abstract class ModalBase : CosmicComponentBase
{
    [Inject] protected ModalManagerService ModalManager { get; set; }
    public abstract string ModalId { get; }
    
    public virtual async Task Show()
    {
        await ModalManager.Show(JS, ModalId);
        // Requests a re-render once the modal is shown; Hide does not.
        StateHasChanged();
    }

    public virtual async Task Hide()
    {
        await ModalManager.Hide(JS, ModalId);
    }
}
