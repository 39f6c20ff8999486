/*
 * Contract for supplying the navigation menu as a list of menu items.
 */
namespace GarmeTo.POS.Services.Navigation;

using GarmeTo.POS.Models.NavigationMenu;

public interface IMenuProvider
{
    List<NavigationMenuItem> GetMenuItems();
}
