/*
 * A tree view whose rows are laid out in the columns of a GridView, so each item shows its
 * fields side by side while keeping its place in the tree.
 */
using System.Windows.Controls;

namespace Valbevel.RalraVia.Controls
{
    public class TreeListView : TreeView
    {
        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();
    }
}
