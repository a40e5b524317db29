/*
 * Dialog that checks the schedules whose elements the filter selection takes.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class SelectSchedulesWindow : Window
    {
        public SelectSchedulesWindow(SelectSchedulesViewModel vm)
        {
            this.InitializeComponent();
            this.SetOwner();
            // Set after InitializeComponent so the XAML bindings show and change the checked
            // schedules in this view model, where the caller reads them after OK.
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            // True tells the caller to use the checked schedules; any other close makes ShowDialog
            // return false.
            this.DialogResult = true;
            this.Close();
        }
    }
}
