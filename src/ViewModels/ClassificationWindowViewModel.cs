/*
 * Drives the norm-set assignment window. It reads the chosen norm file into view models, builds a
 * sorted tree headed by a "no set" entry, and filters that tree by category and text. Construction
 * collects the distinct keys stored on the selected elements through the document's classificator
 * parameter. Each file load maps those keys to display lines, marks keys the file lacks, and
 * preselects a node. Selection bubbles up from any node through SelectedItemChanged, and
 * CanApplySelectedItem tells whether that selection may be applied.
 */
namespace Valbevel.RalraVia.ViewModels
{
    using Autodesk.Revit.DB;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Valbevel.RalraVia.Model;
    using Valbevel.RalraVia.RevitExtensions;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Windows.Input;

    public class ClassificationWindowViewModel : ViewModelBase
    {
        private const string AllCategoriesName = "Все категории";
        private const string NoClassificationName = "набор не задан";

        private readonly List<string> _revitElementClassificationKeys;
        private Categories _revitCategories;

        private string _classificator;
        private List<string> _revitElementsClassification;
        private string _selectedRevitElementsClassification;
        private ObservableCollection<string> _categories;
        private string _selectedCategory;
        private string _nameFilter;
        private ObservableCollection<ClassificationItemViewModel> _items;
        private ClassificationItemViewModel _selectedItem;

        public ClassificationWindowViewModel(IEnumerable<Element> selectedElements, string classificatorPath)
        {
            // Zero elements is rejected because the document and its categories are taken from the
            // first element.
            this.RevitElementsCount = selectedElements.Count();
            if (RevitElementsCount == 0)
            {
                throw new ArgumentException("Необходимо выбрать элементы для классификации", nameof(selectedElements));
            }

            var doc = selectedElements.First().Document;
            _revitCategories = doc.Settings.Categories;
            _revitElementClassificationKeys = GetClassificatorValuesFromElements(selectedElements);

            // The setter loads the file immediately, so the categories and element keys assigned
            // above must already be in place.
            this.Classificator = classificatorPath;

            // The WPF RelayCommand variant requeries can-execute through the command manager, so
            // the clear button follows NameFilter without an explicit notification.
            SelectClassificatorCommand = new RelayCommand(OnSelectClassificatorCommand);
            ClearFilterCommand = new RelayCommand(OnClearFilterCommand, CanClearFilterCommand);
        }

        public ICommand SelectClassificatorCommand { get; private set; }

        public ICommand ClearFilterCommand { get; private set; }

        public string Classificator
        {
            get
            {
                return _classificator;
            }

            set
            {
                // Only a different path reloads; assigning the same path keeps the current tree.
                if (_classificator != value)
                {
                    _classificator = value;
                    this.RaisePropertyChanged(nameof(Classificator));
                    UpdateClassification();
                }
            }
        }

        public int RevitElementsCount { get; private set; }

        public List<string> RevitElementsClassification
        {
            get { return _revitElementsClassification; }

            set { this.Set(ref _revitElementsClassification, value); }
        }     

        public string SelectedRevitElementsClassification
        {
            get { return _selectedRevitElementsClassification; }

            set { this.Set(ref _selectedRevitElementsClassification, value); }
        }

        public ObservableCollection<string> Categories
        {
            get
            {
                return _categories;
            }

            set
            {
                this.Set(ref _categories, value);
            }
        }

        public string SelectedCategory
        {
            get
            {
                return _selectedCategory;
            }

            set
            {
                // Set returns true only on an actual change, so re-selecting the same category
                // does not rescan the tree.
                if (this.Set(ref _selectedCategory, value))
                {
                    ApplyFilter();
                }
            }
        }


        public string NameFilter
        {
            get
            {
                return _nameFilter;
            }

            set
            {
                if (this.Set(ref _nameFilter, value))
                {
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// Применяет фильтр к всем ClassificationItemViewModel в дереве Items
        /// </summary>
        private void ApplyFilter()
        {
            // Items is null before the first tree is stored and right after a new file is picked,
            // because the category and text are reset before the new tree is assigned.
            if (Items == null)
            {
                return;
            }

            string categoryName = SelectedCategory;
            // The "all categories" entry maps to an empty category, so only the text filter
            // applies.
            if (categoryName == AllCategoriesName)
            {
                categoryName = string.Empty;
            }

            foreach (var item in Items)
            {
                // The "no set" entry is skipped, so its visibility flags keep their initial true.
                if (item.Model.Name == NoClassificationName)
                {
                    continue;
                }

                item.CheckVisibility(NameFilter, categoryName);
            }
        }

        private void OnSelectClassificatorCommand()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                InitialDirectory = System.IO.Path.GetDirectoryName(Classificator),
                Filter = "Файлы наборов норм (*.txt)|*.txt"
            };

            var result = dlg.ShowDialog();
            if (result == true)
            {
                // Clearing Items first keeps the resets below from rescanning the old tree, and
                // Classificator is assigned last because its setter performs the reload. The setter
                // skips the same path, so that file is reloaded here.
                Items = null;
                // Categories still holds the previous list here, and its first entry is the "all
                // categories" item.
                SelectedCategory = Categories.FirstOrDefault();
                NameFilter = string.Empty;
                if (Classificator == dlg.FileName)
                    UpdateClassification();
                Classificator = dlg.FileName;
            }
        }

        private void OnClearFilterCommand()
        {
            NameFilter = string.Empty;
        }

        private bool CanClearFilterCommand()
        {
            return string.IsNullOrEmpty(NameFilter) == false;
        }

        public ObservableCollection<ClassificationItemViewModel> Items
        {
            get
            {
                return _items;
            }

            set
            {
                this.Set(ref _items, value);
            }
        }

        public ClassificationItemViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }

