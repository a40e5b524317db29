/*
 * Tree node view model over one norm row. It shows "code - text", resolves its numeric category id
 * to a category name through the document's categories, and tracks selection, expansion and filter
 * visibility. Selection events bubble from a node through each ancestor, because a parent
 * subscribes to its children when Children is assigned. Recursive helpers select a node by code
 * and expand its ancestors, gather display lines for stored keys, and recompute filter visibility
 * across the subtree.
 */
namespace Valbevel.RalraVia.ViewModels
{
    using Autodesk.Revit.DB;
    using GalaSoft.MvvmLight;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class ClassificationItemViewModel : ViewModelBase
    {
        private readonly Categories _revitCategories;
        private ObservableCollection<ClassificationItemViewModel> _children;
        private bool _isSelected;
        private bool _isExpanded;

        public event EventHandler<ClassificationItemEventArgs> SelectedItemChanged;

        public ClassificationItemViewModel(ClassificationItem item, Categories revitCategories)
        {
            this.Model = item;
            this._revitCategories = revitCategories;
        }

        public ClassificationItem Model { get; }

        public string Name => this.Model.Id + " - " + this.Model.Name;

        public uint Level => this.Model.Level;

        public ObservableCollection<ClassificationItemViewModel> Children
        {
            get
            {
                return _children;
            }

            set
            {
                // When a different collection is assigned, this node subscribes to the items
                // present at that moment, so their selections are relayed upward.
                if (this.Set(ref _children, value))
                {
                    foreach (var child in _children)
                    {
                        child.SelectedItemChanged += OnChildSelectedItemChanged;
                    }
                }
            }
        }

        private void OnChildSelectedItemChanged(object sender, ClassificationItemEventArgs e)
        {
            // Re-raises the event with this node as sender but the original arguments, so the
            // selected item stays the deepest node rather than the relaying parent.
            this.SelectedItemChanged?.Invoke(this, e);
        }

        public string Category
        {
            get
            {
                // The id must be a defined BuiltInCategory member; otherwise the category is
                // empty, which hides the node under any category filter and keeps it from being
                // applied.
                if (Enum.IsDefined(typeof(BuiltInCategory), this.Model.CategoryId))
                {
                    var builtInCategory = (BuiltInCategory)this.Model.CategoryId;
                    try
                    {
                        // Any exception from the lookup, like a null result, falls through to the
                        // enum member name.
                        Category category = _revitCategories[builtInCategory];
                        if (category != null)
                        {
                            return category.Name;
                        }
                    }
                    catch { }

                    return builtInCategory.ToString();
                }

                return string.Empty;
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                this.Set(ref _isSelected, value);
                // Only selecting raises the event, and it does so even when the value was already
                // true; deselecting is silent.
                if (value == true)
                {
                    this.SelectedItemChanged?.Invoke(this, new ClassificationItemEventArgs(this));
                }
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                this.Set(ref _isExpanded, value);
            }
        }

        public bool SelectItem(string sKey)
        {
            // Depth-first search by exact code: the first match is selected, and each ancestor on
            // the path is expanded as the recursion unwinds.
            if (this.Model.Id == sKey)
            {
                this.IsSelected = true;
                return true;
            }

            if (this.Children == null)
            {
                return false;
            }

            foreach (var child in this.Children)
            {
                if (child.SelectItem(sKey))
                {
                    this.IsExpanded = true;
                    return true;
                }
            }

            return false;
        }

        public void UpdateClassificationList(ref List<string> keyListIn, ref List<string> keyListOut)
        {
            // Claims the first matching key and moves its display line to the output. With keys
            // 01.02 and 99, node 01.02 with text Walls adds "01.02 - Walls" and leaves only 99 for
            // later nodes.
            int idx = keyListIn.FindIndex((s) => { return s == this.Model.Id; });
            if (idx >= 0)
            {
                keyListOut.Add(Name);
                keyListIn.RemoveAt(idx);
            }

            // Stops descending once every key has been claimed.
            if ((this.Children == null) || !keyListIn.Any())
            {
                return;
            }

            foreach (var child in this.Children)
            {
                child.UpdateClassificationList(ref keyListIn, ref keyListOut);
            }
        }

        private bool _visibleChildOrSelf = true;
        /// <summary>
        /// True - если хотя бы один дочерний объект ClassificationItemViewModel либо сам объект видим
        /// </summary>
        public bool VisibleChildOrSelf
        {
            get { return _visibleChildOrSelf; }
            set { this.Set(ref _visibleChildOrSelf, value); }
        }

        private bool _visibleSelf = true;
        /// <summary>
        /// истина - если сам объект отображается
        /// </summary>
        public bool VisibleSelf
        {
            get { return _visibleSelf; }
            set { this.Set(ref _visibleSelf, value); }
        }
        /// <summary>
        /// Устанавливается значение для VisibleChildOrSelf и VisibleSelf
        /// </summary>
        public void CheckVisibility(string searchText, string categoryName)
        {
            // The node's own match comes first, and VisibleChildOrSelf then ORs in each child's
            // result. A parent that fails the filter but has one matching child gets VisibleSelf
            // false and VisibleChildOrSelf true.
            VisibleSelf = IsVisibleItem(searchText, categoryName);
            VisibleChildOrSelf = VisibleSelf;
            if (Children == null)
            {
                return;
            }

            // Every child is rechecked even after one matches, so all descendants get fresh flags.
            foreach (ClassificationItemViewModel item in Children)
            {
                item.CheckVisibility(searchText, categoryName);
                VisibleChildOrSelf |= item.VisibleChildOrSelf;                
            }
        }
        /// <summary>
        /// Возвращает зачение для элемента ClassificationItemViewModel
        /// TRUE - если его Описание содержит Фильтр и  
        ///        Его категория совпадает с выбранной или не задана
        /// </summary>
        private bool IsVisibleItem(string searchText, string categoryName)
        {
            var emptyFilterString = string.IsNullOrEmpty(searchText);
            var emptyFilterCat = string.IsNullOrEmpty(categoryName);

            // Both null and empty strings count as no filter.
            if (emptyFilterString && emptyFilterCat)
            {
                return true;
            }

            if (emptyFilterString && !emptyFilterCat)
            {
                // With a category alone, the result is an exact, case-sensitive comparison with
                // the resolved category name.
                return categoryName == Category;
            }

            if (!emptyFilterString && emptyFilterCat)
            {
                if (string.IsNullOrEmpty(Name))
                {
                    return false;
                }
            }
            else
            {
                if(categoryName != Category)
                {
                    return false;
                }
            }
            // A case-insensitive substring search in "code - text" under the current culture, so
            // "wall" matches "01.02 - Walls". It is reached for text alone or for text with a
            // matching category.
            return Name.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
