/*
 * Confirmation before deleting the norms of the selected elements, asking also whether the classification parameter goes with them.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;

    public partial class NormsDeleteSimpleWindow : Window
    {
        public NormsDeleteSimpleWindow()
        {
            this.InitializeComponent();
            this.SetOwner();
            this.DataContext = this;
        }

        public bool NeedToDeleteClassificatorParameter { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
