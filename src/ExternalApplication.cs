/*
 * Revit add-in entry point that connects the norms dockable panel, the ribbon warning and
 * view-mode panels, and a dynamic model updater to Revit events. OnStartup builds the ribbon,
 * subscribes the handlers and registers the panel. OnApplicationInitialized runs later and creates
 * _uiapp and the updater, so the handlers check _uiapp for null until then. Document opening,
 * document changes, tab activation and selection changes lead to UpdateNormsView, which feeds the
 * panel view model, or to UpdateUI, which uses the norms of all elements to decide which warning
 * pulldowns to show. The ribbon panels and buttons are static fields set through write-only
 * properties, and they must be assigned before UpdateUI or UpdatePanelsForViewMode runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Windows;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Properties;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.Windows;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Класс внешнего приложения.
    /// Используется для того, чтобы иницилизировать ленточный интерфейс Revit,
    /// </summary>
    sealed class ExternalApplication : IExternalApplication
    {
        /// <summary>
        /// Set in OnStartup, so Instance returns null before Revit calls it. The panel toggle
        /// command reaches UpdateNormsPanelState through Instance.
        /// </summary>
        internal static ExternalApplication _app = null;
        public static ExternalApplication Instance
        {
            get { return _app; }
        }

        public static Process ProcModuleSetNorms { get; set; } = null;

        public static ICollection<ElementId> SelectedIdsModuleSetNorms { get; set; } = new List<ElementId>();

        public static ICollection<ElementId> ActiveSelectionInViewMode { get; set; } = new List<ElementId>();

        public static string DocumentIdModuleSetNorms { get; set; } = string.Empty;

        /// <summary>
        /// Holds the current selection. Both selection and document changes read its Selection, and
        /// the handlers return early while it is null.
        /// </summary>
        private SelectionChangedWatcher _selectionChangedWatcher;

        private static NormsPanel _normsPanel;
        private static PushButton _normsPanelButton;

        public static string NormsTabName { get { return "Сметная информация"; } }

        private static Autodesk.Revit.UI.RibbonPanel _warningPanel;
        private static PulldownButton _changeWarningPulldown;
        private static PulldownButton _reexportWarningPulldown;

        private static Autodesk.Revit.UI.RibbonPanel _modePanel;
        private static PushButton _exitViewModeButton;
        /// <summary>
        /// Read once in OnStartup. While it is true, UpdateUI returns at once, so the warning panel
        /// stays hidden as ContextWarningPanel left it.
        /// </summary>
        private static bool _isAutonomousMode;


        /// <summary>
        /// Created in OnApplicationInitialized rather than OnStartup, so every handler that may
        /// fire before then checks it for null.
        /// </summary>
        private UIApplication _uiapp;

        public static PushButton NormsPanelButton { set { _normsPanelButton = value; } }

        public static Autodesk.Revit.UI.RibbonPanel ContextWarningPanel
        {
            set
            {
                // Hidden at assignment. UpdateUI makes it visible only when something needs
                // attention.
                _warningPanel = value;
                _warningPanel.Visible = false;

                // The title bar colour is set on the matching Autodesk.Windows ribbon panel, found
                // on the norms tab by automation name. This needs the tab to exist already, and if
                // no panel matches, nothing is coloured.
                foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
                {
                    if (tab.AutomationName != NormsTabName)
                        continue;

                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {
                        if (panel.Source.AutomationName == _warningPanel.Name)
                        {
                            // StartPoint (0,0) to EndPoint (0,1) makes a vertical gradient: white
                            // at the top, fading to yellow at the bottom.
                            LinearGradientBrush grBrush = new LinearGradientBrush();
                            grBrush.StartPoint = new System.Windows.Point(0, 0);
                            grBrush.EndPoint = new System.Windows.Point(0, 1);
                            grBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.White, 0));
                            grBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Yellow, 1));
                            panel.CustomPanelTitleBarBackground = grBrush;
                        }

                    }
                }
            }
        }

        public static PulldownButton ChangeWarningPulldown { set { _changeWarningPulldown = value; } }

        public static PulldownButton ReexportWarningPulldown { set { _reexportWarningPulldown = value; } }

        public static Autodesk.Revit.UI.RibbonPanel ContextModePanel
        {
            set
            {
                _modePanel = value;
                // Same lookup as ContextWarningPanel. The view-mode panel starts hidden and gets a
                // white-to-light-green title bar.
                _modePanel.Visible = false;

                foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
                {
                    if (tab.AutomationName != NormsTabName)
                        continue;

                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {
                        if (panel.Source.AutomationName == _modePanel.Name)
                        {
                            LinearGradientBrush grBrush = new LinearGradientBrush();
                            grBrush.StartPoint = new System.Windows.Point(0, 0);
                            grBrush.EndPoint = new System.Windows.Point(0, 1);
                            grBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.White, 0));
                            grBrush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.LightGreen, 1));
                            panel.CustomPanelTitleBarBackground = grBrush;
                        }

                    }
                }

            }
        }

        public static PushButton ExitViewModeButton { set { _exitViewModeButton = value; } }

        /// <summary>
        /// Created in OnApplicationInitialized and unregistered in OnShutdown. NormsUpgrader
        /// receives it each time a document opens.
        /// </summary>
        public NormsUpdater Updater { get; private set; }

        //Метод для инициализации. Выполняется при старте приложения
        public Result OnStartup(UIControlledApplication uic_app)
        {

            // сохраняем ссылку на текущий экземпляр внешнего приложения
            _app = this;

            // Построение ленточного и контекстного интерфейса аддина
            Tools.BuildUI(uic_app, Assembly.GetExecutingAssembly(), typeof(Resources));

            // Назначаем обработчики событий
            // На иницилизацию аддина
            uic_app.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            // На открытие документа
            uic_app.ControlledApplication.DocumentOpened += OnDocumentOpened;
            // На изменение документа
            uic_app.ControlledApplication.DocumentChanged += OnDocumentChanged;
            // На изменение видимости панели
            uic_app.DockableFrameVisibilityChanged += OnDockableFrameVisibilityChanged;

            // Событие для определения действий при выделении вкладки ленточного меню
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                // Only the first tab whose Id equals the tab name gets the handler. The handler
                // then refreshes the warnings whenever that tab initializes.
                if (tab.Id == NormsTabName)
                {
                    tab.Initializing += NormsTabActivated;
                    break;
                }
            }
            // Обработчик на простое ревита
            uic_app.Idling += OnApplicationIdling;
            //Проверяем, является ли ревит автономным
            _isAutonomousMode = RegistryTools.IsAutonomousMode();
            // Объект для отслеживания выделенных объектов винды и взаимодействия с приложением (добавление вкладок и событий)
            _selectionChangedWatcher = new SelectionChangedWatcher(uic_app);
            _selectionChangedWatcher.SelectionChanged += SelectionChangedWatcher_SelectionChanged;
            /// Создаем и регистрируем пользовательскую плавающую панель
            _normsPanel = new NormsPanel(new NormsPanelViewModel());
            // Registration is skipped when the pane id is already registered, so the panel is
            // registered at most once per id.
            if (!DockablePane.PaneIsRegistered(NormsPanel.PaneId))
            {
                uic_app.RegisterDockablePane(NormsPanel.PaneId, NormsPanel.PaneName, _normsPanel);
            }

            return Result.Succeeded;
        }

        private void NormsTabActivated(object sender, EventArgs e)
        {
            // Returns when the add-in is not yet initialized or no document is active, because
            // there is then nothing to inspect.
            if (_uiapp?.ActiveUIDocument == null)
                return;

            var revitDoc = _uiapp.ActiveUIDocument.Document;

            UpdateUI(revitDoc);
        }

        /// <summary>
        /// Обработчик событий Idle - используется для обновлений данных 
        /// в аддине, которые требуют наличия доступа к Revit API.
        /// </summary>
        private void OnApplicationIdling(object sender, IdlingEventArgs e)
        {
            UIDocument idoc = _uiapp?.ActiveUIDocument;

            if (idoc == null)
                return;
        }

        //Метод для деинициализации (завершения работы). Выполняется при закрытии програмы
        //На вход метод принимает объект класса UIControlledApplication в нём методы для работы ленточном интерфейсом приложения
        public Result OnShutdown(UIControlledApplication uic_app)
        {
            // освобождаем ресурсы и отменяем регистрацию апдейтера
            if (Updater != null)
            {
                // The updater is unregistered by its id, so Revit no longer calls it after
                // shutdown.
                UpdaterRegistry.UnregisterUpdater(Updater.GetUpdaterId());
                Updater = null;
            }

            return Result.Succeeded;
        }

        public void UpdateNormsPanelState()
        {
            if (_normsPanelButton != null && _uiapp != null)
            {
                // The caption follows the pane's real state. It stays correct whether the pane was
                // toggled by the command or by any other visibility change reported through
                // DockableFrameVisibilityChanged.
                if (_uiapp.GetDockablePane(NormsPanel.PaneId).IsShown())
                {
                    _normsPanelButton.ItemText = "  Скрыть \nпанель";
                    _normsPanelButton.ToolTip = "Скрыть панель сметных норм";
                }
                else
                {
                    _normsPanelButton.ItemText = "Показать\nпанель";
                    _normsPanelButton.ToolTip = "Показать панель сметных норм";
                }
            }
        }

        /// <summary>
        /// Метод инициализации
        /// </summary>
        private void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            //создаем новый апдейтер
            Application app = sender as Application;
            // sender is the Revit Application. _uiapp is built from it here because OnStartup only
            // receives a UIControlledApplication.
            _uiapp = new UIApplication(app);
            Updater = new NormsUpdater(app.ActiveAddInId);
            // The second argument registers the updater as optional.
            UpdaterRegistry.RegisterUpdater(Updater, true);

            // Triggers on elements that carry the norms schema entity: any change, deletion or
            // addition.
            var normsFilter = new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid(-1));
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), normsFilter, Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), normsFilter, Element.GetChangeTypeElementDeletion());
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), normsFilter, Element.GetChangeTypeElementAddition());

            // Additions of family instances and host objects trigger the updater even when they
            // have no entity, so ProcessAddedElements can attach a new one.
            var addFilter = new ElementClassFilter(typeof(FamilyInstance));
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), addFilter, Element.GetChangeTypeElementAddition());
            var addFilter2 = new ElementClassFilter(typeof(HostObject));
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), addFilter2, Element.GetChangeTypeElementAddition());
        }

        /// <summary>
        /// Метод, обрабатывающий окрытие документа
        /// </summary>
        private void OnDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {

            if (e.Document == null)
                return;

            // On first run the pane is shown. Otherwise only the button caption is synced to the
            // pane's current state.
            if (RegistryTools.CheckIfFirstRun())
            {
                _uiapp.GetDockablePane(NormsPanel.PaneId).Show();
            }
            else
            {
                UpdateNormsPanelState();
            }

            // Commands are unlocked first, so only this document's upgrade results decide the
            // lock.
            CommandAvailabilityLocker.UnLock();

            UpdateUI(e.Document);

            // Both upgrade steps run even if the settings step fails, and a false from either one
            // locks the commands.
            var upgrader = new NormsUpgrader(e.Document, Updater);
            if (!upgrader.UpgradeSettings())
            {
                CommandAvailabilityLocker.Lock();
            }
            if (!upgrader.UpgradeNorms())
            {
                CommandAvailabilityLocker.Lock();
            }

            // In view mode, the norms tab is activated again after a document opens.
            if (_modePanel.Visible)
            {
                //Включить вкладку "Сметная информация"
                NormsSetter.ActivateRibbonTabSmeta();
            }        
        }

        /// <summary>
        /// Обработчик события DocumentChanged - обновляет 
        /// окно аддина данными из выбранных в документе элементов
        /// при активном плагине и наличии выбранных элементов
        /// </summary>
        private void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            // Skips while the add-in is not initialized, no document is active or the watcher has
            // no selection yet.
            if (_uiapp == null || _uiapp.ActiveUIDocument == null || _selectionChangedWatcher.Selection == null)
                return;

            // The panel is refreshed on every change. The ribbon warnings scan all norms elements,
            // so they are refreshed only while the norms tab is the active tab.
            UpdateNormsView();

            // проверка, что наша вкладка активирована
            if (ComponentManager.Ribbon.ActiveTab?.AutomationName == NormsTabName)
            {
                UpdateUI(_uiapp.ActiveUIDocument.Document);
            }
        }
        
        /// <summary>
        /// Обработчик события DockFrameVisibilityChanged - обновляет
        /// состояние кнопки для скрытия/отображения панели
        /// </summary>
        private void OnDockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
        {
            // Only visibility changes of the norms pane affect the button.
            if (e.PaneId == NormsPanel.PaneId)
                UpdateNormsPanelState();
        }

        /// <summary>
        /// Метод, обрабатывающий изменение выделения элементов в документе
        /// </summary>
        private void SelectionChangedWatcher_SelectionChanged(object sender, EventArgs e)
        {
            // Если приложение неактивно
            if (_uiapp == null || _uiapp.ActiveUIDocument == null || _selectionChangedWatcher.Selection == null)
            {
                return;
            }
            UpdateNormsView();
        }

        /// <summary>
        /// Метод обновляющий наборы элементов для представления.
        /// </summary>
        private void UpdateNormsView()
        {
            // DataContext is the view model passed in OnStartup. The as-cast with ?. skips the
            // update if it is not a NormsPanelViewModel.
            var viewModel = _normsPanel.DataContext as NormsPanelViewModel;
            viewModel?.Update(GetNormsFromElements(_selectionChangedWatcher.Selection), _uiapp.ActiveUIDocument.Document);

        }

        /// <summary>
        /// Метод обновления ленточного интерефейса
        /// </summary>
        private void UpdateUI(Document revitDoc)
        {
            if (revitDoc == null)
                return;

            // In autonomous mode the warning panels are never recalculated.
            if (_isAutonomousMode)
                return;

            // Scans every norms element in the document, which is why UpdateUI runs only on tab
            // activation, document open, changes while the norms tab is active, and view-mode
            // switches.
            var elements = SelectionModel.GetAllNormsElements(revitDoc);

            var normsElements = elements.Select(elem => elem.GetNormsElement()).Where(n => n != null);
            // needToExport is true when any element needs its norms reset, and newNormsAdded when
            // any is newly added. Either one shows the change pulldown.
            bool needToExport = normsElements.Any(elem => elem.NeedToResetNorms);
            bool newNormsAdded = normsElements.Any(elem => elem.IsNewlyAdded);

            bool needToShowAlertPanel = needToExport || newNormsAdded;

            bool needReexport = revitDoc.IsNeedReExport();

            // The assignment inside the condition sets the warning panel's visibility on every
            // call: hidden in view mode or when nothing needs attention. The branch runs only when
            // the panel was made visible.
            if (_warningPanel.Visible = !_modePanel.Visible && (needToShowAlertPanel || needReexport))
            {


                _changeWarningPulldown.Visible = needToShowAlertPanel;

                var invalidElements = elements.Where(elem => elem.GetNormsElement()?.NeedToResetNorms ?? false);

                _reexportWarningPulldown.Visible = needReexport;

                if (needReexport)
                {
                    var changedElements = elements.Where(elem =>
                    {
                        var normsElem = elem.GetNormsElement();

                        if (normsElem == null)
                        {
                            return false;
                        }

                        return !normsElem.IsIgnored && normsElem.IsChanged;
                    });

                    var changedIds = changedElements.Select(elem => elem.Id);
                    var invalidIds = invalidElements.Select(elem => elem.Id);

                    // The re-export pulldown is hidden when every changed, non-ignored element
                    // also needs a norms reset; the change pulldown is then already shown.
                    // Example: changed ids {10, 11} and invalid ids {10, 11, 12} give an empty
                    // Except while changed is non-empty, so the pulldown hides. With no changed
                    // elements at all, for example when the flag comes only from a deletion, it
                    // stays shown.
                    if (changedIds.Except(invalidIds).FirstOrDefault() == null && changedIds.FirstOrDefault() != null)
                    {
                        _reexportWarningPulldown.Visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Метод переключения панелей ленты для режима просмотра
        /// </summary>

        public void UpdatePanelsForViewMode(bool viewMode)
        {
            // Entering view mode queues a one-shot Idling handler that activates the norms tab
            // once Revit is idle. Leaving view mode queues nothing.
            if (viewMode)
            {
                _uiapp.Idling += _uiControlledApplication_Idling;
            }

            _modePanel.Visible = viewMode;
            string tabName = "Вид";
            // On the norms tab, every panel except the mode panel is hidden in view mode and shown
            // again on exit, and the continue keeps that tab enabled. Every other tab except the
            // one named by tabName is disabled in view mode.
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                if (tab.AutomationName == NormsTabName)
                {
                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {
                        if (panel.Source.AutomationName != _modePanel.Name)
                            panel.IsVisible = !viewMode;
                    }
                    continue;
                }
                if (tab.AutomationName != tabName)
                    tab.IsEnabled = !viewMode;
            }

            // Needs an active document. UpdateUI then hides the warning panel while the mode panel
            // is visible, or recalculates it on exit.
            UpdateUI(_uiapp.ActiveUIDocument.Document);
        }

        private void _uiControlledApplication_Idling(object sender, IdlingEventArgs e)
        {
            //Включить вкладку "Сметная информация"
            NormsSetter.ActivateRibbonTabSmeta();
            // Unsubscribes itself, so the tab is activated only on the first idle after entering
            // view mode.
            _uiapp.Idling -= _uiControlledApplication_Idling;
        }

        /// <summary>
        /// Метод для проверки Элементов из списка выделеных(по Ид) в документе
        /// </summary>
        private ObservableCollection<NormsElement> GetNormsFromElements(List<ElementId> idList)
        {

            // A null idList returns null rather than an empty collection. Otherwise items come
            // from the watcher's current Selection, and ids that no longer resolve or elements
            // without a norms entity are skipped.
            if (idList == null)
                return null;

            var resultList = new ObservableCollection<NormsElement>();
            var doc = _uiapp.ActiveUIDocument.Document;

            // В этом цикле проверяем, есть ли в выделенных текущих элементах Нормы
                foreach (var elemId in _selectionChangedWatcher.Selection)
                {
                    
                    var elem = doc.GetElement(elemId)?.GetNormsElement();
                    
                    if (elem != null)
                    {
                        resultList.Add(elem);
                    }
                }  
            return resultList;
        }

        /// <summary>
        /// МетОд вытягивания ресурса картинки из ресурсов текущей сборки
        /// </summary>
        private ImageSource GetResourceImage(string imgName)
        {
            var imgStream =
                Assembly.GetExecutingAssembly().GetManifestResourceStream($"{typeof(ExternalApplication).Namespace}.{imgName}");
            var imgSource = new BitmapImage();
            imgSource.BeginInit();
            imgSource.StreamSource = imgStream;
            imgSource.EndInit();

            return imgSource;
        }
    }
}
