/*
 * Finds the first UIElement of type T in a visual tree by depth-first search. The start element
 * itself counts when it is a T, and children are searched in index order, each subtree fully
 * before the next sibling.
 */
using System.Windows;
using System.Windows.Media;

namespace Valbevel.RalraVia.Utils
{
    public static class UIElementExtension
    {
        public static T FindVisualChild<T>(this UIElement parentControl) where T : UIElement
        {
            if (parentControl == null)
            {
                return null;
            }

            if (parentControl is T)
            {
                return (T)parentControl;
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parentControl); i++)
            {
                // A child that is not a UIElement becomes null, returns null at once and is
                // skipped, so nothing below it is searched.
                var found = FindVisualChild<T>(VisualTreeHelper.GetChild(parentControl, i) as UIElement);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
