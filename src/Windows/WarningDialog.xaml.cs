/*
 * Modal confirmation dialog that shows header, message and footer text bound to its own
 * properties, and closes with a true result only through OK.
 */
namespace Valbevel.RalraVia.Windows
{
    using System.Windows;

    public partial class WarningDialog : Window
    {
        public WarningDialog()
        {
            this.InitializeComponent();
            // The window is its own data context, so the three message properties must be set
            // before showing it, because they raise no change notifications.
            this.DataContext = this;
        }

        public string MessageHeader { get; set; }

        public string Message { get; set; }

        public string MessageFooter { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
