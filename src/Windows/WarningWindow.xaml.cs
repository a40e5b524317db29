/*
 * Window that attaches itself to an owner through the shared helper and uses the given warnings
 * view model as its data context.
 */
namespace Valbevel.RalraVia.Windows
{
    using Valbevel.RalraVia.ViewModels;
    using System.Windows;

    public partial class WarningWindow : Window
    {
        public WarningWindow(WarningWindowViewModel vm)
        {
            this.InitializeComponent();

            Valbevel.RalraVia.Utils.WindowExtension.SetOwner(this);
            this.DataContext = vm;
        }
    }
}
