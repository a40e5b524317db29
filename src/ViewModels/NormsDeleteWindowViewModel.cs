/*
 * Drives the norm-clearing dialog: it gathers the model elements whose norms are to be cleared,
 * plus a flag for also clearing the classifier parameter. Two sources keep separate id sets: quick
 * access loads every element with norms through SelectionModel.GetAllNormsElementIds once and
 * keeps it, while filter selection opens FilterSelectionWindow in its norms-delete mode and stores
 * the ids it returns along with its filters and mode. ElementIds, ElementsCount and IsValid read
 * whichever set belongs to the current selection type, so switching type swaps the visible result
 * without recomputing it.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Text;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsDeleteWindowViewModel : ViewModelBase
    {
        private Document _revitDoc;
        private ICollection<ElementId> _elementIds;
        private ICollection<ElementId> _filteredElementIds;
        private Dictionary<string, SelectionFilter> _filtersDict;
        private SelectionMode _filtersSelectionMode;
        /// <summary>
        /// Backing field of NeedToDeleteClassificatorParameter; being public, a write straight to
        /// it does not raise the property's change notification.
        /// </summary>
        public bool _needToDeleteClassificatorProperty;

        /// <summary>
        /// Starts in filter selection, so the constructor's SelectElements call does nothing and no
        /// model query runs until quick access is chosen.
        /// </summary>
        private SelectionType _selectionType = SelectionType.FilterSelection;
        /// <summary>
        /// Holds only a SelectWith entry, starting null; this one instance is handed to
        /// FilterSelectionWindowViewModel on every filter run.
        /// </summary>
        private Dictionary<SelectionMode, ICollection<ElementId>> _elementsCache;

        public NormsDeleteWindowViewModel(Document revitDoc)
        {
            _revitDoc = revitDoc;
            SelectByFiltersCommand = new RelayCommand(OnSelectByFiltersCommand);
            DeleteFiltersSelectionCommand = new RelayCommand(OnDeleteFiltersSelectionCommand, CanDeleteFiltersSelection);
            _elementsCache = new Dictionary<SelectionMode, ICollection<ElementId>>
            {
                { SelectionMode.SelectWith, null }
            };
            SelectElements();
        }

        #region Properties
        public Document RevitDocument
        {
            get { return _revitDoc; }
        }

        public ICollection<ElementId> ElementIds
        {
            get
            {
                return IsFilterSelectionType ? _filteredElementIds : _elementIds;
            }
            // Writes into the set of the current selection type, then raises the derived count and
            // validity.
            private set
            {
                if (IsFilterSelectionType)
                {
                    Set(ref _filteredElementIds, value);
                }
                else
                {
                    Set(ref _elementIds, value);
                }
                RaisePropertyChanged(nameof(ElementsCount));
                RaisePropertyChanged(nameof(IsValid));
            }
        }

        public int ElementsCount
        {
            get
            {
                return (ElementIds == null) ? 0 : ElementIds.Count;
            }
        }

        public bool NeedToDeleteClassificatorParameter
        {
            get { return _needToDeleteClassificatorProperty; }
            set { Set(ref _needToDeleteClassificatorProperty, value);}
        }

        public SelectionType SelectedSelectionType
        {
            get
            {
                return _selectionType;
            }
            set
            {
                Set(ref _selectionType, value);
                RaisePropertyChanged(nameof(IsFilterSelectionType));
                // Quick access loads its set only the first time; later switches back reuse the
                // stored set. The raises that follow refresh bindings for whichever set is now
                // current.
                if (value == SelectionType.QuickAccess)
                {
                    SelectElements();
                }
                RaisePropertyChanged(nameof(ElementIds));
                RaisePropertyChanged(nameof(ElementsCount));
                RaisePropertyChanged(nameof(IsValid));
            }
        }

        public string AppliedFiltersString
        {
            get
            {
                var noInfo = "Фильтры не установлены";
                // Null means no filter run has been accepted yet, or the filters were deleted.
                if (_filtersDict == null)
                {
                    return noInfo;
                }
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Режим: {_filtersSelectionMode.GetDescription()}");
                foreach (var filter in _filtersDict)
                {
                    if (filter.Value.SelectedValue != SelectionFilter.EmptyValue)
                    {
                        sb.AppendLine($"{filter.Key}: {filter.Value.SelectedValue}");
                    }
                }
                // The mode line is always appended first, so for a non-null dictionary this branch
                // always runs and the header is shown even when every filter holds
                // SelectionFilter.EmptyValue.
                if (sb.Length > 0)
                {
                    noInfo = $"Применённые фильтры:\n{sb.ToString()}";
                }
                return noInfo;
            }
        }

        public bool IsFilterSelectionType
        {
            get
            {
                return this.SelectedSelectionType == SelectionType.FilterSelection;
            }
        }

        public bool IsValid
        {
            get
            {
                return this.ElementsCount > 0;
            }
        }
        #endregion

        #region Commands
        public ICommand SelectByFiltersCommand { get; private set; }
        public ICommand DeleteFiltersSelectionCommand { get; private set; }

        private void OnSelectByFiltersCommand()
        {
            // Passes the previously accepted filters, null on the first run, and the shared cache;
            // the mode here is always SelectWith.
            var vm = new FilterSelectionWindowViewModel(_revitDoc,
                                                        _elementsCache,
                                                        SelectionMode.SelectWith,
                                                        _filtersDict);
            vm.NormsDeleteMode = true;
            var wnd = new FilterSelectionWindow(vm);
            var result = wnd.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true accepts; cancelling or
            // closing keeps the earlier ids, filters and mode.
            if (result == true)
            {
                this.ElementIds = vm.ElementIds;
                _filtersDict = vm.FiltersDictionary;
                _filtersSelectionMode = vm.SelectedSelectionMode;
                RaisePropertyChanged(nameof(AppliedFiltersString));
            }
        }

        private void OnDeleteFiltersSelectionCommand()
        {
            if (_filtersDict == null)
            {
                return;
            }
            if (MessageBox.Show("Удалить установленные фильтры?", "Предупреждение",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Replaces the current set with an empty one: the set may be a cached one that the
            // filter window shares, which must stay whole.
            this.ElementIds = new List<ElementId>();
            _filtersDict = null;
            RaisePropertyChanged(nameof(AppliedFiltersString));
            RaisePropertyChanged(nameof(ElementsCount));
            RaisePropertyChanged(nameof(IsValid));
        }

        private bool CanDeleteFiltersSelection()
        {
            return _filtersDict != null;
        }
        #endregion

        private void SelectElements()
        {
            if (SelectedSelectionType == SelectionType.QuickAccess)
            {
                // The null check makes the all-norms query run at most once per dialog.
                if (_elementIds == null)
                {
                    ElementIds = SelectAllNormElements();

                }
            }
        }

        private ICollection<ElementId> SelectAllNormElements()
        {
            return SelectionModel.GetAllNormsElementIds(_revitDoc);
        }
    }
}
