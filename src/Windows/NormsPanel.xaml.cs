/*
 * The dockable panel that shows the norms of the selected elements. The host takes it as the
 * pane's content through IDockablePaneProvider.
 */
namespace Valbevel.RalraVia.Windows
{
    using System;
    using System.Windows.Controls;
    using Autodesk.Revit.UI;
    using Valbevel.RalraVia.ViewModels;

    public partial class NormsPanel : Page, IDockablePaneProvider
    {
        public static readonly DockablePaneId PaneId = new DockablePaneId(new Guid("5F8B0C5E-2D7A-4C1B-9E7F-3A6D4B2C1E90"));

        public const string PaneName = "Сметные нормы";

        public NormsPanel(NormsPanelViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.InitialState = new DockablePaneState { DockPosition = DockPosition.Right };
            data.VisibleByDefault = false;
        }
    }
}
