// Stand-in for the ChromeTabs WPF tab-strip library: the argument ChromeTabControl passes to
// ReorderTabCommand when a tab header is dragged onto another one.
namespace ChromeTabs
{
    public class TabReorder
    {
        public TabReorder(int from, int to)
        {
            FromIndex = from;
            ToIndex = to;
        }

        /// <summary>Index, in the displayed order, of the dragged tab.</summary>
        public int FromIndex { get; }

        /// <summary>Index, in the displayed order, of the tab it was dropped on.</summary>
        public int ToIndex { get; }
    }
}
