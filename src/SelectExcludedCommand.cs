/*
 * Finds the elements excluded from estimate calculations through
 * SelectionModel.SelectIgnoredElements and logs how many were found. When there are none, an
 * information box tells the user so. Both the message and the logging run inside one try block
 * whose finally releases the resource manager.
 */
namespace Valbevel.RalraVia
{
    using System;
    using System.Resources;
    using System.Windows;
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Model;

    /// <summary>
    /// External command that selects elements excluded from estimate calculations.
    /// </summary>
    /// <seealso cref="T:Autodesk.Revit.UI.IExternalCommand"/>
    [Transaction(TransactionMode.Manual)]
    internal sealed class SelectExcludedCommand : IExternalCommand
    {
        /// <inheritdoc/>
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData?.Application;
            UIDocument uiDoc = uiApp?.ActiveUIDocument;

            ResourceManager resManager = new ResourceManager(GetType());

            try
            {
                var selection = SelectionModel.SelectIgnoredElements(uiDoc);
                Logger.Info("SelectExcludedCommand.Execute", $"Кол-во объектов в выборке: {selection.Count}");

                // An empty result is not treated as an error: after the message, the command still
                // returns Succeeded.
                if (selection.Count == 0)
                {
                    MessageBox.Show("В модели отсутствуют элементы, исключённые из сметных расчётов",
                        "Сметная информация",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the logging or the message box is logged and
                // turned into Failed.
                Logger.ErrorException("SelectExcludedCommand.Execute", ex);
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
