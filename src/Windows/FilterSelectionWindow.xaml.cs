/*
 * Dialog that selects elements by filters, estimate number and schedules; the result stays in the view model.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class FilterSelectionWindow : Window
    {
        public FilterSelectionWindow(FilterSelectionWindowViewModel vm)
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
