/*
 * Lazily yields a WPF element's direct children, using its logical tree first and its visual tree
 * only as a fallback.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreRix {
    public static class DependencyObjectExtensions
    {
        public static IEnumerable<DependencyObject> GetChildren(this DependencyObject parent)
        {
            if (parent == null)
                yield break;

            var logicalCount = 0;
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                // Logical children that are not DependencyObjects, such as plain content strings,
                // are skipped and not counted.
                if (child is DependencyObject depChild)
                {
                    ++logicalCount;
                    yield return depChild;
                }
            }

            // The visual fallback runs only after the logical loop has finished and yielded
            // nothing.
            if(logicalCount == 0 && (parent is Visual || parent is Visual3D)) {
                var c = VisualTreeHelper.GetChildrenCount(parent);
                for(var i=0;i<c;++i) {
                    yield return VisualTreeHelper.GetChild(parent, i);
                }
            }
        }
    }
}
