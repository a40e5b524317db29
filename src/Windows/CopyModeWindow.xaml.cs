/*
 * A dialog whose DataContext is itself, exposing SelectedCopyMode. OK closes it with DialogResult
 * true, and the caller then reads the chosen mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
    /// <summary>
    /// Выбор метода копирования
    /// </summary>
    public partial class CopyModeWindow : Window
    {
        public CopyModeWindow()
        {
            DataContext = this;
            this.SetOwner();
            InitializeComponent();
        }

        public CopyMode SelectedCopyMode { get; set; }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
