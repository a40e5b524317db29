/*
 * Shows a classification tree bound to the given view model and accepts it through DialogResult
 * true from OK or from double-clicking an item. The first column is resized to fill the leftover
 * width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Логика взаимодействия для ClassificationWindow.xaml
    /// </summary>
    public partial class ClassificationWindow : Window
    {
        public ClassificationWindow(ClassificationWindowViewModel vm)
        {
            InitializeComponent();
            this.SetOwner();

            DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            CloseSuccess();
        }

        private void TreeViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = sender as TreeViewItem;
            // Double-click accepts only rows backed by a ClassificationItemViewModel, and only
            // while OK is enabled.
            if (item != null && item.DataContext is ClassificationItemViewModel && btnOK.IsEnabled)
            {
                e.Handled = true;
                CloseSuccess();
            }
        }

        private void CloseSuccess()
        {
            // Setting DialogResult throws if the window was not opened with ShowDialog, and that
            // error is ignored.
            try
            {
                DialogResult = true;
                Close();
            }
            catch { }
        }

        private void classificationTree_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            //скроллбар появляется после загрузки дерева, рассчитываем ширину твстолбцов после того,
            //как он выпал, удалив ненужный горизонтальный скроллбар
            var tree = sender as Controls.TreeListView;
            if (tree != null)
            {
                // For example, a 600-wide tree with a 17-wide scrollbar and other columns of 150
                // and 100 leaves 333 for the first column.
                double lastColumnWidth = tree.ActualWidth - SystemParameters.VerticalScrollBarWidth;
                for (var i = 1; i < tree.Columns.Count; i++)
                {
                    lastColumnWidth -= tree.Columns[i].Width;
                }

                tree.Columns[0].Width = lastColumnWidth;
            }
        }
    }
}
