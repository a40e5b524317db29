/*
 * Clears the element selection through SelectionModel.SelectElementsClear and logs that the
 * selection was cancelled. Any exception is logged and returned as Failed.
 */
using System;
using System.Resources;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia
{
  [Transaction(TransactionMode.Manual)]
  internal sealed class SelectionClearCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      var uiApp = commandData?.Application;
      var uiDoc = uiApp?.ActiveUIDocument;

      ResourceManager resources = new ResourceManager(GetType());
      try
      {
        SelectionModel.SelectElementsClear(uiDoc);
        Logger.Info(nameof(SelectionClearCommand) + "." + nameof(IExternalCommand.Execute),
          "Выбор элементов отменен");
      }
      catch (Exception ex)
      {
        Logger.ErrorException(nameof(SelectionClearCommand) + "." + nameof(IExternalCommand.Execute), ex);
        return Result.Failed;
      }
      finally
      {
        // The finally block also runs after the Failed return, so the ResourceManager is released
        // in every case.
        resources.ReleaseAllResources();
      }
      return Result.Succeeded;
    }
  }
}
