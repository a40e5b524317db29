/*
 * A tree view whose rows are laid out in the columns of a GridView, so each item shows its
 * fields side by side while keeping its place in the tree. The columns' headers stand above the
 * rows; each row gives its depth in the tree as Indent, for the first column's cell template to
 * indent its content by, and shows its children below it while it is expanded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace Valbevel.RalraVia.Controls
{
    public class TreeListView : TreeView
    {
        public TreeListView()
        {
            var header = new FrameworkElementFactory(typeof(GridViewHeaderRowPresenter));
            header.SetValue(DockPanel.DockProperty, Dock.Top);
            header.SetValue(GridViewHeaderRowPresenter.ColumnsProperty, Columns);
            var rows = new FrameworkElementFactory(typeof(ScrollViewer));
            rows.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            rows.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(header);
            panel.AppendChild(rows);
            Template = new ControlTemplate(typeof(TreeListView)) { VisualTree = panel };
        }

        public GridViewColumnCollection Columns { get; } = new GridViewColumnCollection();

        protected override DependencyObject GetContainerForItemOverride() => new TreeListViewItem(Columns, 0);

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeListViewItem;
    }

    public class TreeListViewItem : TreeViewItem
    {
        /// <summary>Indent steps per tree level, in device-independent units.</summary>
        private const double LevelIndent = 16;

        public static readonly DependencyProperty IndentProperty =
            DependencyProperty.Register(nameof(Indent), typeof(Thickness), typeof(TreeListViewItem));

        private readonly GridViewColumnCollection _columns;
        private readonly int _level;

        internal TreeListViewItem(GridViewColumnCollection columns, int level)
        {
            _columns = columns;
            _level = level;
            Indent = new Thickness(level * LevelIndent, 0, 0, 0);

            var row = new FrameworkElementFactory(typeof(GridViewRowPresenter));
            row.SetValue(GridViewRowPresenter.ColumnsProperty, columns);
            row.SetValue(GridViewRowPresenter.ContentProperty, new TemplateBindingExtension(HeaderProperty));
            var rowBorder = new FrameworkElementFactory(typeof(Border), "Row");
            rowBorder.AppendChild(row);
            var children = new FrameworkElementFactory(typeof(ItemsPresenter));
            children.SetBinding(VisibilityProperty, new Binding(nameof(IsExpanded))
                { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.AppendChild(rowBorder);
            panel.AppendChild(children);

            var template = new ControlTemplate(typeof(TreeListViewItem)) { VisualTree = panel };
            var selected = new Trigger { Property = IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Border.BackgroundProperty, SystemColors.HighlightBrush, "Row"));
            selected.Setters.Add(new Setter(TextElement.ForegroundProperty, SystemColors.HighlightTextBrush));
            template.Triggers.Add(selected);
            Template = template;
        }

        /// <summary>Left margin of this row's depth in the tree.</summary>
        public Thickness Indent
        {
            get { return (Thickness)GetValue(IndentProperty); }
            set { SetValue(IndentProperty, value); }
        }

        protected override DependencyObject GetContainerForItemOverride() => new TreeListViewItem(_columns, _level + 1);

        protected override bool IsItemItsOwnContainerOverride(object item) => item is TreeListViewItem;
    }
}
