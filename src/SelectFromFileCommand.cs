/*
 * Lets the user pick a text file of element unique ids, resolves each id in the active document
 * and replaces the current selection with the elements found. Execute drives the flow:
 * GetUniqueIdsFromFile turns the file into a list of id strings, and RetrieveElementIdsFromList
 * splits that list into resolved ElementIds and unmatched strings. A file with no ids, or with no
 * id that matches, stops with an error message and Cancelled. Partial matches still select what
 * was found and then report how many ids failed.
 */
namespace Valbevel.RalraVia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Windows;
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Microsoft.Win32;

    /// <summary>
    /// External command that selects elements whose unique ids are listed in a text file.
    /// </summary>
    /// <seealso cref="T:Autodesk.Revit.UI.IExternalCommand"/>
    [Transaction(TransactionMode.Manual)]
    internal sealed class SelectFromFileCommand : IExternalCommand
    {
        /// <inheritdoc/>
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;
            Document doc = uiDoc?.Document;

            ResourceManager resManager = new ResourceManager(GetType());

            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog()
                {
                    // The list that SaveSelectedElementIdsToFileCommand writes to the temp folder.
                    Filter = "Файлы выбора элементов (*.lst;*.txt)|*.lst;*.txt",
                    InitialDirectory = Path.GetTempPath()
                };

                bool? result = openFileDialog.ShowDialog();
                // ShowDialog returns a nullable bool, so comparing with true treats both false and
                // null as a cancelled dialog, which ends with Succeeded and leaves the selection
                // unchanged.
                if (result == true)
                {
                    IList<string> uniqueIdList = GetUniqueIdsFromFile(openFileDialog.FileName);
                    if (!uniqueIdList.Any())
                    {
                        MessageBox.Show("Файл не содержит идентификаторов элементов!",
                            "Cметная информация",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return Result.Cancelled;
                    }

                    ICollection<ElementId> elementIds;
                    IList<string> invalidIds;

                    // Both out lists are filled even when this returns false. False means not one
                    // id resolved, so the current selection is left alone.
                    if (!RetrieveElementIdsFromList(doc, uniqueIdList, out elementIds, out invalidIds))
                    {
                        MessageBox.Show("Не удалось выбрать элементы из файла!\nВозможно идентификаторы принадлежат другому проекту.",
                            "Cметная информация",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return Result.Cancelled;
                    }

                    // This replaces the current selection rather than adding to it. An id listed
                    // twice in the file also appears twice in elementIds.
                    uiDoc.Selection.SetElementIds(elementIds);

                    Logger.Info("SelectFromFileCommand.Execute",
                        $"Файл {openFileDialog.FileName}: кол-во выбранных объектов: {elementIds.Count}, кол-во неверных Id {invalidIds.Count}");

                    if (invalidIds.Any())
                    {
                        // The suffixes follow the count: 1 adds no ending, 2 to 4 add "а" (3 ids
                        // give элемента), and 5 or more add "ов" (7 ids give элементов).
                        MessageBox.Show($"Не удалось загрузить {invalidIds.Count} элемент{(invalidIds.Count > 1 ? (invalidIds.Count < 5 ? "а" : "ов") : "")}!\nВозможно он{(invalidIds.Count > 1 ? "и" : "")} был{(invalidIds.Count > 1 ? "и" : "")} удален{(invalidIds.Count > 1 ? "ы" : "")}.",
                            "Cметная информация",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.ErrorException("SelectFromFileCommand.Execute", ex);
                return Result.Failed;
            }
            finally
            {
                resManager.ReleaseAllResources();
            }
        }

        /// <summary>
        /// Splitting on both CR and LF with RemoveEmptyEntries copes with either line ending and
        /// drops blank lines. Lines are not trimmed, so any surrounding spaces stay part of the id.
        /// </summary>
        private IList<string> GetUniqueIdsFromFile(string fileName)
        {
            string fileLines = File.ReadAllText(fileName);
            return fileLines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private bool RetrieveElementIdsFromList(Document doc, IList<string> sourceIdList,
            out ICollection<ElementId> elementIds, out IList<string> invalidIds)
        {
            elementIds = new List<ElementId>();
            invalidIds = new List<string>();

            foreach (string uniqueId in sourceIdList)
            {
                // GetElement with a string looks the element up by unique id and returns null when
                // no element in this document has that id, for example after deletion or for an id
                // from another project.
                Element element = doc.GetElement(uniqueId);
                if (element != null)
                {
                    elementIds.Add(element.Id);
                    continue;
                }

                invalidIds.Add(uniqueId);
            }

            return elementIds.Any();
        }
    }
}
