/*
 * Writes the UniqueIds of the currently selected elements to 5DSmetaElements.lst in the user's
 * temp folder, replacing any earlier list, then reports how many were saved. An empty selection
 * shows a prompt and cancels. Any exception is logged and turns the result into Failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Valbevel.RalraVia
{
    [Transaction(TransactionMode.Manual)]
    internal sealed class SaveSelectedElementIdsToFileCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var doc = uidoc?.Document;

            var resourceManager = new System.Resources.ResourceManager(GetType());
            var result = Result.Succeeded;
            try {
                var selectedElementIds = SelectionModel.GetExistSelectionElementIds(uidoc);
                if(!selectedElementIds.Any()) {
                    TaskDialog.Show("Список элементов", "Необходимо выбрать элементы для сохранения.");
                    return Result.Cancelled;
                }
                // UniqueId is written instead of ElementId. The query is lazy, so the Count in the
                // message runs GetElement again for every id.
                var uniqueIds = selectedElementIds.Select(id => doc.GetElement(id).UniqueId);
                // The separator is a lone carriage return, not CR LF, so readers must split on CR.
                // For example, ids A and B give "A\rB" with no trailing separator.
                var resultText = string.Join('\r'.ToString(), uniqueIds);
                var targetPath = Path.Combine(Path.GetTempPath(), "5DSmetaElements.lst");
                File.WriteAllText(targetPath, resultText);
                MessageBox.Show(string.Format("Сохранено элементов: {0}", uniqueIds.Count()),
                    "Список элементов");
            }
            catch(Exception ex) {
                Logger.ErrorException("SaveSelectedElementIdsToFileCommand.Execute", ex);
                result = Result.Failed;
            }
            finally {
                resourceManager.ReleaseAllResources();
            }
            return result;
        }
    }
}
