/*
 * Builds the state behind the settings window. The constructor reads saved disabled categories,
 * linked-system flags and the schedule-upload flag. It scans the Revit document's physical
 * elements to make one CategorySettings entry per built-in category, each with its parameter list,
 * and makes a name-sorted list of schedule view models pre-checked from the document's export
 * list. Every category entry's PropertyChanged goes to OnCategorySettingsChanged, which keeps
 * CategoriesDisabledDict in step with the Sel flags and refreshes the count and OK-button state.
 * Setting a linked-system property writes UploadLinkedSystemsDict, then adds or removes that
 * system's categories from CategoriesSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.VMProxy;

namespace Valbevel.RalraVia.ViewModels
{
    // View model for settings main window.
    public class SettingsWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Document given to the constructor; used to scan elements, resolve categories for linked
        /// systems and turn schedule UniqueIds back into names.
        /// </summary>
        private Document _revitDoc;
        // Collection of systems categories which settings were enable for item upload.
        // Using only for update left list of categories.
        private readonly Dictionary<MepSystems, HashSet<BuiltInCategory>> _mepSystemCategories = new Dictionary<MepSystems, HashSet<BuiltInCategory>>();
        private bool _uploadSchedulesInfo;
        // Checked in constructor, save disabled categories to compare with checked states.
        public Dictionary<BuiltInCategory, string> CategoriesDisabledDict { get; set; }  
        // Checked in constructor, save checked mep systems for linked elements to compare with checked states.
        public Dictionary<MepSystems, bool> UploadLinkedSystemsDict { get; set; }  
        // True if selected any category.
        public bool IsEnabledButtonOk => CountSelectCategories > 0;
        // Count selected categories in CategoriesSettings list.
        public int CountSelectCategories => CategoriesSettings.Where(o => (o.Sel)).Count();

        #region Linked Systems Logic

        // State of linked mechanical system categories upload.
        public bool UploadLinkedMechanicalSystems
        {
            get
            {
                // A system missing from the saved settings reads as unchecked instead of throwing
                // KeyNotFoundException.
                if (!UploadLinkedSystemsDict.ContainsKey(MepSystems.Mechanical))
                    return false;

                return UploadLinkedSystemsDict[MepSystems.Mechanical];
            }
            set
            {
                // The indexer adds a missing key, but the category update below then returns
                // early, because _mepSystemCategories only has keys for systems loaded in the
                // constructor.
                UploadLinkedSystemsDict[MepSystems.Mechanical] = value;
                RaisePropertyChanged("UploadLinkedMechanicalSystems");
                // Must run after the dictionary write, since
                // UpdateCategorySettingsWithMEPCategories reads the new state back from
                // UploadLinkedSystemsDict.
                UpdateCategorySettingsWithMEPCategories(MepSystems.Mechanical);
            }
        }

        // State of linked piping system categories upload.
        public bool UploadLinkedPipingSystems
        {
            get
            {
                if (!UploadLinkedSystemsDict.ContainsKey(MepSystems.Piping))
                    return false;

                return UploadLinkedSystemsDict[MepSystems.Piping];
            }
            set
            {
                UploadLinkedSystemsDict[MepSystems.Piping] = value;
                RaisePropertyChanged("UploadLinkedPipingSystems");
                UpdateCategorySettingsWithMEPCategories(MepSystems.Piping);
            }
        }

        // State of linked electrical system categories upload.
        public bool UploadLinkedElectricalSystems
        {
            get
            {
                if (!UploadLinkedSystemsDict.ContainsKey(MepSystems.Electrical))
                    return false;

                return UploadLinkedSystemsDict[MepSystems.Electrical];
            }
            set
            {
                UploadLinkedSystemsDict[MepSystems.Electrical] = value;
                RaisePropertyChanged("UploadLinkedElectricalSystems");
                UpdateCategorySettingsWithMEPCategories(MepSystems.Electrical);
            }
        }

        #endregion

        #region Schedules

        /// <summary>
        /// Built once in the constructor and sorted by Name; schedules created in the document
        /// later are not listed.
        /// </summary>
        public List<ScheduleViewModel> Schedules { get; }
        /// <summary>
        /// UniqueIds of the schedules that were checked when the view model was built; only the
        /// constructor adds to it, so it is the baseline for GetUncheckedScheduleNames.
        /// </summary>
        private readonly List<string> _checkedIds = new List<string>();
        /// <summary>
        /// Select All is enabled only while some schedule is unchecked; with no schedules both this
        /// and CanDeselectAllSchedules return false.
        /// </summary>
        private bool CanSelectAllSchedules() => Schedules.Any(s => !s.IsChecked);
        private void OnSelectAllSchedulesCommand() => SetStateForAllSchedules(true);

        private bool CanDeselectAllSchedules() => Schedules.Any(s => s.IsChecked);
        private void OnDeselectAllSchedulesCommand() => SetStateForAllSchedules(false);

        private void SetStateForAllSchedules(bool state)
        {
            foreach (var scheduleViewModel in Schedules)
            {
                scheduleViewModel.IsChecked = state;
            }
        }

        /// <summary>
        /// Returns the underlying ViewSchedule objects in the name order of Schedules.
        /// </summary>
        public List<ViewSchedule> GetCheckedSchedules()
        {
            return Schedules.Where(s => s.IsChecked)
                .Select(s => s.Source).ToList();
        }

        /// <summary>
        /// Lists names of schedules that were checked at load but are unchecked now. Example:
        /// loaded with A and B checked, user unchecks B and checks C; checked ids are {A, C}, so
        /// the result is B's name. Newly checked schedules never appear, because only _checkedIds
        /// is scanned.
        /// </summary>
        public List<string> GetUncheckedScheduleNames()
        {
            // The lookup is used only as a set for Contains; duplicate ids would do no harm.
            var checkedSchedulesIdsLookUp = GetCheckedSchedules().Select(s => s.UniqueId).ToLookup(v => v);
            var uncheckedIds = new List<string>();
            foreach (var id in _checkedIds)
            {
                if (!checkedSchedulesIdsLookUp.Contains(id))
                    uncheckedIds.Add(id);
            }

            // Names are resolved from the document by UniqueId at call time, so a renamed schedule
            // reports its current name.
            return uncheckedIds.Select(id => _revitDoc.GetElement(id).Name).ToList();
        }

        public bool UploadSchedulesInfo
        {
            get => _uploadSchedulesInfo;
            set => Set(ref _uploadSchedulesInfo, value);
        }

        #endregion

        public SettingsWindowViewModel(Document revitDoc)
        {
            // MVVM Light's CommandWpf RelayCommand re-queries these can-execute methods through
            // WPF's CommandManager, so button states follow the selections without explicit
            // notifications.
            SelectAllCategoriesCommand = new RelayCommand(OnSelectAllCategoriesCommand, CanSelectAllCategories);
            ResetAllCategoriesCommand = new RelayCommand(OnResetAllCategoriesCommand, CanResetAllCategories);
            InvertCategoriesCommand = new RelayCommand(OnInvertCategoriesCommand, CanInvertCategories);
            SelectAllSchedulesCommand = new RelayCommand(OnSelectAllSchedulesCommand, CanSelectAllSchedules);
            DeselectAllSchedulesCommand = new RelayCommand(OnDeselectAllSchedulesCommand, CanDeselectAllSchedules);
            _revitDoc = revitDoc;
            
            // Initialization 
            CategoriesDisabledDict = new Dictionary<BuiltInCategory, string>(SettingsHolder.LoadDisabledCategories());
            // Must come after CategoriesDisabledDict is loaded, because CreateCategoriesSettings
            // unchecks every category found in it.
            CategoriesSettings = CreateCategoriesSettings();
            // A new dictionary is filled from the loaded entries, so the setters write to this
            // copy.
            UploadLinkedSystemsDict = new Dictionary<MepSystems, bool>(SettingsHolder.LoadLinkedSystemsSettings());

            // Only systems present in the saved settings get a category set; a system absent there
            // changes no categories when toggled.
            foreach (var mepType in UploadLinkedSystemsDict.Keys)
            {
                if (!_mepSystemCategories.ContainsKey(mepType))
                    _mepSystemCategories[mepType] = new HashSet<BuiltInCategory>();

                var elementsInSystems = SelectionModel.SelectMepSystems(revitDoc, mepType);
                foreach (var element in elementsInSystems)
                {
                    // The HashSet drops repeated categories when several elements share one.
                    _mepSystemCategories[mepType].Add(element.Category.GetBuiltInCategory());
                }
            }

            var schedules = revitDoc.GetAllSchedules(false);
            Schedules = schedules.Select(s => new ScheduleViewModel(s))
                .OrderBy(vm => vm.Name).ToList();
            var checkedIds = revitDoc.GetSchedulesForExportIds().ToLookup(v => v);

            foreach (var scheduleVm in Schedules)
            {
                // A schedule starts checked exactly when its UniqueId is in the document's saved
                // export list; those ids also seed _checkedIds.
                scheduleVm.IsChecked = checkedIds.Contains(scheduleVm.Source.UniqueId);

                if (scheduleVm.IsChecked)
                {
                    _checkedIds.Add(scheduleVm.Source.UniqueId);
                }
            }

            // Goes through Set, so PropertyChanged is raised for UploadSchedulesInfo.
            UploadSchedulesInfo = SettingsHolder.LoadSchedulesUploadSettings();
            // Refreshes the count and OK state once the initial Sel values are in place.
            MakeRaisePropertyChanged();
        }

        /// <summary>
        /// Both properties are computed and have no setter, so they must be raised by name whenever
        /// any Sel changes.
        /// </summary>
        private void MakeRaisePropertyChanged()
        {
            RaisePropertyChanged("CountSelectCategories");
            RaisePropertyChanged("IsEnabledButtonOk");
        }

        #region Init Settings

        // Collection of settings - for view group categories fith types (categories wall,roofs, floor as one group) and visual information.
        public ObservableCollection<CategorySettings> CategoriesSettings { get;}

        // Create collection for init.
        private ObservableCollection<CategorySettings> CreateCategoriesSettings()
        {
            #region Create full collection

            // Only the first element met for each built-in category supplies that category's
            // parameter list.
            var elements = SelectionModel.SelectAllPhysicalElements(_revitDoc, true);

            // Holds the integer values of categories already added, so each category gets exactly
            // one entry.
            HashSet<int> builtInCategoryIndex = new HashSet<int>();
            List<CategorySettings> categoriesSettingsList = new List<CategorySettings>();
            foreach (var element in elements)
            {
                var cat = element.Category;

                if (cat == null)
                    continue;
                if (builtInCategoryIndex.Contains((int) cat.GetBuiltInCategory()))
                    continue;

                if (XmlDocumentCreator.IsLoadIgnoredCategory(cat, false))
                    continue;

                // Parameter names saved as disabled for this category; these get Sel false in the
                // parameter list.
                var disabledParameters = new HashSet<string>(cat.GetDisabledParameters());
                var paramList = GetParametersForElements(element, disabledParameters);
                var categorySettings = new CategorySettings(cat.GetBuiltInCategory(), cat.FullName(), paramList);
                categoriesSettingsList.Add(categorySettings);
                builtInCategoryIndex.Add((int) cat.GetBuiltInCategory());
            }

            // Sort categories by name
            categoriesSettingsList.Sort((o1, o2) => (String.Compare(o1.Name, o2.Name)));

            #endregion

            // Check that category  in disabled categories (from settings file).
            // If yes, category sel = false.
            foreach (var cs in categoriesSettingsList)
            {
                // These Sel assignments happen before the handlers are attached, so
                // OnCategorySettingsChanged does not run; the dictionary already holds these ids
                // anyway.
                if (CategoriesDisabledDict.ContainsKey(cs.Id))
                {
                    cs.Sel = false;
                }
            }

            // Subscribing to the ProporyChanged event for all categories.
            foreach (var categorySettings in categoriesSettingsList)
                categorySettings.PropertyChanged += OnCategorySettingsChanged;

            // An ObservableCollection, so the Add and Remove calls in
            // UpdateCategorySettingsWithMEPCategories reach the bound list.
            return new ObservableCollection<CategorySettings>(categoriesSettingsList);
        }

        #endregion

        #region Methods for Changing Settings

        /// <summary>
        /// Common changed settings processing
        /// <param name="sender">Category settings</param>
        /// <param name="args">PropertyChanged for Category settings /see <see cref="EventArgs"/> for a member discription</param>
        /// </summary>
        private void OnCategorySettingsChanged(object sender, PropertyChangedEventArgs args)
        {
            // Runs for any property change of a category entry, since args.PropertyName is not
            // checked.
            MakeRaisePropertyChanged();

            var catSetting = (CategorySettings) sender;
            
            // Selected removes the id from the disabled list; unselected adds it with the category
            // name.
            if (catSetting.Sel)
            {
                CategoriesDisabledDict.Remove(catSetting.Id);
                // Walls and stacked walls move together: enabling walls re-enables stacked walls,
                // and disabling walls also disables stacked walls under a fixed display name.
                if (catSetting.Id == BuiltInCategory.OST_Walls)
                    CategoriesDisabledDict.Remove(BuiltInCategory.OST_StackedWalls);
            }
            else
            {
                // The guard keeps a name already stored, such as one loaded from the settings
                // file.
                if (!CategoriesDisabledDict.ContainsKey(catSetting.Id))
                {
                    CategoriesDisabledDict[catSetting.Id] = catSetting.Name;
                    if (catSetting.Id == BuiltInCategory.OST_Walls)
                        CategoriesDisabledDict[BuiltInCategory.OST_StackedWalls] = "Составные стены";
                }
            }
        }

        // Update category settings. Add or remove categories from linked elements.
        public void UpdateCategorySettingsWithMEPCategories(MepSystems mepType)
        {
            // Nothing to do when the system was not loaded or no elements were found for it.
            if (!_mepSystemCategories.ContainsKey(mepType) || !_mepSystemCategories[mepType].Any())
                return;

            var state = UploadLinkedSystemsDict[mepType];

            foreach (var cat in _mepSystemCategories[mepType])
            {
                // Example: Piping turned on with categories {Pipes, PipeFittings}; if Pipes is
                // listed it stays, and a missing PipeFittings gets a new entry. Turning Piping off
                // removes both entries, including one that came from the physical element scan.
                var catVm = CategoriesSettings.FirstOrDefault(c => c.Id == cat);
                if (catVm == null && state)
                {
                    var newCat = Category.GetCategory(_revitDoc, cat);
                    // The added entry carries an empty parameter list, since no element is at hand
                    // to read parameters from.
                    var newCatVm = new CategorySettings(cat, newCat.FullName(), new List<ParameterEnableSettings>());
                    newCatVm.PropertyChanged += OnCategorySettingsChanged;
                    CategoriesSettings.Add(newCatVm);
                }
                else if (catVm != null && !state)
                {
                    CategoriesSettings.Remove(catVm);
                }

                RaisePropertyChanged("CategoriesSettings");
                MakeRaisePropertyChanged();
            }
        }

        // Define all Commands
        public ICommand SelectAllCategoriesCommand { get; private set; }
        public ICommand ResetAllCategoriesCommand { get; private set; }
        public ICommand InvertCategoriesCommand { get; private set;}

        public ICommand SelectAllSchedulesCommand { get; private set; }
        public ICommand DeselectAllSchedulesCommand { get; private set; }

        // Select all categories.
        private void OnSelectAllCategoriesCommand()
        {
            foreach (var catVm in CategoriesSettings)
            {
                // Only entries that differ are written, so each real change fires one
                // PropertyChanged and one dictionary update.
                if (!catVm.Sel)
                    catVm.Sel = true;
            }
        }

        public bool CanSelectAllCategories()
        {
            // False when every entry is selected, which includes an empty list (0 equals 0).
            return !(CountSelectCategories == CategoriesSettings.Count());
        }

        // Reset all categories.
        private void OnResetAllCategoriesCommand()
        {
            foreach (var catVm in CategoriesSettings)
            {
                if (catVm.Sel)
                    catVm.Sel = false;
            }
        }

        public bool CanResetAllCategories()
        {
            return CountSelectCategories > 0;
        }

        // Invert selected categories.
        private void OnInvertCategoriesCommand()
        {
            foreach (var catVm in CategoriesSettings)
            {
                // Every entry flips, so every entry fires a change and updates
                // CategoriesDisabledDict.
                if (catVm.Sel)
                    catVm.Sel = false;
                else
                    catVm.Sel = true;
            }
        }

        public bool CanInvertCategories()
        {
            return CategoriesSettings.Count() > 0;
        }

        #endregion

        /// <summary>
        /// Collects the element's distinct parameter names, sorted with the default string
        /// comparer. A Material parameter is replaced by the parameters of the material it points
        /// to, or of the category's material when the id is not a Material. Example: Width, a
        /// Material pointing to Concrete with Density, and Width again give Density then Width;
        /// Width gets Sel false if it is in disabledParameters.
        /// </summary>
        private List<ParameterEnableSettings> GetParametersForElements(Element element,
            HashSet<string> disabledParameters)
        {
            if (element == null)
                return null;

            var paramNames = new HashSet<string>();
            foreach (Parameter par in element.Parameters)
            {
                if (!CheckParameter(par))
                {
                    continue;
                }

                // The first parameter with a name wins; later ones with the same name are skipped.
                if (paramNames.Contains(par.Definition.Name))
                {
                    continue;
                }

                // The material parameter's own name is not added, only the names of the material's
                // parameters.
                if (par.Definition.ParameterType == ParameterType.Material)
                {
                    ElementId matId = par.AsElementId();
                    var mat = element.Document.GetElement(matId) as Material;
                    if (mat == null)
                    {
                        var cat = par.Element.Category;
                        if (cat.Material != null)
                        {
                            mat = cat.Material;
                        }
                    }

                    if (mat != null)
                    {
                        foreach (Parameter matPar in mat.Parameters)
                        {
                            if (!CheckParameter(matPar))
                            {
                                continue;
                            }

                            if (paramNames.Contains(matPar.Definition.Name))
                            {
                                continue;
                            }

                            paramNames.Add(matPar.Definition.Name);
                        }
                    }
                }
                else
                {
                    paramNames.Add(par.Definition.Name);
                }
            }

            // Disabled names the element does not have are dropped from the result.
            return (from name in paramNames.OrderBy(n => n)
                let sel = !disabledParameters.Contains(name)
                select new ParameterEnableSettings(name, sel)).ToList();
        }

        /// <summary>
        /// Rejects parameters with no definition name, Image parameters, and Invalid-typed
        /// parameters unless they store an ElementId.
        /// </summary>
        private bool CheckParameter(Parameter par)
        {
            if (String.IsNullOrEmpty(par.Definition?.Name))
            {
                return false;
            }

            var t = par.Definition.ParameterType;

            if ((t == ParameterType.Invalid && par.StorageType != StorageType.ElementId) ||
                t == ParameterType.Image)
            {
                return false;
            }

            return true;
        }
    }
}
