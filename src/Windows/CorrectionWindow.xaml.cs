/*
 * Read-only list of the corrections applied to one norm.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class CorrectionWindow : Window
    {
        /// <summary>
        /// The window only binds to this view model, which holds the corrections to list.
        /// </summary>
        public CorrectionWindow(CorrectionWindowViewModel vm)
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog then returns true; closing the window any other way makes it return
            // false.
            this.DialogResult = true;
            this.Close();
        }
    }
}
