/*
 * Lets the user build a filtered element set in a modal dialog. It then selects those elements and
 * either isolates them or cancels isolation, and logs the count. CommandAvailabilityLocker is held
 * only while the dialog is open.
 */
using System;
using System.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
  [Transaction(TransactionMode.Manual)]
  internal sealed class SelectExCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      UIApplication uiApp = commandData?.Application;
      UIDocument uiDoc = uiApp?.ActiveUIDocument;
      Document doc = uiDoc?.Document;

      CommandAvailabilityLocker.Lock();

      FilterSelectionWindowViewModel filterSelectionWindowViewModel
        = new FilterSelectionWindowViewModel(uiDoc);
      FilterSelectionWindow filterSelectionWindow 
        = new FilterSelectionWindow(filterSelectionWindowViewModel);

      filterSelectionWindow.ShowDialog();

      CommandAvailabilityLocker.UnLock();

      // Nothing is selected unless the dialog is accepted with at least one element; otherwise the
      // command returns Cancelled.
      if (filterSelectionWindow.DialogResult == true
          && filterSelectionWindowViewModel.ElementIds.Count > 0)
      {
        ResourceManager resources = new ResourceManager(GetType());
        try
        {
          // The selection is set before isolation, so it stays set even if isolating throws.
          uiDoc.Selection.SetElementIds(filterSelectionWindowViewModel.ElementIds);
          // IsolateSelection chooses the branch, and ActiveViewOnly is passed on unchanged. When
          // isolation is unchecked, CancelIsolateElements is called instead of leaving the views
          // untouched.
          if (filterSelectionWindowViewModel.IsolateSelection)
          {
            SelectionModel.SetIsolateElements(doc, filterSelectionWindowViewModel.ElementIds,
              filterSelectionWindowViewModel.ActiveViewOnly);
          }
          else
          {
            SelectionModel.CancelIsolateElements(doc);
          }
          Logger.Info(nameof(SelectExCommand) + "." + nameof(IExternalCommand.Execute),
            $"Кол-во объектов в выборке: {filterSelectionWindowViewModel.ElementIds.Count}");
        }
        catch (Exception ex)
        {
          Logger.ErrorException(nameof(SelectExCommand) + "." + nameof(IExternalCommand.Execute), ex);
          return Result.Failed;
        }
        finally
        {
          resources.ReleaseAllResources();
        }
        return Result.Succeeded;
      }
      return Result.Cancelled;
    }
  }
}
