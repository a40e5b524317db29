/*
 * Selects the elements whose cost-estimate norms SelectionModel reports as needing a reset and
 * logs the count. When there are none, it shows an information message.
 */
using System;
using System.Resources;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
  [Transaction(TransactionMode.Manual)]
  internal sealed class SelectChangedCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      var uiApp = commandData?.Application;
      var uiDoc = uiApp?.ActiveUIDocument;

      ResourceManager resources = new ResourceManager(GetType());
      try
      {
        var ids = SelectionModel.SelectNeededToResetNormsElementIds(uiDoc);
        Logger.Info(nameof(SelectChangedCommand) + "." + nameof(IExternalCommand.Execute),
          $"Кол-во объектов в выборке: {ids.Count}");
        // An empty result only shows the message; the command still returns Succeeded.
        if (ids.Count == 0)
        {
          MessageBox.Show(@"В модели отсутствуют элементы с измененными сметными нормами",
            @"Cметные нормы", MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
      catch (Exception ex)
      {
        // Any exception is logged under SelectChangedCommand.Execute and returned to Revit as
        // Failed, after the finally block releases the resource manager.
        Logger.ErrorException(nameof(SelectChangedCommand) + "." + nameof(IExternalCommand.Execute), ex);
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
