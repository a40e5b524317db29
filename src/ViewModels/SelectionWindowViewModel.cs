/*
 * Drives the element selection dialog, which yields a set of element ids chosen either by a quick
 * mode or by filters. Quick access maps the chosen SelectionMode to one SelectionModel query and
 * keeps each result in _elementsCache, so returning to a mode reuses its ids instead of querying
 * again. Filter selection opens FilterSelectionWindow with the same cache and the last accepted
 * filters, then stores the ids, filters and mode it returns and copies that mode back into
 * SelectedSelectionMode. Two id sets are kept, and ElementIds, ElementsCount and IsValid read the
 * one of the current selection type.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valbevel.RalraVia.ViewModels
{
    public class SelectionWindowViewModel : ViewModelBase
    {
        private Document _revitDoc;

        private SelectionType _selectionType;
        /// <summary>
        /// The quick mode starts as SelectWithout; it is also the mode offered to the filter window
        /// before any filters are accepted.
        /// </summary>
        private SelectionMode _selectionMode = SelectionMode.SelectWithout;
        private ICollection<ElementId> _elementIds;
        private ICollection<ElementId> _filteredElementIds;
        private Dictionary<string, SelectionFilter> _filtersDict;
        private SelectionMode _filtersSelectionMode;
        /// <summary>
        /// One entry per SelectionMode value, each null until that mode's query first runs; the
        /// same instance is shared with every filter window opened.
        /// </summary>
        private Dictionary<SelectionMode, ICollection<ElementId>> _elementsCache;

        public SelectionWindowViewModel(Document revitDoc)
        {
            _revitDoc = revitDoc;
            SelectByFiltersCommand = new RelayCommand(OnSelectByFiltersCommand);
            DeleteFiltersSelectionCommand = new RelayCommand(OnDeleteFiltersSelectionCommand, CanDeleteFiltersSelection);

            _elementsCache = new Dictionary<SelectionMode, ICollection<ElementId>>();
            // Adding every enum value up front lets SelectElements index by mode without a
            // missing-key exception.
            foreach (SelectionMode en in Enum.GetValues(typeof(SelectionMode)))
            {
                _elementsCache.Add(en, null);
            }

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
                // Quick access reassigns ElementIds through SelectElements, whose setter raises
                // the count and validity; filter selection assigns nothing, so those are raised
                // here for the filter set that becomes current.
                if (value == SelectionType.QuickAccess)
                {
                    SelectElements();
                }
                else
                {
                    RaisePropertyChanged(nameof(ElementIds));
                    RaisePropertyChanged(nameof(ElementsCount));
                    RaisePropertyChanged(nameof(IsValid));
                }
            }
        }

        public SelectionMode SelectedSelectionMode
        {
            get
            {
                return _selectionMode;
            }
            set
            {
                // The field must change before SelectElements, which reads _selectionMode rather
                // than the property; outside quick access the new mode is only stored.
                Set(ref _selectionMode, value);
                RaisePropertyChanged(nameof(SelectedSelectionMode));
                SelectElements();
            }
        }

        public string AppliedFiltersString
        {
            get
            {
                var noInfo = "Фильтры не установлены";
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
            // Reopening after accepted filters resumes their mode; otherwise the current quick
            // mode is offered. Example: quick mode SelectWith with no filters offers SelectWith,
            // while after a run accepted in SelectAll the next opening offers SelectAll.
            var selectionMode = (_filtersDict != null) ? _filtersSelectionMode : _selectionMode;
            var vm = new FilterSelectionWindowViewModel(_revitDoc, _elementsCache, selectionMode, _filtersDict);
            var wnd = new FilterSelectionWindow(vm);
            var result = wnd.ShowDialog();
            if (result == true)
            {
                // Ids are stored before the mode sync, so they land in the set of the current
                // selection type.
                this.ElementIds = vm.ElementIds;
                _filtersDict = vm.FiltersDictionary;
                _filtersSelectionMode = vm.SelectedSelectionMode;
                // Going through the property keeps the quick mode in step with the filter mode;
                // under quick access this also reloads the quick set for that mode.
                if (_filtersSelectionMode != _selectionMode)
                {
                    SelectedSelectionMode = _filtersSelectionMode;
                }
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
                // A cache hit reuses the stored collection object; a miss runs the query and
                // stores the result for that mode.
                if (_elementsCache[_selectionMode] != null)
                {
                    ElementIds = _elementsCache[_selectionMode];
                }
                else
                {
                    // The chained assignment stores the result in the cache, then assigns the same
                    // collection to ElementIds. Example: the first SelectAdded choice queries the
                    // model, and a later return to SelectAdded reads the stored set.
                    ElementIds = _elementsCache[_selectionMode] = ApplyQuickSelection(_selectionMode);
                }
            }
        }

        private ICollection<ElementId> ApplyQuickSelection(SelectionMode selectionMode)
        {
            switch (selectionMode)
            {
                case SelectionMode.SelectAll:
                    return SelectAll();
                case SelectionMode.SelectWith:
                    return SelectWithNorms();
                case SelectionMode.SelectWithout:
                    return SelectWithoutNorms();
                case SelectionMode.SelectAdded:
                    return SelectAddedElements();
                case SelectionMode.SelectChanged:
                    return SelectChangedElements();
                case SelectionMode.SelectChangedAndAdded:
                    return SelectChangedAndAddedElements();
                // Any SelectionMode value without a case here throws, and since the constructor
                // fills the cache with every value, choosing such a mode under quick access
                // reaches this throw.
                default:
                    throw new ArgumentOutOfRangeException(nameof(SelectionMode));
            }
        }

        private ICollection<ElementId> SelectAll()
        {
            return SelectionModel.SelectAllPhysicalElementIds(_revitDoc, false);
        }

        private ICollection<ElementId> SelectWithNorms()
        {
            // SelectWith and SelectWithout share one query and differ only in the flag passed.
            return SelectionModel.GetElementsNorms(_revitDoc, true);
        }

        private ICollection<ElementId> SelectWithoutNorms()
        {
            return SelectionModel.GetElementsNorms(_revitDoc, false);
        }

        private ICollection<ElementId> SelectAddedElements()
        {
            return SelectionModel.GetAddedElementIds(_revitDoc);
        }

        private ICollection<ElementId> SelectChangedElements()
        {
            return SelectionModel.GetNeededToResetNormsElementIds(_revitDoc);
        }

        private ICollection<ElementId> SelectChangedAndAddedElements()
        {
            // Joins the two results without removing duplicates, so an id in both lists appears
            // twice and ElementsCount counts it twice; ToList makes the cached result a concrete
            // list built once.
            return SelectionModel.GetNeededToResetNormsElementIds(_revitDoc)
                                 .Concat(SelectionModel.GetAddedElementIds(_revitDoc)).ToList();
        }
    }
}
