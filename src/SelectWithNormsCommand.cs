/*
 * Selects the elements that SelectionModel finds with assigned cost-estimate norms and logs how
 * many there are. It tells the user when none are found.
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
  internal sealed class SelectWithNormsCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      UIApplication uiApp = commandData?.Application;
      UIDocument uiDoc = uiApp?.ActiveUIDocument;

      ResourceManager resources = new ResourceManager(GetType());
      try
      {
        // Differs from SelectWithoutNormsCommand only in passing true as the first argument; both
        // commands pass false as the second.
        var idsIsolate = SelectionModel.SelectElementsNorms(uiDoc, true, false);
        Logger.Info($"{nameof(SelectWithNormsCommand)}.{nameof(IExternalCommand.Execute)}", $"Кол-во объектов в выборке: {idsIsolate.Count}");
        // An empty result shows the message and still returns Succeeded.
        if (idsIsolate.Count == 0)
        {
          MessageBox.Show(@"В модели отсутствуют элементы с назначенными сметными нормами",
            @"Сметные нормы", MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
      catch (Exception ex)
      {
        // Exceptions are logged under the command name and reported as Failed.
        Logger.ErrorException($"{nameof(SelectWithNormsCommand)}.{nameof(IExternalCommand.Execute)}", ex);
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
