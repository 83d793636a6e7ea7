/*
 * Walks the WPF visual tree in both directions. FindFirstVisualChild searches descendants
 * depth-first, and FindVisualParent climbs ancestors; each returns the first element of the
 * requested type, or null.
 */
using System.Windows;
using System.Windows.Media;

namespace BelsaVia
{
    public class FindFirstVisualChild
    {
        /// <summary>
        /// The search is preorder: child i and all of its descendants are searched before child i +
        /// 1. The first match in that order is returned.
        /// </summary>
        public static T Find<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is T)
                    return (T)child;
                else
                {
                    T childOfChild = Find<T>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }
    }

    public class FindVisualParent
    {
        /// <summary>
        /// The search starts at the element itself, so it returns the element when it already has
        /// type T. The climb stops with null when a parent is missing or is not a UIElement.
        /// </summary>
        public static T Find<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                T correctlyTyped = parent as T;
                if (correctlyTyped != null)
                    return correctlyTyped;

                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }

            return null;
        }
    }
}
