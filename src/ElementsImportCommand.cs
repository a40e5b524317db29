/*
 * Imports element norms from a user-chosen XML file into the active document after checking that
 * the file matches it. The file is loaded into an XmlDocument. XmlNormsLoader then checks, in
 * turn, the document id, the document name and the output-document mark. Only the first check that
 * fails is shown to the user, who can go on or stop. LoadNormsFromXml runs only when every check
 * passes or the user answers Yes.
 */
using System;
using System.Resources;
using System.Windows;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.RevitExtensions;
using Microsoft.Win32;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// External command that imports element norms from an XML file.
    /// </summary>
    /// <seealso cref = "T:Autodesk.Revit.UI.IExternalCommand" />
    [Transaction(TransactionMode.Manual)]
    internal sealed class ElementsImportCommand : IExternalCommand
    {
        /// <inheritdoc />
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            ResourceManager resManager = new ResourceManager(GetType());
            Result result = Result.Succeeded;

            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();

                openFileDialog.Filter = "Файлы XML (*.xml)|*.xml";

                bool? openFileResult = openFileDialog.ShowDialog();
                // Cancelling the open dialog leaves result at Succeeded and imports nothing.
                if (openFileResult == true)
                {
                    // With XmlResolver set to null, Load does not fetch external DTDs or entities
                    // referenced by the file. A malformed file throws and ends in the catch block
                    // as Failed.
                    XmlDocument xmlFile = new XmlDocument { XmlResolver = null };
                    xmlFile.Load(openFileDialog.FileName);

                    XmlNormsLoader normsLoader = new XmlNormsLoader();

                    string xmlDocumentId;
                    // The checks form an else-if chain. When the id check fails and the user
                    // answers Yes, the name and output-status checks are skipped entirely and
                    // loading goes ahead.
                    if (!normsLoader.CheckIfValidIdXmlDocument(doc, xmlFile, out xmlDocumentId))
                    {
                        var modelDocumentId = doc.GetOrCreateDocumentId();
                        // The message shows both ids side by side, the model's from
                        // GetOrCreateDocumentId and the file's from the out value of the check, so
                        // the user can compare them before deciding.
                        var errorMessage = $"Документ в импортируемом файле {openFileDialog.FileName} не соответствует текущему документу Revit!\n\nИдентификатор проекта в Revit: {modelDocumentId}\nИдентификатор проекта в XML: {xmlDocumentId}\n\nПродолжить операцию?";

                        Logger.Error("ElementsImportCommand.Execute", errorMessage);

                        // No is the default button here, so pressing Enter stops the import. The
                        // two later prompts pass no default result.
                        MessageBoxResult messageBoxResult = MessageBox.Show(errorMessage,
                            "Ошибка", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);

                        if (messageBoxResult != MessageBoxResult.Yes)
                        {
                            // Declining returns the untouched result, so a refused import still
                            // reports Succeeded.
                            return result;
                        }
                    }
                    else if (!normsLoader.CheckIfValidXmlDocument(doc, xmlFile))
                    {
                        var warningMessage = $"Название документа в импортируемом файле {openFileDialog.FileName} не соответствует названию текущего документа Revit!\n Продолжить?";
                        Logger.Error("ElementsImportCommand.Execute", warningMessage);

                        MessageBoxResult messageBoxResult = MessageBox.Show(warningMessage,
                            "Предупреждение", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                        if (messageBoxResult != MessageBoxResult.Yes)
                        {
                            return result;
                        }
                    }
                    else if (!normsLoader.CheckOutDocumentStatus(xmlFile))
                    {
                        var warningMessage = $"В импортируемом файле {openFileDialog.FileName} не установлен признак выходного документа!\nПродолжить?";
                        Logger.Error("ElementsImportCommand.Execute", warningMessage);

                        MessageBoxResult messageBoxResult = MessageBox.Show(warningMessage,
                            "Предупреждение", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                        if (messageBoxResult != MessageBoxResult.Yes)
                        {
                            return result;
                        }
                    }

                    // The command's final result is whatever the loader returns, unless an
                    // exception replaces it with Failed.
                    result = normsLoader.LoadNormsFromXml(doc, xmlFile, false);
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("ElementsImportCommand.Execute", ex);
                result = Result.Failed;
            }
            finally
            {
                resManager.ReleaseAllResources();
            }

            return result;
        }
    }
}
