/*
 * Shows the settings dialog. Only when the dialog is accepted does it save the disabled
 * categories, the linked-system and schedule upload options, the changed parameters per category,
 * and the schedules chosen for export. An ExclusiveLock must be taken first.
 * CommandAvailabilityLocker is held only while the modal dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
  [Transaction(TransactionMode.Manual)]
  internal sealed class NormsSettingsCommand : IExternalCommand
  {
    Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      UIApplication uiApp = commandData?.Application;
      UIDocument uiDoc = uiApp?.ActiveUIDocument;
      Document doc = uiDoc?.Document;

      ExclusiveLock excLock = new ExclusiveLock();
      // If the lock cannot be taken, the command returns Cancelled before creating any window.
      if (!excLock.Lock())
      {
        return Result.Cancelled;
      }

      CommandAvailabilityLocker.Lock();

      SettingsWindowViewModel settingsWindowViewModel = new SettingsWindowViewModel(doc);
      SettingsWindow settingsWindow = new SettingsWindow(settingsWindowViewModel);

      settingsWindow.ShowDialog();

      CommandAvailabilityLocker.UnLock();

      // A dialog that is not accepted saves nothing, and the exclusive lock is released before
      // returning Cancelled.
      if (settingsWindow.DialogResult == true)
      {
        ResourceManager resources = new ResourceManager(GetType());
        try
        {

          SettingsHolder.SaveSettings(settingsWindowViewModel.CategoriesDisabledDict,
            settingsWindowViewModel.UploadLinkedSystemsDict, settingsWindowViewModel.UploadSchedulesInfo);
          Logger.Info(nameof(NormsSettingsCommand) + "." + nameof(IExternalCommand.Execute),
            $"Установлено {SettingsHolder.DisabledCategories.Count} недоступных категорий");

          // Only parameters with IsChanged are kept per category. ToDictionary throws on a
          // repeated category Id, and the catch reports that as Failed.
          SettingsHolder.SaveDisabledParametersByCategory(
            settingsWindowViewModel.CategoriesSettings.ToDictionary(k => k.Id,
              v => v.CategoryParameters.Where(p => p.IsChanged).ToList()), doc.Settings.Categories);

          List<ViewSchedule> checkedSchedules = settingsWindowViewModel.GetCheckedSchedules();
          // Schedules are passed by UniqueId. A failure here leaves the settings already saved
          // above in place.
          doc.SetSchedulesForExportIds(checkedSchedules.Select(vs => vs.UniqueId).ToList());

        }
        catch (Exception ex)
        {
          Logger.ErrorException(nameof(NormsSettingsCommand) + "." + nameof(IExternalCommand.Execute), ex);
          return Result.Failed;
        }
        finally
        {
          // Runs on both success and failure, so the exclusive lock is released on either path.
          excLock.UnLock();
          resources.ReleaseAllResources();
        }
        return Result.Succeeded;
      }
      excLock.UnLock();
      return Result.Cancelled;
    }
  }
}
