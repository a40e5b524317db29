/*
 * Settings dialog bound to a settings view model, with a static helper that moves keyboard focus
 * into a data grid. On OK, it asks the view model for the schedules that were unchecked. If there
 * are any, a warning dialog lists them and asks whether to continue, and the window closes with a
 * true result only if that dialog was confirmed. Cancel is handled by the button's IsCancel and
 * skips this check.
 */
namespace Valbevel.RalraVia.Windows
{
    using Valbevel.RalraVia.Utils;
    using Valbevel.RalraVia.ViewModels;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    public partial class SettingsWindow : Window
    {
        public SettingsWindow(SettingsWindowViewModel vm)
        {
            this.InitializeComponent();
            Valbevel.RalraVia.Utils.WindowExtension.SetOwner(this);
            this.DataContext = vm;
        }

        private void OnButtonOkClick(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is SettingsWindowViewModel vm)
            {
                var uncheckSchedulesNames = vm.GetUncheckedScheduleNames();  
                if (uncheckSchedulesNames.Any())
                {
                    // Choose singular or plural wording: with one name the header uses the
                    // singular form, and with three names it uses the plural form followed by
                    // "(3):". Each name goes on its own line in the body.
                    bool one = uncheckSchedulesNames.Count == 1;
                    string warningHeader = $"Была отменена выгрузка {(one ? "спецификации " : $"спецификаций ({uncheckSchedulesNames.Count}):")}";
                    string warningMessage = string.Join("\n", uncheckSchedulesNames);
                    string warningFooter = $"Если с {(one ? "её" : "их")} использованием были назначены сметные нормы, то они могут быть некорректны.\nПродолжить?";

                    WarningDialog wd = new WarningDialog
                    {
                        MessageHeader = warningHeader,
                        Message = warningMessage,
                        MessageFooter = warningFooter,
                        Title = this.Title,
                    };

                    // ShowDialog gives false or null when the warning is cancelled or closed, so
                    // only an explicit OK lets the settings window close.
                    var res = wd.ShowDialog();
                    if (res != true)
                    {
                        return; // Cancel
                    }
                }
            }          

            // Reached when no schedules were unchecked, when the warning was confirmed, or when
            // the data context is not a settings view model.
            this.DialogResult = true;
            this.Close();
        }

        //DataGrid
        //****************************************************************************************
        #region DataGrid

        private void OnCategoriesSettingsDataGridLoaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnButtonsChangeSelectCategoriesClick(object sender, RoutedEventArgs e)
        {
        }

        public static void DataGridSetFocus(DataGrid dataGrid)
        {
            // GetCellContent yields the first-column element of the selected row, and its parent
            // is a DataGridCell only when that row is realized; otherwise nothing is focused. At
            // least one column is required.
            if (dataGrid.Columns[0].GetCellContent(dataGrid.SelectedItem)?.Parent is DataGridCell cell)
            {
                cell.Focus();
            }
        }

        #endregion DataGrid
    }
}
