/*
 * Removes cost-estimate norms from elements taken from the current selection or, when the
 * selection holds no element with norms, from a dialog. Execute first settles three things: which
 * elements to process, whether the whole model's norms are being cleared, and whether the
 * classificator parameter is blanked too. It then applies every change in one transaction. A
 * whole-model deletion drops each element's stored schema entity and resets the model-wide norm
 * base, dates and re-export flag, while a partial one calls RemoveNorms per element.
 * ExecuteDeletion is a recursive per-element variant that also walks nested family instances.
 */
using System;
using System.Linq;
using System.Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;
using NLog;

namespace Valbevel.RalraVia
{
    [Transaction(TransactionMode.Manual)]
    internal sealed class NormsDeleteCommand : IExternalCommand
    {
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uiDocument = uiApplication?.ActiveUIDocument;
            var doc = uiDocument?.Document;
            // Set only on the dialog path; when true, the loop below deletes whole storage
            // entities and the model-wide settings are reset afterwards.
            var hasDeleteWholeModel = false;
            var needToDeleteClassificatorParameter = false;
            // Коллекция Id выбранных элементов
            var selectedElements = SelectionModel.GetExistSelectionElementIds(uiDocument)
                .Select(id => doc.GetElement(id)).ToList();
            // Если в выборке отсутствуют элементы с нормами
            if (!selectedElements.Any(e => e.HasNorms()))
            {
                // Lock form commands
                CommandAvailabilityLocker.Lock();

                // Открывается форма выбора, из какой выборки будут удаляться нормы
                NormsDeleteWindowViewModel viewModel = new NormsDeleteWindowViewModel(doc);
                NormsDeleteWindow normsDeleteWindow = new NormsDeleteWindow(viewModel);
                normsDeleteWindow.ShowDialog();

                // Unlock form commands
                CommandAvailabilityLocker.UnLock();

                var dialogResult = normsDeleteWindow.DialogResult;
                // DialogResult is a nullable bool, so a window closed without a choice (null) is
                // handled like Cancel.
                if (dialogResult == true)
                {
                    selectedElements = viewModel.ElementIds.Select(id => doc.GetElement(id)).ToList();
                    // Without the selection-type filter, the dialog's ElementIds are treated as a
                    // whole-model deletion and are not filtered by HasNorms.
                    if (!viewModel.IsFilterSelectionType)
                    {
                        hasDeleteWholeModel = true;
                    }
                    else if (selectedElements.Any())
                    {
                        // Only elements that carry norms are kept, so the count comparison below
                        // matches like with like: if the model has 12 norm-bearing elements and
                        // all 12 remain, the whole-model branch is taken.
                        selectedElements = selectedElements.Where(e => e.HasNorms()).ToList();

                        // Проверяется удаляются ли нормы у всех элементов в модели
                        hasDeleteWholeModel = SelectionModel.GetElementsNorms(doc).Count == selectedElements.Count();
                    }

                    // The dialog decides separately whether the classificator parameter is also
                    // cleared.
                    needToDeleteClassificatorParameter = viewModel.NeedToDeleteClassificatorParameter;
                }

                // Если в выборке отсутствуют элементы с нормами
                if (dialogResult != true || !selectedElements.Any())
                {
                    // Returns Cancelled when the dialog was not confirmed or nothing is left to
                    // process, for example when the filter kept no element with norms.
                    return Result.Cancelled;
                }
            }
            else
            {
                // At least one selected element already has norms, so the selection is used as is,
                // hasDeleteWholeModel stays false, and this dialog only asks about the
                // classificator parameter.
                var deleteForm = new NormsDeleteSimpleWindow();
                var dialogResult = deleteForm.ShowDialog();
                if (dialogResult == true)
                {
                    needToDeleteClassificatorParameter = deleteForm.NeedToDeleteClassificatorParameter;
                }
                else
                {
                    return Result.Cancelled;
                }
            }

