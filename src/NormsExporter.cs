/*
 * Exports the norms stored on elements to the estimate program: the elements with norms among
 * the given ids, or in the whole model when none are given, are written as an exchange document
 * into the program's temp folder, marked exported, and the model's export date is set while the
 * re-export flag is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia
{
    public static class NormsExporter
    {
        public const string ExportFileName = "norms.xml";

        public static Result ExportNorms(Document doc, ICollection<ElementId> ids)
        {
            ICollection<ElementId> exportIds = ids != null && ids.Count > 0
                ? SelectionModel.GetElementsNorms(doc, ids, true)
                : SelectionModel.GetElementsNorms(doc);
            if (exportIds.Count == 0)
                return Result.Cancelled;

            XmlDocument xmlDoc = new XmlDocumentCreator().ParseElementsToXml(exportIds, doc, true);
            if (xmlDoc == null)
                return Result.Cancelled;

            string tempPath = RegistryTools.GetTempPathFromRegistry();
            Directory.CreateDirectory(tempPath);
            xmlDoc.Save(Path.Combine(tempPath, ExportFileName));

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
            return Result.Succeeded;
        }
    }
}
