/*
 * Ribbon commands for the norms viewing mode, norms export and classification.
 * ModeViewSelectionResetCommand and ExitModeViewCommand compare the active document's id with
 * ExternalApplication.DocumentIdModuleSetNorms, the document bound to the norms module. The reset
 * command switches to that document and restores the saved view-mode selection. The exit command
 * either drops the mode after confirmation or applies norms through NormsSetter and flags the
 * document for re-export. NormsExportWCommand passes the changed selected elements to
 * NormsExporter. ClassificationCommand reads a parameter name from settings.ini, lets the user
 * pick an item in a dialog, and writes the item's id into a project parameter, recreating that
 * parameter when needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;
using Application = Autodesk.Revit.ApplicationServices.Application;
using MessageBox = System.Windows.MessageBox;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Sets ExternalApplication.ActiveSelectionInViewMode as the current selection and refreshes
    /// the panels for view mode. When another document is active, it first moves to the document
    /// bound to the norms module.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal sealed class ModeViewSelectionResetCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var application = uiApplication?.Application;
            var doc = uidoc?.Document;

            var resourceManager = new ResourceManager(GetType());
            var result = Result.Succeeded;
            try {
                // An empty DocumentIdModuleSetNorms means no document is bound, so the check is
                // skipped and the selection is reset in whichever document is active.
                if (ExternalApplication.DocumentIdModuleSetNorms != string.Empty) {
                    string docId = doc?.GetOrCreateDocumentId();
                    // A null or empty id for the active document also skips the switch. The
                    // comparison ignores case, so "ABC" and "abc" count as the same document.
                    if (!string.IsNullOrEmpty(docId) &&
                        string.Compare(docId, ExternalApplication.DocumentIdModuleSetNorms, true) != 0) {
                        // Searches every document open in this session for one whose id matches
                        // the bound id.
                        Document docModuleNorm = application.Documents.Cast<Document>().FirstOrDefault(d => {
                            string docModuleNormId = d.GetOrCreateDocumentId();
                            return !string.IsNullOrEmpty(docModuleNormId) &&
                                   string.Compare(docModuleNormId, ExternalApplication.DocumentIdModuleSetNorms,
                                       true) == 0;
                        });
                        // Switching needs a saved path. No match at all, or a match with an empty
                        // PathName, both end in the warning and Cancelled.
                        if (!string.IsNullOrEmpty(docModuleNorm?.PathName)) {
                            uiApplication.OpenAndActivateDocument(docModuleNorm.PathName);
                            doc = docModuleNorm;
                            // uidoc is read again after the switch because the earlier one belongs
                            // to the previously active document.
                            uidoc = uiApplication.ActiveUIDocument;
                        }
                        else {
                            MessageBox.Show("Текущий проект в Revit не соответствует проекту, загруженному в модуль назначения сметных норм." + "\n" +
                                            " Для корректной работы Вам необходимо предварительно открыть соответствующий проект.",
                                "Предупреждение", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            return Result.Cancelled;
                        }
                    }
                }
                // The same stored selection is applied whether or not a switch happened.
                uidoc.Selection.SetElementIds(ExternalApplication.ActiveSelectionInViewMode);
                ExternalApplication.Instance.UpdatePanelsForViewMode(true);
            }
            catch(Exception ex) {
                Logger.ErrorException("ModeViewSelectionResetCommand.Execute", ex);
                result = Result.Failed;
            }
            finally {
                resourceManager.ReleaseAllResources();
            }
            return result;
        }
    }

    /// <summary>
    /// Leaves the view mode. In the bound document it writes the norms back through NormsSetter. In
    /// any other document it only offers to drop the mode's stored state.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal sealed class ExitModeViewCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var doc = uidoc?.Document;

            var resourceManager = new System.Resources.ResourceManager(GetType());
            var result = Result.Succeeded;
            try {
                if (ExternalApplication.DocumentIdModuleSetNorms != string.Empty) {
                    string docId = doc?.GetOrCreateDocumentId();
                    if (!string.IsNullOrEmpty(docId) &&
                        string.Compare(docId, ExternalApplication.DocumentIdModuleSetNorms, true) != 0) {
                        // Any answer other than Yes keeps the mode active and cancels.
                        if (MessageBox.Show("Текущий проект в Revit не соответствует проекту, загруженному в модуль назначения сметных норм." + "\n" +
                                " Для корректного выхода из режима просмотра Вам необходимо предварительно переключиться в соответствующий проект." + "\n" +
                                " В случае отказа от переключения и выхода из режима просмотра из текущего проекта, всю информацию, введенную" + "\n" +
                                " в модуле назначения сметных норм Вы сможете сохранить только в xml-файле." + "\n" +
                                " Вы действительно хотите продолжить выход из режима просмотра?",
                                "Предупреждение", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != MessageBoxResult.Yes){
                            resourceManager.ReleaseAllResources();
                            return Result.Cancelled;
                        }
                        // SetNorms is not called on this path. After SendEventsExternalApp, the
                        // three static fields are cleared so that no document stays bound, and the
                        // panels are switched out of view mode.
                        NormsSetter.SendEventsExternalApp();
                        ExternalApplication.SelectedIdsModuleSetNorms = null;
                        ExternalApplication.ActiveSelectionInViewMode = null;
                        ExternalApplication.DocumentIdModuleSetNorms = string.Empty;
                        ExternalApplication.Instance.UpdatePanelsForViewMode(false);
                        resourceManager.ReleaseAllResources();
                        return Result.Succeeded;
                    }
                }
                ICollection<ElementId> idsNotFoundMaterials = new List<ElementId>();
                // SetNorms receives true as its last argument and fills idsNotFoundMaterials
                // through ref. Those ids are then handed to HaveChangedNorms.
                result = NormsSetter.SetNorms(uidoc, ref idsNotFoundMaterials, true);
                // The re-export flag is raised only when SetNorms succeeded and HaveChangedNorms
                // reports a change. A failed or unchanged exit leaves the flag untouched.
                if (result == Result.Succeeded && SelectionModel.HaveChangedNorms(doc, idsNotFoundMaterials)) {
                    doc.SetNeedReExportFlag(true, true);
                }
            }
            catch(Exception ex) {
                Logger.ErrorException("ExitModeViewCommand.Execute", ex);
                result = Result.Failed;
            }
            finally {
                resourceManager.ReleaseAllResources();
            }
            return result;
        }
    }

    /// <summary>
    /// Hands SelectChangedElementIds of the current selection to NormsExporter.ExportNorms and
    /// returns its result. Exceptions are logged and give Failed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal sealed class NormsExportWCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var doc = uidoc?.Document;

            var resourceManager = new ResourceManager(GetType());
            var result = Result.Succeeded;
            try {
                var selectedElementsWithChangedNotNorms = SelectionModel.SelectChangedElementIds(uidoc);
                result = NormsExporter.ExportNorms(doc, selectedElementsWithChangedNotNorms);
            }
            catch(Exception ex) {
                Logger.ErrorException("NormsExportWCommand.Execute", ex);
                result = Result.Failed;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }
            return result;
        }
    }

    /// <summary>
    /// Assigns the id of a chosen classification item to the selected elements through a project
    /// parameter. The parameter's name comes from the Autoset key in settings.ini.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    internal sealed class ClassificationCommand : IExternalCommand
    {
        /// <summary>
        /// Relative to the program data path read from the registry.
        /// </summary>
        private const string DefaultClassificationRelativePath = @"Templates\5DСметаClassifications.txt";
        /// <summary>
        /// Static, so the classifier file chosen in the dialog is reused by later runs in the same
        /// Revit session. Empty means the default path is used.
        /// </summary>
        private static string _sessionClassificatorPath = string.Empty;

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uidoc = uiApplication?.ActiveUIDocument;
            var doc = uidoc?.Document;

            // The selection is checked before the try block, so an empty selection returns before
            // any ResourceManager is created.
            var selectedElementsIds = SelectionModel.GetExistSelectionElementIds(uidoc);
            if (selectedElementsIds.Count == 0) {
                MessageBox.Show("Не выбрано элементов в модели!", "5D Смета", MessageBoxButton.OK, MessageBoxImage.Warning);
                return Result.Cancelled;
            }

            var resourceManager = new ResourceManager(GetType());
            try {
                var classificationParameterName = GetClassificationParameterName();
                // Null (no settings.ini, or a read error) and empty (no Autoset key, or no '='
                // after it) both stop the command with an error.
                if (string.IsNullOrEmpty(classificationParameterName)) {
                    MessageBox.Show("Параметр Autoset не найден!", "5D Смета", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Failed;
                }
                var selectedElements = GetElements(doc, selectedElementsIds);
                // When no data path is registered, the default value is a message string rather
                // than a file path. It is passed to the view model unchanged.
                var classificatorPath = string.IsNullOrEmpty(_sessionClassificatorPath)
                    ? GetDefaultClassificatorPath()
                    : _sessionClassificatorPath;
                var vm = new ClassificationWindowViewModel(selectedElements, classificatorPath);
                var classificationWindow = new ClassificationWindow(vm);
                var dialogResult = classificationWindow.ShowDialog();
                // ShowDialog returns bool?. Only true continues, so closing the window with false
                // or null cancels.
                if (dialogResult == true) {
                    var selectedItem = vm.SelectedItem;
                    if (selectedItem == null) {
                        MessageBox.Show("Не выбран элемент классификации!", "5D Смета", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return Result.Cancelled;
                    }
                    // The classifier is remembered only after a valid item is picked, and before
                    // the transaction runs.
                    _sessionClassificatorPath = vm.Classificator;
                    using(var transaction = new Transaction(doc, "tClassifyCommand")) {
                        transaction.Start();
                        // The first attempt keeps the existing parameter when the stored name
                        // matches. If it throws, the second call with name checking off forces the
                        // parameter to be rebuilt, inside the same transaction.
                        var parameterSetSuccess = TrySetParameterForSelectedItems(doc, classificationParameterName,
                            selectedElements, selectedItem);
                        if (!parameterSetSuccess)
                            SetParameterForSelectedItems(doc, classificationParameterName, selectedElements, selectedItem, false);
                        transaction.Commit();
                    }
                    return Result.Succeeded;
                }
                return Result.Cancelled;
            }
            catch(Exception ex) {
                Logger.ErrorException("ClassificationCommand.Execute", ex);
                // Unlike the other commands, an exception here is also shown to the user, not only
                // logged.
                MessageBox.Show("Во время выполнения команды произошла ошибкаЖ " + ex.Message, "Ошибка", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return Result.Failed;
            }
            finally {
                resourceManager.ReleaseAllResources();
            }
        }

        /// <summary>
        /// Turns any exception from SetParameterForSelectedItems into false, so the caller can
        /// retry with name checking turned off.
        /// </summary>
        private bool TrySetParameterForSelectedItems(Document doc, string classificationParameterName, List<Element> selectedElements, ClassificationItemViewModel selectedItem)
        {
            try {
                SetParameterForSelectedItems(doc, classificationParameterName, selectedElements, selectedItem);
            }
            catch {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes sure the classification parameter exists, then writes selectedItem.Model.Id to
        /// every selected element. With checkNamesEquality true, the parameter is rebuilt only when
        /// the ini name differs from the name stored in the document's classification settings.
        /// With false, it is always rebuilt.
        /// </summary>
        private void SetParameterForSelectedItems(Document doc, string classificationParameterName,
            List<Element> selectedElements, ClassificationItemViewModel selectedItem, bool checkNamesEquality = true)
        {
            var classificatorParams = doc.GetClassificatorParams();
            var paramGuid = Guid.Empty;
            // An empty stored GUID leaves Guid.Empty, meaning there is no earlier parameter to
            // find or migrate.
            if (!string.IsNullOrEmpty(classificatorParams.ParameterGuid))
                paramGuid = new Guid(classificatorParams.ParameterGuid);
            // Example: stored name "Code" and ini name "Code" skip straight to writing values. Ini
            // name "Class" rebuilds the parameter under "Class".
            if (!checkNamesEquality || !classificationParameterName.Equals(classificatorParams.ParameterName)) {
                Dictionary<Element, string> elementsWithOldParameter = null;
                if (paramGuid != Guid.Empty) {
                    // Existing values are captured before the parameter element is deleted, so
                    // they can be copied onto the new parameter afterwards.
                    var parameter = GetParameterElement(doc, paramGuid);
                    if (parameter != null) {
                        elementsWithOldParameter = GetAllElementsWithParameter(doc, parameter.Id, classificatorParams.ParameterName, paramGuid);
                        doc.Delete(parameter.Id);
                    }
                }
                // The new parameter's name and GUID are saved back into the document's
                // classification settings, so the next run finds it by GUID.
                var newSharedParam = doc.CreateNewProjectParameter(classificationParameterName, BuiltInParameterGroup.PG_CONSTRAINTS);
                classificatorParams.ParameterName = classificationParameterName;
                classificatorParams.ParameterGuid = newSharedParam.GUID.ToString();
                doc.SetClassificationParams(classificatorParams, false);
                paramGuid = newSharedParam.GUID;
                if (elementsWithOldParameter != null && elementsWithOldParameter.Any()) {
                    foreach (var pair in elementsWithOldParameter) {
                        // The null-conditional skips elements the new parameter is not attached
                        // to. Every other element gets its old string value back.
                        pair.Key.get_Parameter(paramGuid)?.Set(pair.Value);
                    }
                }
            }
            foreach (var selectedElement in selectedElements) {
                // There is no null check here. An element without the parameter throws, which in
                // the first attempt triggers the rebuilding retry.
                selectedElement.get_Parameter(paramGuid).Set(selectedItem.Model.Id);
            }
        }

        /// <summary>
        /// Maps ids to elements in the same order. An id with no element gives a null entry.
        /// </summary>
        private List<Element> GetElements(Document doc, ICollection<ElementId> elementIds)
        {
            return elementIds.Select(id => doc.GetElement(id)).ToList();
        }

        /// <summary>
        /// Replaces each stacked wall with its member walls and keeps every other element as is.
        /// For example, one stacked wall with three members plus a door yields four elements.
        /// </summary>
        private List<Element> GetElementsRecursively(Document doc, IEnumerable<Element> elements)
        {
            var collection = new List<Element>();
            foreach (var element in elements) {
                if (element is Wall wallElement && wallElement.IsStackedWall) {
                    foreach (var stackedElement in wallElement.GetStackedWallMemberIds().Select(id => doc.GetElement(id))) {
                        collection.Add(stackedElement);
                    }
                    continue;
                }
                collection.Add(element);
            }
            return collection;
        }

        /// <summary>
        /// Example: a registry data path of C:\Data gives
        /// C:\Data\Templates\5DСметаClassifications.txt.
        /// </summary>
        private static string GetDefaultClassificatorPath()
        {
            var dataPath = Utils.RegistryTools.GetDataPathFromRegistry();
            if (string.IsNullOrEmpty(dataPath))
                return "Путь к данным программы 5D Смета не найден!";
            return Path.Combine(dataPath, DefaultClassificationRelativePath);
        }

        /// <summary>
        /// Returns the first shared parameter element whose GUID matches, or null when there is
        /// none.
        /// </summary>
        private static SharedParameterElement GetParameterElement(Document doc, Guid paramGuid)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement))
                .FirstOrDefault(p => (p as SharedParameterElement).GuidValue == paramGuid) as SharedParameterElement;
        }

        /// <summary>
        /// Maps each element that carries the parameter to its current string value. get_Parameter
        /// must find the GUID on every returned element, and ToDictionary needs each element to
        /// appear only once.
        /// </summary>
        private static Dictionary<Element, string> GetAllElementsWithParameter(Document doc, ElementId paramId, string paramName, Guid paramGuid)
        {
            return SelectionModel.GetElementsWithSharedParameter(doc, paramId, paramName).ToDictionary(e => e, e => e.get_Parameter(paramGuid).AsString());
        }

        /// <summary>
        /// Collects every category that allows bound parameters into a new CategorySet.
        /// </summary>
        private CategorySet GetAllCategoriesForParameter(Document doc)
        {
            var categories = doc.Application.Create.NewCategorySet();
            foreach (Category category in doc.Settings.Categories) {
                if (category.AllowsBoundParameters)
                    categories.Insert(category);
            }
            return categories;
        }

        /// <summary>
        /// settings.ini is looked up in the working directory taken from the registry. A missing
        /// file gives null.
        /// </summary>
        private static string GetClassificationParameterName()
        {
            string iniPath = Path.Combine(Utils.RegistryTools.GetWorkingDirectory(), "settings.ini");
            if (!File.Exists(iniPath)) return null;
            return FindClassificationParameterInFile(iniPath);
        }

        /// <summary>
        /// Reads the file as Windows-1251 and scans the {Global} section for the first line that
        /// starts with Autoset.
        /// </summary>
        private static string FindClassificationParameterInFile(string filePath)
        {
            string result = string.Empty;
            try {
                var iniFile = File.ReadAllLines(filePath, System.Text.Encoding.GetEncoding(1251)).ToList();
                // The header match ignores case but not surrounding spaces. When the header is
                // absent, FindIndex gives -1 and the scan starts at the first line.
                var globalHeaderIndex = iniFile.FindIndex(s => s.Equals("{Global}", StringComparison.InvariantCultureIgnoreCase));
                for(int i = globalHeaderIndex+1; i < iniFile.Count; i++) {
                    var entireLine = iniFile[i].Trim();
                    // Example: "Autoset = Class" gives "Class", trimmed of the spaces around it,
                    // and "Autoset" alone gives an empty string. Only the text between the first
                    // '=' and any second '=' is returned.
                    if(entireLine.StartsWith("Autoset", StringComparison.InvariantCultureIgnoreCase)) {
                        var paramNameData = entireLine.Split(new [] {'='});
                        if (paramNameData.Length <= 1) break;
                        result = paramNameData[1].Trim();
                        break;
                    }
                    // The next section header ends the search, so an Autoset line in a later
                    // section is ignored.
                    if (entireLine.StartsWith("{")) break;
                }
            }
            catch(Exception ex) {
                Logger.ErrorException("FindClassificationParameterInFile", ex);
                // A read error gives null, which the caller treats the same as a missing name.
                return null;
            }
            return result;
        }
    }
}
