/*
 * Assigns norms through the estimate program. The chosen elements are written as an exchange
 * document into the program's temp folder, the program (its path read from the registry) is
 * started on that request and its answer file, and the process, the ids and the document's id
 * are kept in ExternalApplication while it runs beside the host, which shows the elements in view
 * mode. Leaving view mode waits for the program if it still runs, loads the norms of its answer
 * onto the elements with XmlNormsLoader and ends view mode. Elements that got no norms from the
 * answer, such as those without a material the program could price, are reported as not found.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia
{
    public static class NormsSetter
    {
        public const string RequestFileName = "request.xml";
        public const string AnswerFileName = "answer.xml";

        public static bool IsRunProcModuleSetNorms()
        {
            Process process = ExternalApplication.ProcModuleSetNorms;
            return process != null && !process.HasExited;
        }

        /// <summary>
        /// Without fromViewMode the program is started and view mode entered. With it the program
        /// was started before, and only its answer is loaded; ids comes back holding the elements
        /// that got norms.
        /// </summary>
        public static Result SetNorms(UIDocument uiDoc, ref ICollection<ElementId> ids, bool fromViewMode)
        {
            Document doc = uiDoc.Document;
            string tempPath = RegistryTools.GetTempPathFromRegistry();
            string answerPath = Path.Combine(tempPath, AnswerFileName);

            if (!fromViewMode)
            {
                XmlDocument request = new XmlDocumentCreator().ParseElementsToXml(ids, doc);
                if (request == null)
                    return Result.Cancelled;

                Directory.CreateDirectory(tempPath);
                string requestPath = Path.Combine(tempPath, RequestFileName);
                request.Save(requestPath);
                File.Delete(answerPath);

                ExternalApplication.SelectedIdsModuleSetNorms = ids.ToList();
                ExternalApplication.DocumentIdModuleSetNorms = doc.GetOrCreateDocumentId();
                ExternalApplication.ProcModuleSetNorms = Process.Start(new ProcessStartInfo(
                    RegistryTools.GetServerPathFromRegistry(), $"\"{requestPath}\" \"{answerPath}\"")
                    { UseShellExecute = false });
                ExternalApplication.ActiveSelectionInViewMode = ids.ToList();
                uiDoc.Selection.SetElementIds(ExternalApplication.ActiveSelectionInViewMode);
                ExternalApplication.Instance.UpdatePanelsForViewMode(true);
                return Result.Succeeded;
            }

            if (IsRunProcModuleSetNorms())
                ExternalApplication.ProcModuleSetNorms.WaitForExit();
            ExternalApplication.ProcModuleSetNorms = null;
            ICollection<ElementId> requested = ExternalApplication.SelectedIdsModuleSetNorms ?? new List<ElementId>();
            ExternalApplication.SelectedIdsModuleSetNorms = null;
            ExternalApplication.DocumentIdModuleSetNorms = string.Empty;
            ExternalApplication.Instance.UpdatePanelsForViewMode(false);

            if (!File.Exists(answerPath))
                return Result.Cancelled;

            var answer = new XmlDocument();
            answer.Load(answerPath);
            var loader = new XmlNormsLoader();
            if (!loader.CheckOutDocumentStatus(answer) || !loader.CheckIfValidIdXmlDocument(doc, answer, out string answerDocumentId))
            {
                Logger.Error("NormsSetter.SetNorms", "Ответ сметной программы не относится к текущему документу");
                return Result.Failed;
            }

            Result result = loader.LoadNormsFromXml(doc, answer, false);
            ids = requested.Where(id => doc.GetElement(id)?.HasNorms() == true).ToList();
            foreach (ElementId notFound in requested.Except(ids))
                Logger.Info("NormsSetter.SetNorms", $"Не найдены нормы для элемента {notFound.IntegerValue}");
            return result;
        }

        /// <summary>
        /// Lets go of the estimate program when the add-in leaves its session: the program keeps
        /// running, so what the user entered there can still be saved as XML.
        /// </summary>
        public static void SendEventsExternalApp()
        {
            ExternalApplication.ProcModuleSetNorms?.Dispose();
            ExternalApplication.ProcModuleSetNorms = null;
        }

        public static void ActivateRibbonTabSmeta()
        {
            RibbonTab tab = ComponentManager.Ribbon.Tabs.FirstOrDefault(t => t.Id == ExternalApplication.NormsTabName);
            if (tab != null)
                tab.IsActive = true;
        }
    }
}
