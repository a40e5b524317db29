/*
 * Three ribbon commands. One opens a guide PDF located next to the server path stored in the
 * registry. The other two show the same modal WarningWindow for the active document and differ
 * only in the flag passed to WarningWindowViewModel: false for the changed-elements report, true
 * for the norms-export report.
 */
using System.Diagnostics;
using System.Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    [Transaction(TransactionMode.Manual)]
    internal sealed class RecomendationsCommand : IExternalCommand
    {
        /// <summary>
        /// An exception from RunHelp is logged and returns Failed.
        /// </summary>
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var resourceManager = new ResourceManager(GetType());
            try {
                RunHelp();
            }
            catch(System.Exception ex) {
                Logger.ErrorException("RecomendationsCommand.Execute", ex);
                return Result.Failed;
            }
            resourceManager.ReleaseAllResources();
            return Result.Succeeded;
        }

        /// <summary>
        /// When no server path is registered, nothing is opened and the command still succeeds.
        /// Process.Start with a file path opens the PDF in the program the system associates with
        /// that file type. A missing file makes it throw, which the command logs as Failed.
        /// </summary>
        private void RunHelp()
        {
            var pathToServer = Utils.RegistryTools.GetServerPathFromRegistry();
            if (string.IsNullOrEmpty(pathToServer)) return;
            // The PDF is taken from the folder that contains the server path. For example,
            // C:\App\server.exe gives C:\App\Рекомендации и требования.pdf.
            var pathToHelp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pathToServer), "Рекомендации и требования.pdf");
            Process.Start(pathToHelp);
        }
    }

    [Transaction(TransactionMode.Manual)]
    internal sealed class ReportChandgedWCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var doc = uidoc?.Document;

            var resourceManager = new ResourceManager(GetType());
            var result = Result.Succeeded;
            try {
                // ShowDialog blocks until the window closes. The command's result does not depend
                // on how the user closes it.
                var modalWindow = new WarningWindow(new WarningWindowViewModel(doc, false));
                modalWindow.ShowDialog();
            }
            catch(System.Exception ex) {
                Logger.ErrorException("ReportChangedWCommand.Execute", ex);
                result = Result.Failed;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
            return result;
        }
    }

    [Transaction(TransactionMode.Manual)]
    internal sealed class ReportNormsExportWCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var doc = uidoc?.Document;

            var resourceManager = new ResourceManager(GetType());
            var result = Result.Succeeded;
            try {
                // Same window as the changed-elements report, with the flag set to true.
                var modalWindow = new WarningWindow(new WarningWindowViewModel(doc, true));
                modalWindow.ShowDialog();
            }
            catch(System.Exception ex) {
                Logger.ErrorException("ReportChangedWCommand.Execute", ex);
                result = Result.Failed;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
            return result;
        }
    }
}
