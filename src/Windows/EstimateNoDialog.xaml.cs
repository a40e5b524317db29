/*
 * Asks for the estimate number written with exported elements; the caller reads EstimateNo after OK.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class EstimateNoDialog : Window
    {
        public EstimateNoDialog()
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = this;
        }

        public string EstimateNo { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
