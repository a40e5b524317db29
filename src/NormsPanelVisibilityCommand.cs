/*
 * Ribbon command that toggles the norms dockable pane between shown and hidden, then refreshes the
 * toggle button caption through the running ExternalApplication.
 */
using System.Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Класс команды для управления видимостью панели
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    sealed class NormsPanelVisibilityCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData?.Application;
            var resources = new ResourceManager(GetType());
            DockablePane pane = uiapp?.GetDockablePane(NormsPanel.PaneId);

            // Fails when the command data, application or pane is missing.
            if (pane == null)
            {
                return Result.Failed;
            }

            if (pane.IsShown())
            {
                pane.Hide();
            }
            else
            {
                pane.Show();
            }

            // The caption is synced right after the toggle.
            ExternalApplication.Instance.UpdateNormsPanelState();

            resources.ReleaseAllResources();
            return Result.Succeeded;
        }
    }
}
