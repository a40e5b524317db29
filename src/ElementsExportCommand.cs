/*
 * Exports elements to an XML file chosen by the user. When the current selection is empty, a modal
 * SelectionWindow lets the user pick elements, and those pass through FilterPhysicalElementIds. An
 * existing selection is exported as it is. XmlDocumentCreator builds the document, and the file is
 * saved only when that document is not null.
 */
using System;
using System.Linq;
using System.Resources;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;
using Microsoft.Win32;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// External command that exports selected elements to an XML file.
    /// </summary>
    /// <seealso cref = "T:Autodesk.Revit.UI.IExternalCommand" />
    [Transaction(TransactionMode.Manual)]
    internal sealed class ElementsExportCommand : IExternalCommand
    {
        /// <inheritdoc />
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            ResourceManager resManager = new ResourceManager(GetType());

            try
            {
                // get a collection of selected elements
                var selection = SelectionModel.GetExistSelectionElementIds(uiDoc);

                if (selection.Count == 0)
                {
                    // Command availability is locked while the modal window is open and unlocked
                    // once it closes, before its result is examined.
                    CommandAvailabilityLocker.Lock();
                    var viewModel = new SelectionWindowViewModel(doc);
                    var window = new SelectionWindow(viewModel);
                    window.ShowDialog();

                    CommandAvailabilityLocker.UnLock();
                    // A window closed without confirmation, or confirmed with no picked ids,
                    // cancels the command.
                    if (window.DialogResult == true && viewModel.ElementIds.Count > 0)
                    {
                        selection = SelectionModel.FilterPhysicalElementIds(doc, viewModel.ElementIds);
                    }
                    else
                    {
                        return Result.Cancelled;
                    }
                }

                // The filtered ids may be empty, so the selection is checked again before the save
                // dialog opens.
                if (!selection.Any())
                {
                    return Result.Cancelled;
                }

                Logger.Info("ElementsExportCommand.Execute", $"Кол-во объектов в выборке: {selection.Count}");

                SaveFileDialog saveFileDialog = new SaveFileDialog()
                {
                    Filter = "Файлы Xml (*.xml)|*.xml",
                    Title = "Экспортировать выбранные элементы",
                    FileName = string.Empty,
                };

                bool? openFileResult = saveFileDialog.ShowDialog();
                // Cancelling the save dialog still ends with Succeeded and writes nothing.
                if (openFileResult == true)
                {
                    var xmlFile = new XmlDocumentCreator().ParseElementsToXml(selection, doc, false, null);
                    // A null document from ParseElementsToXml ends the command as Cancelled, and
                    // no file is written.
                    if (xmlFile == null)
                    {
                        return Result.Cancelled;
                    }

                    Logger.Info("ElementsExportCommand.Execute", $"Выбран xml-файл: {saveFileDialog.FileName}");
                    // XmlDocument.Save writes to the chosen path and replaces any file already
                    // there.
                    xmlFile.Save(saveFileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("ElementsExportCommand.Execute", ex);
                return Result.Failed;
            }
            finally
            {
                resManager.ReleaseAllResources();
            }

            return Result.Succeeded;
        }
    }
}
