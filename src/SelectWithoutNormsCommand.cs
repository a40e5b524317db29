/*
 * Selects the elements that SelectionModel finds without assigned cost-estimate norms and logs the
 * count. It informs the user when none are found.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using System.Resources;
using System.Windows;
namespace Valbevel.RalraVia
{
  [Transaction(TransactionMode.Manual)]
  internal sealed class SelectWithoutNormsCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      UIApplication uiApp = commandData?.Application;
      UIDocument uiDoc = uiApp?.ActiveUIDocument;

      ResourceManager resources = new ResourceManager(GetType());
      try
      {
        // Passing false as the first argument requests the elements without norms. The second
        // argument is the same as in the with-norms command.
        var idsIsolate = SelectionModel.SelectElementsNorms(uiDoc, false, false);
        Logger.Info($"{nameof(SelectWithoutNormsCommand)}.{nameof(IExternalCommand.Execute)}", $"Кол-во объектов в выборке: {idsIsolate.Count}");
        // Zero elements only triggers the message box; the result stays Succeeded.
        if (idsIsolate.Count == 0)
        {
          MessageBox.Show(@"В модели отсутствуют элементы, для которых не назначены сметные нормы",
            @"Сметные нормы", MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
      catch (Exception ex)
      {
        // Any exception is logged with the caller name and becomes Result.Failed, after the
        // finally block releases resources.
        Logger.ErrorException($"{nameof(SelectWithoutNormsCommand)}.{nameof(IExternalCommand.Execute)}", ex);
        return Result.Failed;
      }
      finally
      {
        resources.ReleaseAllResources();
      }
      return Result.Succeeded;
    }
  }
}
