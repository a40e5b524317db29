/*
 * Drives the panel that shows norms and parameters for the current selection of elements with
 * norms. Update receives the selected elements and the Revit document. For any selection it sets a
 * description and a shared estimate number. For exactly one element it also rebuilds an
 * element-level proxy plus one proxy per compound-structure layer. Edits to a shown parameter do
 * not touch the document directly: they fill fields on a request handler and raise a Revit
 * external event, which runs the change later in the API context, and then the views are rebuilt.
 * The change-norms command raises a second external event and is disabled in autonomous mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Valbevel.RalraVia.ViewModels
{
    public class NormsPanelViewModel : ViewModelBase
    {
        private ObservableCollection<NormsElement> _elements;
        private NormsProxyViewModel _elementNorms;
        private ObservableCollection<NormsProxyViewModel> _layersNorms;
        private string _elementDescription;
        /// <summary>
        /// Each handler is paired with the ExternalEvent created from it in the constructor. Data
        /// for a request is passed by setting fields on the handler before Raise.
        /// </summary>
        private NormsChangeRequestEvent _exEventHandler = new NormsChangeRequestEvent();
        private ExternalEvent _exEvent;
        private ParamChangedRequestEvent _paramChangedEventHandler = new ParamChangedRequestEvent();
        private ExternalEvent _paramChangedEvent;
        private Document _revitDoc;
        /// <summary>
        /// Read once from the registry at construction, so a later registry change has no effect on
        /// this instance.
        /// </summary>
        private readonly bool _isAutonomousMode;
        public string _estimateNo;

        public ICommand ChangeNormsCommand { get; private set; }

        public NormsPanelViewModel()
        {
            _elementNorms = new NormsProxyViewModel();
            _layersNorms = new ObservableCollection<NormsProxyViewModel>();
            _exEvent = ExternalEvent.Create(_exEventHandler);
            _paramChangedEvent = ExternalEvent.Create(_paramChangedEventHandler);
            _isAutonomousMode = RegistryTools.IsAutonomousMode();

            ChangeNormsCommand = new RelayCommand(OnChangeNormsCommand, CanChangeNorms);
        }

        public string EstimateNo
        { 
            get { return _estimateNo; }
            set { Set(ref _estimateNo, value); }
        }

        public ObservableCollection<NormsElement> Elements
        {
            get => _elements;
            set => Set(ref _elements, value);
        }

        public NormsProxyViewModel ElementNorms
        {
            get => _elementNorms;
            set => Set(ref _elementNorms, value);
        }

        public ObservableCollection<NormsProxyViewModel> LayersNorms
        {
            get => _layersNorms;
            set => Set(ref _layersNorms, value);
        }

        public string ElementDescription
        {
            get { return _elementDescription; }
            set { Set(ref _elementDescription, value); }
        }

        public bool HaveNorms => HaveElementNorms || HaveLayerNorms;
        public bool HaveElementNorms => _elementNorms != null && (_elementNorms.HaveNorms || _elementNorms.HaveParams);
        public bool HaveLayerNorms => _layersNorms != null && _layersNorms.Count > 0;

        public void Update(ObservableCollection<NormsElement> elements, Document revitDoc)
        {
            // Only a different collection instance triggers a rebuild. Passing the same instance
            // again, even with changed contents, does nothing.
            if (_elements != elements)
            {
                _revitDoc = revitDoc;
                _elements = elements;
                // The existing proxies are emptied first, so a selection of zero or several
                // elements shows no leftover norms.
                _elementNorms.Reset();
                _layersNorms.Clear();
                ElementDescription = string.Empty;

                if (elements != null && elements.Count == 1)
                {
                    var modelElem = elements.First();
                    // UpdateProxiesView replaces the proxy fields directly, bypassing Set, which
                    // is why the notifications at the end are raised by hand.
                    UpdateProxiesView(modelElem);

                    ElementDescription = "Выбран 1 элемент с нормами";
                }
                else if (elements != null && elements.Count > 1)
                {
                    ElementDescription = $"Выбрано элементов с нормами: {elements.Count}";
                }
                else
                {
                    ElementDescription = "Не выбрано элементов с нормами";
                }

                EstimateNo = GetEstimateNo(elements);

                // Elements and the proxies were assigned without Set, so bindings, including the
                // computed Have* flags, learn of the new state only here.
                RaisePropertyChanged("Elements");
                RaisePropertyChanged("ElementNorms");
                RaisePropertyChanged("LayersNorms");
                RaisePropertyChanged("HaveLayerNorms");
                RaisePropertyChanged("HaveElementNorms");
                RaisePropertyChanged("HaveNorms");
            }
        }

        /// <summary>
        /// Returns the estimate number only when all selected elements that have one agree. For
        /// example, {"A", "A", ""} gives "A", while {"A", "B"} or all blanks give an empty string.
        /// </summary>
        private string GetEstimateNo(ObservableCollection<NormsElement> normElements)
        {
            if (normElements == null || !normElements.Any())
            {
                return string.Empty;
            }
            
            var estimateNos = normElements.Select(e => e.EstimateNo).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            if (estimateNos.Count() != 1) // Если группа выбранных элементов - смесь разных смет/ЛС или у элементов
                //вообще не указана информация о смете - то не показываем.
            {
                return string.Empty;
            }
            return estimateNos.First();
        }

        /// <summary>
        /// Rebuilds the element proxy and layer proxies of one element from its parameters and
        /// norms. Each parameter view model is subscribed so that edits reach
        /// OnParamPropertyChanged. Norms are grouped by LayerId: the group with a negative key
        /// holds the element's own norms, and any other group is shown only if its key matches one
        /// of the element's layers.
        /// </summary>
        private void UpdateProxiesView(NormsElement element)
        {
            // Свойства
            var parameters = new ObservableCollection<NormsParameterViewModel>();
            foreach (var param in element.Params)
            {
                // -1 marks an element-level parameter, in line with the negative layer key used
                // for norms below.
                var vm = new NormsParameterViewModel(param, -1);
                vm.PropertyChanged += OnParamPropertyChanged;
                parameters.Add(vm);
            }

            // Словарь параметров для каждого слоя
            var layerParamsProxies = new Dictionary<int, ObservableCollection<NormsParameterViewModel>>();
            if (element.HasLayers)
            {
                foreach (var layer in element.Layers)
                {
                    var layerParams = new ObservableCollection<NormsParameterViewModel>();
                    foreach (var param in layer.Params)
                    {
                        var vm = new NormsParameterViewModel(param, layer.LayerId);
                        vm.PropertyChanged += OnParamPropertyChanged;
                        layerParams.Add(vm);
                    }
                    // Dictionary.Add throws if two layers share a LayerId.
                    layerParamsProxies.Add(layer.LayerId, layerParams);
                }
            }

            // Получить обёртки нормативов для всех слоёв и для самого элемента
            var normsProxies = new ObservableCollection<NormViewModel>();
            var layersNormProxies = new Dictionary<int, ObservableCollection<NormViewModel>>();
            var groups = from norm in element.Norms
                group norm by norm.LayerId;
            foreach (var grp in groups)
            {
                var layerProxies = new ObservableCollection<NormViewModel>();
                foreach (var norm in grp)
                {
                    layerProxies.Add(new NormViewModel(norm));
                }

                // If no norm has a negative LayerId, the element proxy keeps the empty collection
                // created above.
                if (grp.Key < 0)
                {
                    normsProxies = layerProxies;
                }
                else
                {
                    layersNormProxies.Add(grp.Key, layerProxies);
                }
            }

            // Основной ViewModel (для элемента, а не его слоёв)
            _elementNorms = new NormsProxyViewModel(normsProxies, parameters, null);

            // Обёртки для слоёв
            _layersNorms = new ObservableCollection<NormsProxyViewModel>();
            if (layersNormProxies.Count > 0 || layerParamsProxies.Count > 0)
            {
                // Layers are visited in the element's own order, so the panel lists them in that
                // order rather than in grouping order.
                foreach (var layer in element.Layers)
                {
                    var layerNorms = new ObservableCollection<NormViewModel>();
                    if (layersNormProxies.ContainsKey(layer.LayerId))
                    {
                        layerNorms = layersNormProxies[layer.LayerId];
                    }

                    var layerParams = new ObservableCollection<NormsParameterViewModel>();
                    if (layerParamsProxies.ContainsKey(layer.LayerId))
                    {
                        layerParams = layerParamsProxies[layer.LayerId];
                    }

                    // A layer with neither norms nor parameters gets no proxy.
                    if (layerNorms.Count > 0 || layerParams.Count > 0)
                    {
                        // Only the first norm's ignored flag is checked. A layer whose first norm
                        // belongs to an ignored element is hidden as a whole.
                        if (layerNorms.Count == 0 || !layerNorms[0].UnderlyingNorm.IsIgnoredElement)
                        {
                            var layerInfo = GetLayerInfo(element.ParentElementId, layer);
                            _layersNorms.Add(new NormsProxyViewModel(layerNorms, layerParams, layerInfo));
                        }
                    }
                }
            }
        }

        private void OnChangeNormsCommand()
        {
            _exEvent.Raise();
        }

        /// <summary>
        /// Runs on any property change of any shown parameter view model, but only for a single
        /// selection, since the request needs one target element.
        /// </summary>
        private void OnParamPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (_elements.Count == 1)
            {
                var paramVm = sender as NormsParameterViewModel;
                if (paramVm == null) return;
                var element = _elements.First();
                // The handler's fields must be set before Raise, because the handler reads them
                // when Revit later runs the event.
                _paramChangedEventHandler.NormsElement = element;
                _paramChangedEventHandler.ParamName = paramVm.Name;
                _paramChangedEventHandler.LayerId = paramVm.LayerId;
                _paramChangedEvent.Raise();
                UpdateProxiesView(element); // Перерисовываем, т.к.
                //формулы парамтеров могут от него зависеть, и могут измениться после изменения
            }
        }

        private bool CanChangeNorms()
        {
            return !_isAutonomousMode;
        }

        /// <summary>
        /// Builds the layer caption from the parent element, which Document.GetElement looks up by
        /// its unique id string. The compound-structure layer with the matching LayerId supplies
        /// the function and width, and the norms layer supplies the material name, giving text such
        /// as "Структура: Бетон: 200 мм". Missing host attributes or compound structure yield an
        /// empty string.
        /// </summary>
        private string GetLayerInfo(string parentElementId, NormsElementLayer elementLayer)
        {
            var element = _revitDoc.GetElement(parentElementId);
            var attrs = element.GetHostObjAttributes();
            if (attrs == null) return string.Empty;
            var cs = attrs.GetCompoundStructure();
            if (cs == null) return string.Empty;
            var layers = cs.GetLayers();
            var lay = layers.FirstOrDefault(l => l.LayerId == elementLayer.LayerId);
            var layWidth = GetLayerWidthInMm(lay);
            var funcName = GetFunctionName(lay.Function);
            return $"{funcName}: {elementLayer.MaterialName}: {layWidth} мм";
        }

        private double GetLayerWidthInMm(CompoundStructureLayer lay)
        {
            // Revit stores lengths internally in feet, so a 0.5 ft layer converts to 152.4 mm.
            // Rounding to eight decimals trims floating-point noise from the conversion.
            return Math.Round(UnitUtils.ConvertFromInternalUnits(lay.Width, DisplayUnitType.DUT_MILLIMETERS), 8);
        }

        /// <summary>
        /// Known layer functions map to fixed captions; any other value, such as None, falls back
        /// to the enum name.
        /// </summary>
        private string GetFunctionName(MaterialFunctionAssignment layFunction)
        {
            switch (layFunction)
            {
                case MaterialFunctionAssignment.Substrate:
                    return "Основа";
                case MaterialFunctionAssignment.Structure:
                    return "Структура";
                case MaterialFunctionAssignment.Insulation:
                    return "Термическая/воздушная прослойка";
                case MaterialFunctionAssignment.Finish1:
                    return "Отделка 1";
                case MaterialFunctionAssignment.Finish2:
                    return "Отделка 2";
                case MaterialFunctionAssignment.Membrane:
                    return "Изолирующее покрытие";
                case MaterialFunctionAssignment.StructuralDeck:
                    return "Несущая оставляемая опалубка";
                default:
                    return layFunction.ToString();
            }
        }
    }
}