            var resourceManager = new ResourceManager(GetType());
            try
            {
                // All element edits and the model-wide resets share one transaction, so an
                // exception before Commit leaves the model unchanged and the command returns
                // Failed.
                using (var transaction = new Transaction(doc, "tDeleteNorms"))
                {
                    transaction.Start();
                    foreach (var element in selectedElements)
                    {
                        // A whole-model deletion drops the element's storage entity outright
                        // instead of editing its norm list.
                        if (hasDeleteWholeModel)
                        {
                            // Удаление данных схемы элемента
                            element.DeleteEntity(NormsElement.GetOrCreateSchema(-1));
                        }
                        else
                        {
                            element.RemoveNorms();
                        }

                        // Clearing the classificator is done per element in the same transaction,
                        // after its norms are removed.
                        if (needToDeleteClassificatorParameter)
                        {
                            DeleteClassificatorParam(doc, element);
                        }
                    }

                    // Model-wide settings are reset only when all norms go, so a partial deletion
                    // leaves the norm base and dates in place.
                    if (hasDeleteWholeModel)
                    {
                        // Запись в параметр "Base" пустого значения
                        doc.SetNormBase(String.Empty, false);

                        // Если удаляются все нормы в модели и был установлен флаг 
                        // "Требуется выгрузка для сравнения" - снять его
                        if (doc.IsNeedReExport())
                        {
                            // The flag is cleared only when it is currently set.
                            doc.SetNeedReExportFlag(false, false);
                        }

                        // Запись в параметр "Base_Date" пустого значения
                        doc.SetBaseDate(String.Empty, false);

                        // Запись в параметр "Price_Date" пустого значения
                        doc.SetPriceDate(String.Empty, false);
                    }

                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the command and method name, and the command
                // reports Failed.
                Logger.ErrorException($"{nameof(NormsDeleteCommand)}.{nameof(IExternalCommand.Execute)}", ex);
                return Result.Failed;
            }
            finally
            {
                resourceManager.ReleaseAllResources();
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Удалить параметр Классификатор из экземпляра семейства
        /// </summary>
        private void DeleteClassificatorParam(Document doc, Element targetElement)
        {
            try
            {
                // The classificator parameter is found by a GUID kept in the model's settings;
                // with no GUID recorded, the element is left untouched.
                var cp = doc.GetClassificatorParams();

                if (!string.IsNullOrEmpty(cp.ParameterGuid))
                {
                    // A malformed GUID string makes the Guid constructor throw; the catch below
                    // swallows that and any other error, so one element cannot abort the
                    // surrounding deletion transaction.
                    Guid gp = new Guid(cp.ParameterGuid);
                    var paramClass = targetElement.get_Parameter(gp);
                    var paramClassValue = paramClass?.AsString();
                    // Only a non-empty value is overwritten; an element without the parameter
                    // gives null here and is skipped.
                    if (!string.IsNullOrEmpty(paramClassValue))
                    {
                        paramClass.Set(string.Empty);
                    }
                }
            }
            catch
            {
                // Некорректный Id
            }
        }

        /// <summary>
        /// Удалить данные
        /// </summary>
        private void ExecuteDeletion(ElementId id, Document revitDoc)
        {
            var element = revitDoc.GetElement(id);
            // Non-physical elements are left out entirely, and their sub-components are not
            // visited either because of the early return.
            if (!element.IsPhysicalElement())
            {
                return;
            }

            var normsElement = element.GetNormsElement();
            // Elements marked as ignored keep their stored data untouched.
            if (normsElement != null && !normsElement.IsIgnored)
            {
                normsElement.RemoveNorms();

                // An already exported element is marked changed so the next export sees the
                // removal.
                if (normsElement.IsExported)
                {
                    normsElement.IsChanged = true;
                }

                // The updated in-memory norm data is written back to the element's storage.
                element.SetEntity(normsElement.CreateExtensibleStorage());
                if (normsElement.IsExported)
                {
                    // Any change to exported data flags the model as needing re-export.
                    revitDoc.SetNeedReExportFlag(false, true);
                }
            }

            // Вызывается метод для экземпляров вложенных семейств
            var subComponentIds = (element as FamilyInstance)?.GetSubComponentIds();
            // Nested family instances are processed recursively with the same rules.
            if (subComponentIds != null)
            {
                foreach (var subComponentId in subComponentIds)
                {
                    ExecuteDeletion(subComponentId, revitDoc);
                }
            }
        }
    }
}
