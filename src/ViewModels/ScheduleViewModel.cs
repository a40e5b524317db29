/*
 * Wraps one Revit ViewSchedule as a checkable list item: Source and Name read the schedule, and
 * IsChecked is its only own state, raised on change so the list and the select commands of
 * SelectSchedulesViewModel stay in step.
 */
using Autodesk.Revit.DB;
using GalaSoft.MvvmLight;

namespace Valbevel.RalraVia.ViewModels
{
    public class ScheduleViewModel: ViewModelBase
    {
        private ViewSchedule _viewSchedule;
        private bool _isChecked;

        public ScheduleViewModel(ViewSchedule schedule)
        {
            _viewSchedule = schedule;
        }

        public ViewSchedule Source
        {
            get
            {
                return _viewSchedule;
            }
        }

        public string Name
        {
            get
            {
                return _viewSchedule.Name;
            }
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                Set(ref _isChecked, value);
            }
        }
    }
}
