/*
 * Dialog that picks the elements whose norms are deleted; the choice stays in the view model.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class NormsDeleteWindow : Window
    {
        public NormsDeleteWindow(NormsDeleteWindowViewModel vm)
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
