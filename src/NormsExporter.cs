/*
 * Exports the norms stored on elements to the estimate program. The export dialog is filled with
 * what the model and the given ids hold and asks for the format, the estimate number and whether
 * only the elements with norms among the ids go, or those of the whole model. They are written as
 * an exchange document into the program's temp folder, which the program (its path read from the
 * registry) is started on with the chosen format. The elements are then marked exported while the
 * norms updater is suspended, and the model's export date is set while the re-export flag is
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    public static class NormsExporter
    {
        public const string ExportFileName = "norms.xml";

        public static Result ExportNorms(Document doc, ICollection<ElementId> ids)
        {
            ids = ids ?? new List<ElementId>();
            ICollection<ElementId> withoutNorms = SelectionModel.GetElementsNorms(doc, false);
            ICollection<ElementId> toReset = SelectionModel.GetNeededToResetNormsElementIds(doc);
            ICollection<ElementId> selectedWithNorms = SelectionModel.GetElementsNorms(doc, ids, true);
            var vm = new NormsExportModeWindowViewModel
            {
                HaveSelected = selectedWithNorms.Count > 0,
                HaveWithoutNorms = withoutNorms.Count > 0,
                HaveErrorNorms = toReset.Count > 0,
                HaveWithoutNormsInSelection = withoutNorms.Intersect(ids).Any(),
                HaveErrorNormsInSelection = toReset.Intersect(ids).Any()
            };
            vm.ExportSelected = vm.HaveSelected;
            if (new NormsExportModeWindow(vm).ShowDialog() != true)
                return Result.Cancelled;

            ICollection<ElementId> exportIds = vm.ExportSelected ? selectedWithNorms : SelectionModel.GetElementsNorms(doc);
            if (exportIds.Count == 0)
                return Result.Cancelled;

            XmlDocument xmlDoc = new XmlDocumentCreator().ParseElementsToXml(exportIds, doc, true, vm.EstimateNo);
            if (xmlDoc == null)
                return Result.Cancelled;

            string tempPath = RegistryTools.GetTempPathFromRegistry();
            Directory.CreateDirectory(tempPath);
            string exportPath = Path.Combine(tempPath, ExportFileName);
            xmlDoc.Save(exportPath);
            Process.Start(new ProcessStartInfo(RegistryTools.GetServerPathFromRegistry(),
                $"/export:{vm.SelectedNormsExportFormat} \"{exportPath}\"") { UseShellExecute = false })?.Dispose();

            ExternalApplication.Instance?.Updater?.Suspend();
            try
            {
                using (Transaction transaction = new Transaction(doc, "tExportNorms"))
                {
                    transaction.Start();
                    foreach (Element element in exportIds.Select(doc.GetElement))
                    {
                        NormsElement normsElement = element.GetNormsElement();
                        if (normsElement == null)
                            continue;
                        normsElement.IsExported = true;
                        element.SetEntity(normsElement.CreateExtensibleStorage());
                    }
                    doc.SetLastExportDate(DateTime.Now, false);
                    doc.SetNeedReExportFlag(false, false);
                    transaction.Commit();
                }
            }
            finally
            {
                ExternalApplication.Instance?.Updater?.Resume();
            }
            return Result.Succeeded;
        }
    }
}
