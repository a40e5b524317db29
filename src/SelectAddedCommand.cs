/*
 * Selects the elements that SelectionModel reports as newly added and logs their count. When there
 * are none, it tells the user with an information message box.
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
  internal sealed class SelectAddedCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      var uiApp = commandData?.Application;
      var uiDoc = uiApp?.ActiveUIDocument;

      ResourceManager resources = new ResourceManager(GetType());
      try
      {
        var idsIsolate = SelectionModel.SelectAddedElementIds(uiDoc);
        Logger.Info(nameof(SelectAddedCommand) + "." + nameof(IExternalCommand.Execute),
          $"Кол-во объектов в выборке: {idsIsolate.Count}");
        // An empty result returns Cancelled rather than Succeeded. The finally block still
        // releases the resources on this early return.
        if (idsIsolate.Count == 0)
        {
          MessageBox.Show(@"В модели отсутствуют добавленные элементы",
            @"Cметные нормы", MessageBoxButton.OK, MessageBoxImage.Information);
          return Result.Cancelled;
        }
      }
      catch (Exception ex)
      {
        // Exceptions, including those thrown inside SelectionModel, are logged with the command
        // name and reported as Failed.
        Logger.ErrorException(nameof(SelectAddedCommand) + "." + nameof(IExternalCommand.Execute), ex);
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