            private set
            {
                if (this.Set(ref _selectedItem, value))
                {
                    // CanApplySelectedItem is computed, so its change is announced whenever the
                    // selection changes.
                    this.RaisePropertyChanged(() => this.CanApplySelectedItem);
                }
            }
        }

        /// <summary>
        /// True for the "no set" entry, or for a node whose category resolves to a name; a node
        /// with an undefined category id gives an empty Category and cannot be applied.
        /// </summary>
        public bool CanApplySelectedItem => this.SelectedItem != null 
            && ((this.SelectedItem.Model.Name == NoClassificationName) || (string.IsNullOrEmpty(this.SelectedItem.Category) == false));

        private List<string> GetClassificatorValuesFromElements(IEnumerable<Element> elements)
        {
            List<string> classificators = new List<string>();
            if ((elements is null) || (!elements.Any()))
            {
                return classificators;
            }

            // When the document reports no parameter GUID, no keys are read and the list stays
            // empty.
            var classificatorParams = elements.First().Document.GetClassificatorParams();
            if (string.IsNullOrEmpty(classificatorParams.ParameterGuid) == false)
            {
                var paramGuid = new Guid(classificatorParams.ParameterGuid);
                // Elements without the parameter or its value contribute an empty string, and
                // duplicates are removed before sorting; element values B, A, B give A, B.
                return elements.Select(e => e.get_Parameter(paramGuid)?.AsString() ?? string.Empty).Distinct().OrderBy(s => s).ToList();
            }
            return classificators;
        }

        private void UpdateClassification()
        {
            var classificationFlatCollection = ReadVmClassification(this.Classificator);
            // Category names come from the flat rows with duplicates and blanks removed, and the
            // "all" entry is put first and selected.
            var categories = new ObservableCollection<string>(classificationFlatCollection
                .Select((vm) => vm.Category)
                .Distinct()
                .Where((cat) => string.IsNullOrWhiteSpace(cat) == false));
            categories.Insert(0, AllCategoriesName);
            this.Categories = categories;          
            this.SelectedCategory = categories.First();

            // ReadVmClassification is a deferred projection over the loaded rows, so each
            // enumeration creates fresh view models; the tree keeps those created while it is
            // built.
            var tree = BuildClassificationTree(classificationFlatCollection);
            // The "no set" entry has an empty Id, level zero and null Children, and is inserted
            // after sorting so it stays first.
            var item = new ClassificationItemViewModel(new ClassificationItem() { Name = NoClassificationName }, _revitCategories);
            tree.Insert(0, item);
            foreach(var title in tree)
            {
                // Only top-level nodes are subscribed; deeper selections arrive because each
                // parent relays its children's events.
                title.SelectedItemChanged += OnSelectedItemChanged;
            }
            
            // Runs before Items is assigned, so the preselected node and its expanded ancestors
            // are set when the tree is published.
            UpdateClassificationItems(tree);
            this.Items = tree;
        }

        private void OnSelectedItemChanged(object sender, ClassificationItemEventArgs e)
        {
            this.SelectedItem = e.SelectedItem;
        }

