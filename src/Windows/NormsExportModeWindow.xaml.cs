/*
 * Dialog that asks how norms are exported: the format, the estimate number and whether only the selection goes; the choice stays in the view model.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class NormsExportModeWindow : Window
    {
        public NormsExportModeWindow(NormsExportModeWindowViewModel vm)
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
