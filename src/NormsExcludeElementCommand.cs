/*
 * Marks the selected physical elements as excluded from cost estimates after the user confirms.
 * Each element's norm data is read, or created fresh when absent, flagged as ignored and written
 * back to the element's storage in its own transaction. When that data had already been exported,
 * the model is also flagged for re-export.
 */
using System;
using System.Resources;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using NLog;

namespace Valbevel.RalraVia
{
    [Transaction(TransactionMode.Manual)]
    internal sealed class NormsExcludeElementCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uiDocument = uiApplication?.ActiveUIDocument;
            // An empty selection is reported and cancelled before any confirmation is asked.
            if (SelectionModel.GetExistSelectionElementIds(uiDocument).Count == 0)
            {
                MessageBox.Show("Для исключения элементов из сметных расчетов необходимо выбрать элементы", "Сметные нормы", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return Result.Cancelled;
            }

            var dialogResult = MessageBox.Show(
                "Исключить выбранные элементы из сметных расчетов?",
                "Сметные нормы",
                MessageBoxButton.OKCancel, MessageBoxImage.Question);

            // Only an explicit Cancel stops here; closing the message box returns whichever result
            // MessageBox reports for it.
            if (dialogResult == MessageBoxResult.Cancel)
            {
                return Result.Cancelled;
            }

            var revitDoc = uiDocument?.Document;

            var resourceManager = new ResourceManager(GetType());
            try
            {
                // The loop reads the raw selection again and skips non-physical elements itself.
                foreach (var id in uiDocument.Selection.GetElementIds())
                {
                    var element = revitDoc.GetElement(id);
                    if (!element.IsPhysicalElement()) continue;

                    var normsElement = element.GetNormsElement()
                        ?? new NormsElement(false);
                    // Elements already ignored are skipped without opening a transaction.
                    if (!normsElement.IsIgnored)
                    {
                        normsElement.SetAsIgnoredElement();

                        // With one transaction per element, an exception on a later element leaves
                        // earlier ones committed while the command returns Failed.
                        using (var transaction = new Transaction(revitDoc, "tIgnoreNorms"))
                        {
                            transaction.Start();
                            element.SetEntity(normsElement.CreateExtensibleStorage());

                            if (normsElement.IsExported)
                            {
                                revitDoc.SetNeedReExportFlag(false, true);
                            }

                            transaction.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException($"{nameof(NormsExcludeElementCommand)}.{nameof(IExternalCommand.Execute)}", ex);
                return Result.Failed;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }

            return Result.Succeeded;
        }
    }
}
