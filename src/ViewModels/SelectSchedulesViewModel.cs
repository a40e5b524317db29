/*
 * Backs a dialog for choosing which schedules of a Revit document to export. It lists every
 * schedule returned by GetAllSchedules, sorted by name and wrapped in ScheduleViewModel, and
 * pre-checks those passed in by the caller. Schedules are matched by UniqueId, and the ids from
 * GetSchedulesForExportIds are held as a lookup used only as a set for the select-from-settings
 * command. The caller reads the result through GetCheckedSchedules.
 */
using Autodesk.Revit.DB;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Valbevel.RalraVia.RevitExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Valbevel.RalraVia.ViewModels
{
    public class SelectSchedulesViewModel: ViewModelBase
    {
        private ILookup<string, string> _schedulesForExportIds;
        private string _savePath;

        public ICommand SelectAllCommand { get; private set; }
        public ICommand DeselectAllCommand { get; private set; }
        public ICommand SelectFromSettingsCommand { get; private set; }

        public SelectSchedulesViewModel(Document revitDoc, IList<ViewSchedule> selectedSchedules)
        {
            var schedules = revitDoc.GetAllSchedules(false);
            Schedules = schedules.Select(s => new ScheduleViewModel(s)).
                                      OrderBy(vm => vm.Name).ToList();
            SetCheckedIds(selectedSchedules);

            // Built once, so the settings ids are those present when the dialog opens; a lookup
            // ignores repeated ids, and an empty one disables the settings command.
            _schedulesForExportIds = revitDoc.GetSchedulesForExportIds().ToLookup(id => id);

            SelectAllCommand = new RelayCommand(OnSelectAllCommand, CanSelectAll);
            DeselectAllCommand = new RelayCommand(OnDeselectAllCommand, CanDeselectAll);
            SelectFromSettingsCommand = new RelayCommand(OnSelectFromSettingsCommand, CanSelectFromSettings);
        }

        public List<ScheduleViewModel> Schedules { get; }

        public string SavePath
        {
            get { return _savePath; }
            set
            {
                Set(ref _savePath, value);
            }
        }

        public List<ViewSchedule> GetCheckedSchedules()
        {
            return Schedules.Where(s => s.IsChecked).Select(s => s.Source).ToList();
        }

        private bool CanDeselectAll()
        {
            return Schedules.Any(s => s.IsChecked);
        }

        private void OnDeselectAllCommand()
        {
            foreach (var item in Schedules)
            {
                item.IsChecked = false;
            }
        }

        private bool CanSelectAll()
        {
            return Schedules.Any(s => !s.IsChecked);
        }

        private void OnSelectAllCommand()
        {
            foreach (var item in Schedules)
            {
                item.IsChecked = true;
            }
        }

        private bool CanSelectFromSettings()
        {
            return _schedulesForExportIds.Any();
        }

        private void OnSelectFromSettingsCommand()
        {
            SetCheckedIds(_schedulesForExportIds);
        }

        private void SetCheckedIds(IList<ViewSchedule> schedulesToCheck)
        {
            // A null list leaves every schedule unchecked, which is their default.
            if (schedulesToCheck == null)
            {
                return;
            }
            var scheduleIds = schedulesToCheck.Select(s => s.UniqueId).ToLookup(v => v);
            SetCheckedIds(scheduleIds);
        }

        private void SetCheckedIds(ILookup<string, string> scheduleIds)
        {
            // Sets every item, not only matches, so applying a list unchecks anything outside it.
            // Example: with A and B checked, settings listing only C leave just C checked.
            foreach (var vm in Schedules)
            {
                vm.IsChecked = scheduleIds.Contains(vm.Source.UniqueId);
            }
        }
    }
}
