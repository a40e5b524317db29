/*
 * Exports estimate norms once the model is confirmed to hold at least one element with norms;
 * otherwise it shows a warning and cancels. The current selection's ids are handed to
 * NormsExporter, which performs the export, and any exception is logged and reported as Failed.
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
    internal sealed class NormsExportCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uiDocument = uiApplication?.ActiveUIDocument;
            var doc = uiDocument?.Document;
            // The check covers the whole model, so an empty or norm-free selection still passes
            // it.
            if (!SelectionModel.HaveElementsNorms(doc, false))
            {
                MessageBox.Show("В модели отсутствуют элементы с назначенными сметными нормами", "Сметные нормы", MessageBoxButton.OK, MessageBoxImage.Warning);
                return Result.Cancelled;
            }

            var resourceManager = new ResourceManager(GetType());
            try
            {
                var elementIds = uiDocument.Selection.GetElementIds();
                // The raw selection ids are passed on unfiltered; an empty set is left to
                // NormsExporter to handle.
                NormsExporter.ExportNorms(doc, elementIds);
            }
            catch (Exception ex)
            {
                Logger.ErrorException($"{nameof(NormsExportCommand)}.{nameof(IExternalCommand.Execute)}", ex);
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
