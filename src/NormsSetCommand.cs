/*
 * Assigns estimate norms to elements from the current selection or, when it is empty, from a
 * dialog whose result is filtered to physical elements. Before assigning, a norm base still
 * recorded on a model with no norm-bearing elements is cleared together with its dates.
 * NormsSetter.SetNorms does the assignment and may change the id list through its ref parameter.
 * On success, the model is flagged for re-export when any element in that list had changed norms.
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
    internal sealed class NormsSetCommand : IExternalCommand
    {
        private static readonly Guid elementNormSchemaGuid =
            new Guid("400521F6-3785-468A-B878-86CB3F93B7BF");

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApplication = commandData?.Application;
            var uiDocument = uiApplication?.ActiveUIDocument;
            var doc = uiDocument?.Document;
            // Returns Cancelled before any selection or dialog work when
            // NormsSetter.IsRunProcModuleSetNorms reports true.
            if (NormsSetter.IsRunProcModuleSetNorms()) return Result.Cancelled;

            // Получить коллекцию Id выбранных элементов
            var uidSelectedElements = SelectionModel.GetExistSelectionElementIds(uiDocument);

            // Если выборка пуста, открывается форма выбора, из какого представления/листа взять элементы
            if (uidSelectedElements.Count == 0)
            {
                // Lock form commands
                CommandAvailabilityLocker.Lock();

                SelectionWindowViewModel viewModel = new SelectionWindowViewModel(doc);
                SelectionWindow selectionWindow = new SelectionWindow(viewModel);
                selectionWindow.ShowDialog();

                // Unlock form commands
                CommandAvailabilityLocker.UnLock();

                var dialogResult = selectionWindow.DialogResult;
                // A null DialogResult from closing the window counts as cancel.
                if (dialogResult == true)
                {
                    // Dialog results pass through FilterPhysicalElementIds, so only physical
                    // elements reach SetNorms.
                    uidSelectedElements =
                        SelectionModel.FilterPhysicalElementIds(doc, viewModel.ElementIds);
                }
                else
                {
                    return Result.Cancelled;
                }
            }

            // The physical-element filter can empty the list; with nothing to assign, the command
            // cancels.
            if (!uidSelectedElements.Any()) return Result.Cancelled;

            var resourceManager = new ResourceManager(GetType());
            var result = Result.Succeeded;
            try
            {
                // Если не найдены требуемые нормы в модели, очистить базу
                if (!string.IsNullOrEmpty(doc.GetNormBase()) && SelectionModel.GetElementsNorms(doc).Count == 0)
                {
                    // Clears a norm base and its dates that remain recorded while no element in
                    // the model carries norms, so the new assignment starts from empty settings.
                    doc.SetNormBase(string.Empty, true);
                    doc.SetBaseDate(string.Empty, true);
                    doc.SetPriceDate(string.Empty, true);
                }

                Logger.Info($"{nameof(NormsSetCommand)}.{nameof(IExternalCommand.Execute)}",
                    $"Кол-во объектов в выборке: {uidSelectedElements.Count}");

                // The id list is passed by ref, so HaveChangedNorms below checks whatever list
                // SetNorms leaves behind.
                result = NormsSetter.SetNorms(uiDocument, ref uidSelectedElements, false);
                if (result == Result.Succeeded)
                {
                    // Если были назначены нормы к элементам с выгруженными ранее нормами,
                    // устанавливается флаг "Требуется выгрузка для сравнения"
                    if (SelectionModel.HaveChangedNorms(doc, uidSelectedElements))
                    {
                        // Re-export is flagged only when norms were assigned to elements whose
                        // norms had been exported before.
                        doc.SetNeedReExportFlag(true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException($"{nameof(NormsSetCommand)}.{nameof(IExternalCommand.Execute)}", ex);
                // The result is downgraded to Failed after logging, whatever SetNorms returned.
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
