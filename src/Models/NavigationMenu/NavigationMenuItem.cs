/*
 * One node of a navigation menu tree; its child list starts empty, so children can be added
 * without creating the list first.
 */
namespace GarmeTo.POS.Models.NavigationMenu
{
    public class NavigationMenuItem
    {
        public string Title { get; set; }
        public string Icon { get; set; }
        public string? NavigationUrl { get; set; }
        public bool IsSelected { get; set; }
        public List<NavigationMenuItem> Items { get; set; } = new List<NavigationMenuItem>();

        public NavigationMenuItem() { }
    }
}
