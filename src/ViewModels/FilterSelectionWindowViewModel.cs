/*
 * Builds and narrows a set of Revit element ids for a picking window and exposes how many match. A
 * quick selection mode first yields a base id set, cached per mode in _elementsCache.
 * SelectElements then runs that set through the category, family, type, level, norm-set,
 * estimate-number and schedule steps in turn, and each enabled step assigns a new list to
 * ElementIds. Filter choices live in SelectionFilter objects, held both in FilterCollection and by
 * name in _filtersDict. Their PropertyChanged events either refill dependent value lists or rerun
 * SelectElements. Narrowing needs the dictionaries that are filled while the filters are built, so
 * the filters must exist before any non-first pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.VMProxy;
using Valbevel.RalraVia.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Valbevel.RalraVia.ViewModels
{
    /// <summary>
    /// Selection filter viewmodel
    /// </summary>
    public class FilterSelectionWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// These names are the keys into _filtersDict and also the names the SelectionFilter
        /// objects are created with. CreateFilterCollection keys the dictionary by each filter's
        /// Name, so a key and the name it was created with must stay equal.
        /// </summary>
        private readonly string _categoryFilter = "Категория";

        private readonly string _familyFilter = "Семейство";

        private readonly string _familyTypeFilter = "Типоразмер";

        private readonly string _levelFilter = "Уровень";

        private readonly string _classificationFilter = "Набор норм";

        /// <summary>
        /// Extra first entry of the norm-set list. SetClassificationFilter turns it into an empty
        /// string, so it matches elements whose shared parameter exists but holds no text.
        /// </summary>
        private readonly string _noClassificationFilterItem = "<Набор не задан>";

        /// <summary>
        /// Holds Guid.Empty when the document gives no parameter guid; in that case
        /// GetClassificationFilter and SetClassificationFilter skip norm-set work.
        /// </summary>
        private Guid _classificatorParameterGuid;

        private UIDocument _revitUIDoc;

        private Document _revitDoc;

        private Dictionary<string, SelectionFilter> _filtersDict;

        private ObservableCollection<SelectionFilter> _filtersCollection;

        private ICollection<ElementId> _elementIds;

        /// <summary>
        /// Holds one slot per SelectionMode, and null marks a mode whose quick selection has not
        /// been computed yet. In the second constructor this is the caller's dictionary, so slots
        /// filled here are seen by the caller too.
        /// </summary>
        private Dictionary<SelectionMode, ICollection<ElementId>> _elementsCache;

        private SelectionMode _selectionMode = SelectionMode.SelectWithout;

        private bool _isolateSelection;

        private bool _activeViewOnly;

        private bool _addToExistSelection;

        /// <summary>
        /// Ids that AddToExistSelection unions back in. The list is empty in the second
        /// constructor.
        /// </summary>
        private ICollection<ElementId> _existSelectionElementIds;

        /// <summary>
        /// Filled by GetCategoryFilter, it maps a category full name to its built-in category. The
        /// category, family and type steps look names up here.
        /// </summary>
        private Dictionary<string, BuiltInCategory> _categoryDict;

        /// <summary>
        /// Filled by GetLevelFilter, it maps a level name to its id. Levels with the same name keep
        /// the id seen last.
        /// </summary>
        private Dictionary<string, ElementId> _levelDict;

        private IList<ViewSchedule> _selectedSchedules;

        private bool _estimationNoFilterEnabled;

        /// <summary>
        /// Compared with each element's estimate number, ignoring case, when
        /// EstimationNoFilterEnabled is on. Empty text matches elements that have no estimate
        /// number.
        /// </summary>
        private string _estimationFilter = string.Empty;

        /// <summary>
        /// Window constructor
        /// </summary>
        /// <param name="revitUIDoc"></param>
        public FilterSelectionWindowViewModel(UIDocument revitUIDoc)
        {
            _revitUIDoc = revitUIDoc;
            _revitDoc = revitUIDoc?.Document;

            _classificatorParameterGuid = GetClassificatorParameterGuid(_revitDoc);

            _elementsCache = new Dictionary<SelectionMode, ICollection<ElementId>>();
            // A null slot is added for every enum value so that indexing _elementsCache[mode] in
            // SelectElements never throws KeyNotFoundException.
            foreach (SelectionMode mode in Enum.GetValues(typeof(SelectionMode)))
            {
                _elementsCache.Add(mode, null);
            }

            // Read once here, so later changes to the document's selection do not reach
            // AddToExistSelection.
            _existSelectionElementIds = SelectionModel.GetExistSelectionElementIds(_revitUIDoc);

            SelectSpecCommand = new RelayCommand(OnSelectSpecCommand);

            // first: true fills ElementIds from the quick selection only. The narrowing steps need
            // _filtersDict, which does not exist until FilterCollection is first read.
            SelectElements(first: true);
        }

        /// <summary>
        /// Window constructor
        /// </summary>
        /// <param name="revitDoc"></param>
        /// <param name="elementsCache"></param>
        /// <param name="initialSelectionMode"></param>
        /// <param name="filtersDict"></param>
        public FilterSelectionWindowViewModel(Document revitDoc, Dictionary<SelectionMode, ICollection<ElementId>> elementsCache, SelectionMode initialSelectionMode, Dictionary<string, SelectionFilter> filtersDict = null)
        {
            // This construction path turns isolation off.
            AllowIsolate = false;

            _revitDoc = revitDoc;
            // No UI document is passed in, so a UIDocument wrapper is made around the given
            // document.
            _revitUIDoc = new UIDocument(revitDoc);

            _classificatorParameterGuid = GetClassificatorParameterGuid(revitDoc);

            // The caller's dictionary is shared by reference. Slots it already holds are reused
            // instead of querying the document again.
            _elementsCache = elementsCache;

            _selectionMode = initialSelectionMode;

            // There is no earlier selection here, so AddToExistSelection unions with an empty list
            // and changes nothing.
            _existSelectionElementIds = new List<ElementId>();
            
            _filtersDict = filtersDict;
            if (_filtersDict != null)
            {
                InitializeFilterCollection(_filtersDict);
            }

            SelectSpecCommand = new RelayCommand(OnSelectSpecCommand);

            // With given filters, their current choices narrow the first result at once. Without
            // them, only the quick selection is applied.
            SelectElements(first: _filtersDict == null);
        }

        /// <summary>
        /// Current selection mode
        /// </summary>
        public SelectionMode SelectedSelectionMode
        {
            get => _selectionMode;
            set
            {
                // Set must run before SelectElements, because SelectElements reads _selectionMode
                // rather than the value argument. The other rerunning setters keep the same order.
                Set(ref _selectionMode, value);
                SelectElements();
            }
        }

        /// <summary>
        /// Активировать данные о сметах (без наборов норм) в тех же наборах критериев фильтрации
        /// </summary>
        public bool EstimationNoFilterEnabled
        {
            get => _estimationNoFilterEnabled;
            set
            {
                Set(ref _estimationNoFilterEnabled, value);
                SelectElements();
            }
        }

        /// <summary>
        /// Текст фильтра удаления данных о номере сметы
        /// </summary>
        public string EstimationFilter
        {
            get => _estimationFilter;
            set
            {
                // Every change of the text reruns the whole pass, starting again from the cached
                // quick selection.
                Set(ref _estimationFilter, value);
                SelectElements();
            }
        }

        /// <summary>
        /// Isolate in view
        /// </summary>
        public bool IsolateSelection
        {
            get => _isolateSelection;
            // Unlike the narrowing options, changing this does not rerun SelectElements.
            set => Set(ref _isolateSelection, value);
        }

        /// <summary>
        /// Configure view settings for isolate or not
        /// </summary>
        public bool ActiveViewOnly
        {
            get => _activeViewOnly;
            set => Set(ref _activeViewOnly, value);
        }

        /// <summary>
        /// Add norms to elements with exists norms
        /// </summary>
        public bool AddToExistSelection
        {
            get => _addToExistSelection;
            set
            {
                // Turning this on or off reruns the pass, so the existing selection is added back
                // or dropped at once.
                Set(ref _addToExistSelection, value);
                SelectElements();
            }
        }

        /// <summary>
        /// Выбранные спецификации для выборки конструкций, по которым сформированы
        /// </summary>
        public IList<ViewSchedule> SelectedSchedules
        {
            get => _selectedSchedules;
            set
            {
                // SpecFilterInfo and SchedulesFilterEnabled are computed from this list and have
                // no setters, so their change notices are raised here.
                Set(ref _selectedSchedules, value);
                SelectElements();
                RaisePropertyChanged(nameof(SpecFilterInfo));
                RaisePropertyChanged(nameof(SchedulesFilterEnabled));
            }
        }

        /// <summary>
        /// Текст для описания фильтра по спецификациям
        /// </summary>
        public string SpecFilterInfo
        {
            get
            {
                if (!SchedulesFilterEnabled)
                    return "Спецификации...";
                // With three schedules chosen the text ends in "(3)...". A null or empty list
                // gives the plain text without a count.
                return string.Format("Спецификации ({0})...", SelectedSchedules.Count);
            }
        }

        /// <summary>
        /// Активна ли фильтрация по спецификациям
        /// </summary>
        public bool SchedulesFilterEnabled
        {
            // A null list counts as off, the same as an empty one.
            get => SelectedSchedules?.Any() ?? false;
        }

        /// <summary>
        /// Apply single selection filter
        /// </summary>
        /// <param name="first"></param>
        private void SelectElements(bool first = false)
        {
            // The cache keeps the unnarrowed base set. Every later step assigns a new list to
            // ElementIds, so the cached collection is not altered by narrowing.
            if (_elementsCache[_selectionMode] != null)
            {
                ElementIds = _elementsCache[_selectionMode];
            }
            else
            {
                // The chained assignment stores the freshly computed set in the cache and
                // publishes it in one step.
                ElementIds = _elementsCache[_selectionMode] =
                    ApplyQuickSelection(_selectionMode);
            }

            if (!first)
            {
                // Non-first passes need all five named filters in _filtersDict; a missing key
                // throws KeyNotFoundException.
                string categoryFilterValue = _filtersDict[_categoryFilter].SelectedValue;
                string familyFilterValue = _filtersDict[_familyFilter].SelectedValue;
                string familyTypeFilterValue = _filtersDict[_familyTypeFilter].SelectedValue;
                string levelFilterValue = _filtersDict[_levelFilter].SelectedValue;
                string classFilterValue = _filtersDict[_classificationFilter].SelectedValue;

                // Only the most specific of type, family and category runs, because the type step
                // already limits by category and family, and the family step limits by category.
                // Example: category A, family F and no type chosen runs SetFamilyFilter only.
                if (!string.IsNullOrEmpty(familyTypeFilterValue) &&
                    familyTypeFilterValue != SelectionFilter.EmptyValue)
                {
                    SetFamilyTypeFilter();
                }
                else if (!string.IsNullOrEmpty(familyFilterValue) &&
                    familyFilterValue != SelectionFilter.EmptyValue)
                {
                    SetFamilyFilter();
                }
                else if (!string.IsNullOrEmpty(categoryFilterValue) &&
                         categoryFilterValue != SelectionFilter.EmptyValue)
                {
                    SetCategoryFilter();
                }

                // Level, norm set, estimate number and schedules each narrow the output of the
                // step before, so they combine as an AND.
                if (!string.IsNullOrEmpty(levelFilterValue) &&
                    levelFilterValue != SelectionFilter.EmptyValue)
                {
                    SetLevelFilter();
                }

                if (!string.IsNullOrEmpty(classFilterValue) &&
                    classFilterValue != SelectionFilter.EmptyValue)
                {
                    SetClassificationFilter();
                }

                if (EstimationNoFilterEnabled)
                {
                    SetEstimationNoFilter();
                }

                if (SchedulesFilterEnabled)
                {
                    SetSchedulesFilter();
                }

                // The union runs last, so already handled elements return even if earlier steps
                // dropped them. Union also removes duplicate ids.
                if (_addToExistSelection)
                {
                    ElementIds = ElementIds.Union(_existSelectionElementIds).ToList();
                }
            }
        }

        /// <summary>
        /// Apply quick selection filter: all, with norms, without norms
        /// </summary>
        /// <param name="selectionMode"></param>
        private ICollection<ElementId> ApplyQuickSelection(SelectionMode selectionMode)
        {
            // Maps each mode to its query. An enum value with no case throws
            // ArgumentOutOfRangeException.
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
                default:
                    throw new ArgumentOutOfRangeException(nameof(SelectionMode));
            }
        }

        /// <summary>
        /// Select all elements with defined physical categories
        /// </summary>
        /// <returns>Collection of ids</returns>
        private ICollection<ElementId> SelectAll()
        {
            return SelectionModel.SelectAllPhysicalElementIds(_revitDoc, false);
        }

        /// <summary>
        /// Select all elements with exists norms
        /// </summary>
        /// <returns>Collection of ids</returns>
        private ICollection<ElementId> SelectWithNorms()
        {
            // The bool chooses between elements with norms (true) and without norms (false) in the
            // same SelectionModel call.
            return SelectionModel.GetElementsNorms(_revitDoc, true);
        }

        /// <summary>
        /// Select all elements without norms
        /// </summary>
        /// <returns>Collection of ids</returns>
        private ICollection<ElementId> SelectWithoutNorms()
        {
            return SelectionModel.GetElementsNorms(_revitDoc, false);
        }

        /// <summary>
        /// Select all added elements
        /// </summary>
        /// <returns>Collection of ids</returns>
        private ICollection<ElementId> SelectAddedElements()
        {
            return SelectionModel.GetAddedElementIds(_revitDoc);
        }

        /// <summary>
        /// Select all changed elements
        /// </summary>
        /// <returns>Collection of ids</returns>
        private ICollection<ElementId> SelectChangedElements()
        {
            return SelectionModel.GetNeededToResetNormsElementIds(_revitDoc);
        }

        /// <summary>
        /// Select all changed and then added elements
        /// </summary>
        /// <returns>Collection of ids</returns>
        private ICollection<ElementId> SelectChangedAndAddedElements()
        {
            // Changed ids come first, then added ones. Concat does not remove ids that both
            // queries return.
            return SelectionModel.GetNeededToResetNormsElementIds(_revitDoc)
                .Concat(SelectionModel.GetAddedElementIds(_revitDoc)).ToList();
        }


        /// <summary>
        /// Element ids
        /// </summary>
        public ICollection<ElementId> ElementIds
        {
            get => _elementIds;
            private set
            {
                // ElementsCount and IsValid derive from ElementIds, so their notices follow every
                // assignment, including each narrowing step.
                Set(ref _elementIds, value);
                RaisePropertyChanged(nameof(ElementsCount));
                RaisePropertyChanged(nameof(IsValid));
            }
        }

        /// <summary>
        /// Collection of filters
        /// </summary>
        public ObservableCollection<SelectionFilter> FilterCollection
        {
            // The collection is built lazily. The first read builds the filters, the SelectAll
            // cache slot, both lookup dictionaries and _filtersDict. In the second constructor,
            // InitializeFilterCollection has already set the field.
            get { return _filtersCollection ?? (_filtersCollection = CreateFilterCollection()); }
        }

        /// <summary>
        /// Filter dictionary by name
        /// </summary>
        public Dictionary<string, SelectionFilter> FiltersDictionary
        {
            get { return _filtersDict; }
        }

        /// <summary>
        /// Create filter collection
        /// </summary>
        /// <returns></returns>
        private ObservableCollection<SelectionFilter> CreateFilterCollection()
        {
            ObservableCollection<SelectionFilter> filters = new ObservableCollection<SelectionFilter>();

            // The category filter must be built first, because GetCategoryFilter fills the
            // SelectAll cache slot that the family, type, level and norm-set builders read.
            var categoryFilter = GetCategoryFilter();
            categoryFilter.PropertyChanged += OnCategoryChanged;
            filters.Add(categoryFilter);

            var familyFilter = GetFamilyFilter();
            familyFilter.PropertyChanged += OnFamilyChanged;
            filters.Add(familyFilter);

            // familyName is null here, so GetFamilyTypeFilter returns an empty filter before it
            // reads _filtersDict, which is only assigned below.
            var familyTypeFilter = GetFamilyTypeFilter();
            familyTypeFilter.PropertyChanged += OnFamilyTypeChanged;
            filters.Add(familyTypeFilter);

            var levelFilter = GetLevelFilter();
            levelFilter.PropertyChanged += OnLevelChanged;
            filters.Add(levelFilter);

            var classFilter = GetClassificationFilter();
            classFilter.PropertyChanged += OnClassificatorChanged;
            filters.Add(classFilter);

            // ToDictionary throws ArgumentException if two filters share a Name.
            _filtersDict = filters.ToDictionary(fltr => fltr.Name);

            return filters;
        }

        /// <summary>
        /// Initialize existing filter collection
        /// </summary>
        /// <param name="filtersDict"></param>
        private void InitializeFilterCollection(Dictionary<string, SelectionFilter> filtersDict)
        {
            if (filtersDict == null)
                return;

            // The results are discarded; these calls run for their side effects. GetCategoryFilter
            // refills the SelectAll cache slot and _categoryDict, and GetLevelFilter fills
            // _levelDict from that slot, so the category call must come first.
            GetCategoryFilter();
            GetLevelFilter();
            GetClassificationFilter();

            _filtersCollection = new ObservableCollection<SelectionFilter>();

            // The given filter objects are reused with their current selections. This instance
            // subscribes to them with the same handlers, in the same order, as
            // CreateFilterCollection.
            var categoryFilter = filtersDict[_categoryFilter];
            categoryFilter.PropertyChanged += OnCategoryChanged;
            _filtersCollection.Add(categoryFilter);

            var familyFilter = filtersDict[_familyFilter];
            familyFilter.PropertyChanged += OnFamilyChanged;
            _filtersCollection.Add(familyFilter);

            var familyTypeFilter = filtersDict[_familyTypeFilter];
            familyTypeFilter.PropertyChanged += OnFamilyTypeChanged;
            _filtersCollection.Add(familyTypeFilter);

            var levelFilter = _filtersDict[_levelFilter];
            levelFilter.PropertyChanged += OnLevelChanged;
            _filtersCollection.Add(levelFilter);

            var classFilter = _filtersDict[_classificationFilter];
            classFilter.PropertyChanged += OnClassificatorChanged;
            _filtersCollection.Add(classFilter);
        }

        /// <summary>
        /// Create category filter
        /// </summary>
        /// <returns>Instance of filter</returns>
        private SelectionFilter GetCategoryFilter()
        {
            // The document is always queried again here, and the result overwrites the SelectAll
            // cache slot even when a cached list exists.
            ICollection<ElementId> physicalElements = SelectAll();
            _elementsCache[SelectionMode.SelectAll] = physicalElements;
            List<string> categoryNames = new List<string>();
            string categoryFullName = string.Empty;
            Category category = null;
            _categoryDict = new Dictionary<string, BuiltInCategory>();
            foreach (var id in physicalElements)
            {
                // Elements without a category, and categories rejected by IsLoadIgnoredCategory,
                // add no list entry.
                category = _revitDoc.GetElement(id).Category;
                if (category == null)
                    continue;
                if (!XmlDocumentCreator.IsLoadIgnoredCategory(category, checkDisabled: false))
                {
                    categoryFullName = category.FullName();
                    categoryNames.Add(categoryFullName);
                    // Many elements share a category, so a name is added once per element and
                    // duplicates are removed after the loop. The dictionary entry is simply
                    // overwritten each time.
                    _categoryDict[categoryFullName] = category.GetBuiltInCategory();
                }
            }

            categoryNames = categoryNames.Distinct().ToList();
            categoryNames.Sort();

            return new SelectionFilter(_categoryFilter, categoryNames);
        }

        /// <summary>
        /// Create family filter
        /// </summary>
        /// <param name="categoryName">Category name</param>
        /// <returns></returns>
        private SelectionFilter GetFamilyFilter(string categoryName = null)
        {
            ICollection<ElementId> physicalElements = _elementsCache[SelectionMode.SelectAll];
            // No physical elements, no category, or the empty choice yields a filter with no
            // values. OnCategoryChanged then clears the family list with it.
            if (physicalElements.Count() == 0 ||
                string.IsNullOrEmpty(categoryName) ||
                categoryName == SelectionFilter.EmptyValue)
                return new SelectionFilter(_familyFilter);

            // Only elements from the cached SelectAll set are scanned, limited to the chosen
            // category. Each element gives its family name, and Distinct plus OrderBy produce a
            // sorted list of unique names.
            var familyNames = new FilteredElementCollector(_revitDoc, physicalElements)
                .OfCategory(_categoryDict[categoryName])
                .Select(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString())
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            return new SelectionFilter(_familyFilter, familyNames);
        }

        /// <summary>
        /// Create family type filter
        /// </summary>
        /// <param name="familyName">Family name</param>
        /// <returns></returns>
        private SelectionFilter GetFamilyTypeFilter(string familyName = null)
        {
            var physicalElements = _elementsCache[SelectionMode.SelectAll];
            if (physicalElements.Count() == 0 ||
                string.IsNullOrEmpty(familyName))
                return new SelectionFilter(_familyTypeFilter);

            // Type names depend on both the family passed in and the category currently chosen in
            // _filtersDict.
            string categoryName = _filtersDict[_categoryFilter].SelectedValue;
            if (string.IsNullOrEmpty(categoryName) ||
                categoryName == SelectionFilter.EmptyValue)
                return new SelectionFilter(_familyTypeFilter);
            // Example: in the chosen category, family F has elements of types T2, T1 and T2; the
            // result is T1, T2.
            var typeNames = new FilteredElementCollector(_revitDoc, physicalElements)
                .OfCategory(_categoryDict[categoryName])
                .Where(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString() == familyName)
                .Select(e => e.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString())
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            return new SelectionFilter(_familyTypeFilter, typeNames);
        }

        /// <summary>
        /// Create level filter
        /// </summary>
        /// <returns></returns>
        private SelectionFilter GetLevelFilter()
        {
            ICollection<ElementId> physicalElements = _elementsCache[SelectionMode.SelectAll];
            if (physicalElements.Count() == 0)
                return new SelectionFilter(_levelFilter);

            // Levels come from the whole document, not from the element set; the element count
            // only decides whether the list is empty. Levels are sorted by elevation, lowest
            // first.
            var levels = new FilteredElementCollector(_revitDoc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(e => e.Elevation);

            var levelNames = new List<string>();
            _levelDict = new Dictionary<string, ElementId>();
            foreach (var level in levels)
            {
                levelNames.Add(level.Name);
                _levelDict[level.Name] = level.Id;
            }

            return new SelectionFilter(_levelFilter, levelNames);
        }

        /// <summary>
        /// Create classification filter
        /// </summary>
        /// <returns></returns>
        private SelectionFilter GetClassificationFilter()
        {
            ICollection<ElementId> physicalElements = _elementsCache[SelectionMode.SelectAll];
            if (physicalElements.Count() == 0 ||
                _classificatorParameterGuid == Guid.Empty)
                return new SelectionFilter(_classificationFilter);

            // Collects the shared parameter value of every element that has the parameter. A
            // missing parameter or null text becomes an empty string.
            var clTables = SelectionModel
                .GetElementsWithSharedParameter(_revitDoc, _classificatorParameterGuid)
                .Select(e =>
                {
                    var p = e.get_Parameter(_classificatorParameterGuid);
                    return p?.AsString() ?? string.Empty;
                })
                .Distinct()
                .OrderBy(s => s)
                .ToList();

            // Example: values "B", null and "A" become "", "A", "B" after Distinct and OrderBy.
            // Removing "" and inserting the placeholder gives placeholder, "A", "B".
            clTables.Remove(string.Empty); // Remove empty string.
            clTables.Insert(0, _noClassificationFilterItem); // Add filter item for elements, that has GUID set, but has no value
            return new SelectionFilter(_classificationFilter, clTables);
        }

        private void SetCategoryFilter()
        {
            string categoryName = _filtersDict[_categoryFilter].SelectedValue;
            // Each narrowing step returns early and leaves ElementIds as it is when the set is
            // already empty or nothing is chosen.
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(categoryName) ||
                categoryName == SelectionFilter.EmptyValue)
                return;
            
            // A collector seeded with the current ids searches only those ids, so this intersects
            // the set with the chosen category.
            ElementIds = new FilteredElementCollector(_revitDoc, ElementIds)
                .OfCategory(_categoryDict[categoryName])
                .Select(e => e.Id)
                .ToList();
        }

        private void SetFamilyFilter()
        {
            string selectedValue = _filtersDict[_familyFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) ||
                selectedValue == SelectionFilter.EmptyValue)
                return;

            string categoryName = _filtersDict[_categoryFilter].SelectedValue;
            if (string.IsNullOrEmpty(categoryName) ||
                categoryName == SelectionFilter.EmptyValue)
                return;
            
            // Family names are compared by exact string equality with the listed value, which came
            // from the same parameter's AsValueString.
            ElementIds = new FilteredElementCollector(_revitDoc, ElementIds)
                .OfCategory(_categoryDict[categoryName])
                .Where(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString() == selectedValue)
                .Select(e => e.Id)
                .ToList();
        }

        private void SetFamilyTypeFilter()
        {
            string selectedValue = _filtersDict[_familyTypeFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) ||
                selectedValue == SelectionFilter.EmptyValue)
                return;

            string categoryName = _filtersDict[_categoryFilter].SelectedValue;
            if (string.IsNullOrEmpty(categoryName) ||
                categoryName == SelectionFilter.EmptyValue)
                return;

            string familyName = _filtersDict[_familyFilter].SelectedValue;
            if (string.IsNullOrEmpty(familyName) ||
                familyName == SelectionFilter.EmptyValue)
                return;
            
            // Both the family and the type name must match. Type names alone can repeat across
            // families.
            ElementIds = new FilteredElementCollector(_revitDoc, ElementIds)
                .OfCategory(_categoryDict[categoryName])
                .Where(e => e.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM).AsValueString() == familyName &&
                            e.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString() == selectedValue)
                .Select(e => e.Id)
                .ToList();
        }

        private void SetLevelFilter()
        {
            string selectedValue = _filtersDict[_levelFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) ||
                selectedValue == SelectionFilter.EmptyValue)
                return;

            // Elements whose level is the chosen one.
            List<ElementId> ids = new FilteredElementCollector(_revitDoc, ElementIds)
                .WherePasses(new ElementLevelFilter(_levelDict[selectedValue]))
                .Select(e => e.Id)
                .ToList();

            // Elements with no level pass when the IsFindLevelInParam extension accepts the chosen
            // level name. The union then joins both lists without duplicate ids.
            List<ElementId> idsWithoutLevel = new FilteredElementCollector(_revitDoc, ElementIds)
                .WherePasses(new ElementLevelFilter(ElementId.InvalidElementId)) // Get elements without level
                .Where(e => e.IsFindLevelInParam(selectedValue))
                .Select(e => e.Id)
                .ToList();
                
            ElementIds = ids.Union(idsWithoutLevel).ToList();
        }

        private void SetClassificationFilter()
        {
            string selectedValue = _filtersDict[_classificationFilter].SelectedValue;
            if (ElementIds.Count() == 0 ||
                string.IsNullOrEmpty(selectedValue) ||
                _classificatorParameterGuid == Guid.Empty ||
                selectedValue == SelectionFilter.EmptyValue)
                return;

            // The placeholder stands for a parameter that is present but empty, so the search uses
            // an empty string as its value.
            if (selectedValue == _noClassificationFilterItem)
            {
                selectedValue = string.Empty;
            }

            // Only the current ids are searched, and the matches replace the set.
            var elements = SelectionModel.GetElementsWithSharedParameterValue(_revitDoc, _classificatorParameterGuid, selectedValue, ElementIds);
            ElementIds = elements.Select(e => e.Id).ToList();
        }

        private void SetEstimationNoFilter()
        {
            // This repeats the check made in SelectElements, so the method also holds when called
            // on its own. An empty set has nothing to match, and a collector refuses it.
            if (EstimationNoFilterEnabled == false || ElementIds.Count() == 0)
                return;

            // Keeps only elements that carry storage of the norms schema, then matches their
            // stored estimate number, ignoring case. A missing norms element or number counts as
            // empty. Example: text "a-1" matches "A-1", and empty text matches elements with no
            // number.
            var filter = new Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid());
            var elements = new FilteredElementCollector(_revitDoc, ElementIds)
                .WherePasses(filter)
                .Where(e => String.Equals(e.GetNormsElement()?.EstimateNo ?? String.Empty, EstimationFilter, StringComparison.CurrentCultureIgnoreCase));

            ElementIds = elements.Select(e => e.Id).ToList();
        }

        private void SetSchedulesFilter()
        {
            if (SchedulesFilterEnabled == false)
                return;

            List<ElementId> ids = new List<ElementId>();
            foreach (var scheduleId in SelectedSchedules.Select(s => s.Id))
            {
                // A collector scoped to the schedule's view id returns the elements that schedule
                // shows. Type elements and view-specific elements are left out.
                var collector = new FilteredElementCollector(_revitDoc, scheduleId)
                    .WhereElementIsNotElementType()
                    .WhereElementIsViewIndependent();
                ids.AddRange(collector.ToElementIds());
            }

            // Intersect keeps the current ids that appear in any chosen schedule and drops the
            // duplicates gathered across schedules.
            ElementIds = ElementIds.Intersect(ids).ToList();
        }

        /// <summary>
        /// Function to get guid of parameter where classificator schema is stored
        /// </summary>
        private static Guid GetClassificatorParameterGuid(Document doc)
        {
            var infoParams = doc.GetClassificatorParams();
            Guid parameterGuid = Guid.Empty;
            // Missing or empty guid text gives Guid.Empty, which turns the norm-set filter off.
            // Text that is not in a guid format makes the Guid constructor throw FormatException.
            if (!string.IsNullOrEmpty(infoParams.ParameterGuid))
            {
                parameterGuid = new Guid(infoParams.ParameterGuid);
            }

            return parameterGuid;
        }
        
        /// <summary>
        /// Get elements count
        /// </summary>
        public int ElementsCount
        {
            get
            {
                // Zero until SelectElements first assigns ElementIds.
                if (ElementIds == null)
                    return 0;
                return ElementIds.Count;
            }
        }

        /// <summary>
        /// Элементы уже обработанные при помощи аддина Valbevel
        /// </summary>
        public bool ExistSelection => _existSelectionElementIds.Count > 0;

        public bool NormsDeleteMode { get; set; }

        /// <summary>
        /// Valid selection
        /// </summary>
        public bool IsValid
        {
            // The selection counts as valid once at least one element matches. IsValid changes
            // whenever ElementIds is assigned.
            get { return ElementsCount > 0; }
        }

        /// <summary>
        /// Check is isolate allowed
        /// </summary>
        public bool AllowIsolate { get; private set; } = true;

        /// <summary>
        /// Спецификации для фильтра
        /// </summary>
        public ICommand SelectSpecCommand { get; private set; }

        /// <summary>
        /// Обработка события обзора спецификаций
        /// </summary>
        private void OnSelectSpecCommand()
        {
            // The dialog starts from the current schedule choice.
            var selectSchedulesWindowViewModel = new SelectSchedulesViewModel(_revitDoc, _selectedSchedules);
            var selectSchedulesWindow = new SelectSchedulesWindow(selectSchedulesWindowViewModel);
            
            bool? hasSelection = selectSchedulesWindow.ShowDialog();
            // Only a true result replaces SelectedSchedules. A false or null result leaves both
            // the schedule choice and the element set as they are.
            if (hasSelection == true)
            {
                SelectedSchedules = selectSchedulesWindowViewModel.GetCheckedSchedules();
            }
        }

        #region Events

        private void OnCategoryChanged(object sender, PropertyChangedEventArgs args)
        {
            // A new category rebuilds the family value list. Only the values are copied, so the
            // filter object, its handler and its place in FilterCollection stay the same. This
            // handler does not rerun SelectElements itself.
            var familyFilter = GetFamilyFilter(_filtersDict[_categoryFilter].SelectedValue);
            _filtersDict[_familyFilter].Values = familyFilter.Values;
        }

        private void OnFamilyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A new family rebuilds the type value list in the same way; the type filter object
            // itself is kept.
            var typeFilter = GetFamilyTypeFilter(_filtersDict[_familyFilter].SelectedValue);
            _filtersDict[_familyTypeFilter].Values = typeFilter.Values;
        }

        private void OnFamilyTypeChanged(object sender, PropertyChangedEventArgs args)
        {
            // These handlers react to every PropertyChanged of their filter, whatever property
            // changed, and rerun the full pass from the cached quick selection.
            SelectElements();
        }

        private void OnLevelChanged(object sender, PropertyChangedEventArgs args)
        {
            SelectElements();
        }

        private void OnClassificatorChanged(object sender, PropertyChangedEventArgs args)
        {
            SelectElements();
        }

        #endregion
    }
}