        /// <summary>
        /// Проставляет выбранный набор норм в окне классификации
        /// </summary>
        private void UpdateClassificationItems(ObservableCollection<ClassificationItemViewModel> classificationTree)
        {
            string defaultSelectedItemId = string.Empty;
            // A default id is taken only when every selected element carries the same key.
            if (_revitElementClassificationKeys.Count == 1)
            {
                defaultSelectedItemId = _revitElementClassificationKeys.First();
                // A stored key equal to the placeholder's text is treated as empty.
                if (defaultSelectedItemId == NoClassificationName)
                {
                    defaultSelectedItemId = string.Empty;
                }
            }

            // Works on a copy because matched keys are removed as the tree is walked.
            var keyListIn = _revitElementClassificationKeys.ToList();
            List<string> keyListOut = new List<string>();
            foreach (var ti in classificationTree)
            {
              // Tree order decides which node claims a key, depth-first. The "no set" entry comes
              // first and its empty Id claims an empty key.
              ti.UpdateClassificationList(ref keyListIn, ref keyListOut); 
            }

            if (keyListIn.Any())
            {
                foreach (var item in keyListIn)
                {
                    // Keys no node claimed are listed with a suffix, so key 99 becomes "99 - ???".
                    keyListOut.Add(item + " - ???");
                }

                // Any unclaimed key cancels the preselection.
                if (!string.IsNullOrEmpty(defaultSelectedItemId))
                {
                    defaultSelectedItemId = string.Empty;
                }
            }

            this.RevitElementsClassification = keyListOut;
            // FirstOrDefault gives null when no keys were read.
            this.SelectedRevitElementsClassification = this.RevitElementsClassification.FirstOrDefault();

            foreach (var ti in classificationTree)
            {
                // An empty id matches the "no set" entry's empty Id, so mixed, unknown or empty
                // keys select that entry. Otherwise the first subtree containing the code selects
                // it and expands its ancestors.
                if (ti.SelectItem(defaultSelectedItemId))
                {
                    break;
                }
            }
        }

        private IEnumerable<ClassificationItemViewModel> ReadVmClassification(string classificatorName)
        {
            return ReadClassification(classificatorName).Select((i) => new ClassificationItemViewModel(i, _revitCategories));
        }

        private static List<ClassificationItem> ReadClassification(string classificatorName)
        {
            var classificationItems = new List<ClassificationItem>();
            // A missing file gives an empty list, so the tree holds only the "no set" entry and
            // the categories only the "all" entry.
            if (!File.Exists(classificatorName))
            {
                return classificationItems;
            }

            try
            {
                using (FileStream stream = File.OpenRead(classificatorName))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Rows that fail to parse are dropped one by one without stopping the
                        // read.
                        var item = CreateClassificationItem(line);
                        if (item != null)
                        {
                            classificationItems.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read error is logged and yields an empty list instead of the rows read so
                // far.
                Logger.ErrorException(nameof(ReadClassification), ex);
                return new List<ClassificationItem>();
            }            

            return classificationItems;
        }

        private static ClassificationItem CreateClassificationItem(string classificationString)
        {
            // Rows are tab-separated: code, text, level, then an optional category id, with quotes
            // around code and text stripped. A quoted 01.02, tab, Text, tab, 2, tab, 7 gives Id
            // 01.02, Name Text, Level 2 and CategoryId 7.
            string[] items = classificationString.Split('\t');
            if (items.Length < 3)
            {
                return null;
            }

            // Lines with fewer than three fields, including empty lines, are rejected above, and a
            // non-numeric or negative level is rejected here.
            if (!uint.TryParse(items[2], out uint level))
            {
                return null;
            }

            var item = new ClassificationItem
            {
                Id = items[0].Trim('"'),
                Name = items[1].Trim('"'),
                Level = level,
            };

            if (items.Length > 3)
            {
                // An unparsable fourth field leaves CategoryId at zero.
                if (int.TryParse(items[3], out int categoryId))
                {
                    item.CategoryId = categoryId;
                }
            }

            return item;
        }

        /// <summary>
        /// Turns the file-ordered rows into sibling lists by level. The first row becomes a node,
        /// the rows after it with a greater level form its subtree, and recursion on the rest
        /// yields its siblings. Levels 1, 2, 3, 2, 1 give two roots: the first root has two
        /// children, and the first of those has one child.
        /// </summary>
        private static ObservableCollection<ClassificationItemViewModel> BuildClassificationTree(IEnumerable<ClassificationItemViewModel> vmFlatCollection)
        {
            var list = new List<ClassificationItemViewModel>();
            var item = vmFlatCollection.FirstOrDefault();
            if (item != null)
            {
                list.Add(item);
                vmFlatCollection = vmFlatCollection.Skip(1);
                uint topLevel = item.Level;

                // A child only needs a greater level than its parent, not exactly one deeper; the
                // first row whose level is not greater ends the subtree.
                var topLevelChildren = vmFlatCollection.TakeWhile(vm => vm.Level > topLevel);
                // Assigning Children also subscribes this node to its children's selection events.
                item.Children = BuildClassificationTree(topLevelChildren);

                vmFlatCollection = vmFlatCollection.SkipWhile(vm => vm.Level > topLevel);

                var items = BuildClassificationTree(vmFlatCollection);
                list.AddRange(items);
            }

            // Each sibling list is sorted by display name with the default culture-aware comparer,
            // so file order within a level is lost. Empty input gives an empty collection, so
            // leaves get empty rather than null Children.
            var collection = new ObservableCollection<ClassificationItemViewModel>(list.OrderBy(vm => vm.Name));
           
            return collection;
        }
    }
}
