/*
 * Builds an XML export of chosen Revit elements and returns it as an XmlDocument. The public entry
 * settles an estimate number, asking the user unless the call is a norms export. It then opens a
 * progress dialog whose ContentRendered handler does the work and stores the result in a field,
 * which is read once the dialog returns. The worker orders the elements (groups, then assemblies,
 * then the rest) and walks each one with its members and subcomponents, adding one Element node
 * per unique element with attributes, parameters, material quantities, layer structure and norm
 * data. After the elements it writes all levels, then any schedules marked for export; a cancel
 * seen at a checkpoint yields null. A per-run set of UniqueIds prevents duplicate elements, and a
 * per-element set of parameter names, rebuilt in ProcessElement, keeps each parameter name from
 * being written twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using Valbevel.RalraVia.XmlInterop;


namespace Valbevel.RalraVia
{
    /// <summary>
    /// The instance fields carry one run's state from ParseElementsToXml, through the dialog event,
    /// into the worker, so calls on one instance must not overlap.
    /// </summary>
    public class XmlDocumentCreator
    {
        //Constants are written here
        private const string _nodeDocumentName = "Document";
        /// <summary>
        /// Node names looked up under the root: MakeParsing expects the document from
        /// XmlFileCreator to contain Document with an Elements child, and it adds Levels itself.
        /// </summary>
        private const string _nodeElementsName = "Elements";
        private const string _nodeElementName = "Element";
        private const string _nodeLayersName = "Layers";
        private const string _nodeLevelsName = "Levels";

        private const string _attElemId = "Id";
        private const string _attLevelId = "LevelId";

        private const string attStatusName = "Status"; // статус строки как информация о времени обновлений

        private const int _thresholdStepsCount = 100; // шагов по умолчанию для отображения индикатора

        HashSet<BuiltInCategory> _materialCategories = new HashSet<BuiltInCategory>();

        /// <summary>
        /// Selection, document and mode are kept in fields because the ContentRendered handler that
        /// runs the export receives only the sender and event args.
        /// </summary>
        private ICollection<ElementId> _elementIds;
        private Document _revitDoc;
        private bool _forNormsExport;
        /// <summary>
        /// When not blank, every exported element gets this number as a user parameter; when blank,
        /// each element falls back to the estimate number stored in its own norms.
        /// </summary>
        private string _estimateNo;
        /// <summary>
        /// Filled by the dialog handler and returned after ShowDialog comes back; it stays null
        /// when the run is cancelled or the XML skeleton can't be created.
        /// </summary>
        private XmlDocument _resultXmlDoc;

        /// <summary>
        /// UniqueIds of elements already written in the current run; it is null outside
        /// MakeParsing, and ProcessElement then skips the duplicate check.
        /// </summary>
        private HashSet<string> _elementIdCache;
        /// <summary>
        /// Parameter names already written, or to be suppressed, for the element being processed;
        /// ProcessElement rebuilds it and CreateParametersNode empties it when it finishes.
        /// </summary>
        private HashSet<string> _paramNames;
        /// <summary>
        /// Target unit for level elevations and layer thicknesses, which the API returns in
        /// internal units.
        /// </summary>
        private DisplayUnitType _mmUnitType = DisplayUnitType.DUT_MILLIMETERS;

        /// <summary>
        /// Returns null when the user closes the estimate-number dialog without confirming. With
        /// forNormsExport the dialog is skipped, estimateNo is used as passed, and the flag later
        /// drops elements that have no norms left after ignored ones are filtered out.
        /// </summary>
        public XmlDocument ParseElementsToXml(ICollection<ElementId> selectedIds, Document revitDoc, bool forNormsExport = false, string estimateNo = null)
        {
            if (!forNormsExport)
            {
                // Gathers the distinct non-blank estimate numbers stored in the norms of the
                // selected elements, to prefill the dialog. An element whose norms lie only on its
                // sub-components has no norms entry of its own and gives no number.
                var estimateNos = SelectionModel.GetElementsNorms(revitDoc, selectedIds, true)
                    .Select(id => revitDoc.GetElement(id).GetNormsElement())
                    .Select(e => e?.EstimateNo)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .ToList();

                // The field is prefilled only when exactly one number is found. Example: {"12"}
                // prefills "12", while {"12","13"} or no numbers at all leave it empty.
                estimateNo = estimateNos.Count() == 1 ? estimateNos.First() : string.Empty;

                var estimateNoDialog = new EstimateNoDialog()
                {
                    EstimateNo = estimateNo
                };

                // ShowDialog returns bool?, so comparing with true treats both false and null as a
                // cancel.
                if (true == estimateNoDialog.ShowDialog())
                {
                    // Trimmed input; if it is left blank, no run-wide estimate parameter is
                    // written and each element's own number from its norms is used instead.
                    estimateNo = estimateNoDialog.EstimateNo.Trim();
                }
                else { return null; }
            }

            _estimateNo = estimateNo;
            return ParseElementsToXmlWithProgressDlg(selectedIds, revitDoc, forNormsExport);
        }

        /// <summary>
        /// ShowDialog blocks while the dialog is open, and the ContentRendered handler fills
        /// _resultXmlDoc meanwhile, so the field is read only after the dialog has returned.
        /// </summary>
        private XmlDocument ParseElementsToXmlWithProgressDlg(ICollection<ElementId> selectedIds, Document revitDoc, bool forNormsExport)
        {
            _elementIds = selectedIds;
            _revitDoc = revitDoc;
            _forNormsExport = forNormsExport;
            // Cleared so a document from an earlier run on this instance is never returned when
            // this run produces none.
            _resultXmlDoc = null;

            // One progress step per selected id to start with; MakeParsing adds ten steps for each
            // exported schedule.
            var progressDlg = new ProgressDialog
            {
                Title = "Экспорт элементов в XML-файл",
                CurrentProcess = "Начинаем экспорт...",
                StepCount = selectedIds.Count
            };

            // Subscribing before ShowDialog makes the export start only once the dialog window has
            // been drawn.
            progressDlg.ContentRendered += OnProgressAppeared;
            progressDlg.ShowDialog();

            return _resultXmlDoc;
        }

        /// <summary>
        /// Runs the export on the dialog's ContentRendered event; it throws when the sender is not
        /// a ProgressDialog, because progress and cancellation both go through it.
        /// </summary>
        void OnProgressAppeared(object sender, EventArgs e)
        {
            var prgDlg = sender as ProgressDialog;
            if (prgDlg == null)
                throw new Exception("Не удалось создать диалог прогресса!");

            _resultXmlDoc = MakeParsing(_elementIds, _revitDoc, _forNormsExport, prgDlg);
        }

        /// <summary>
        /// skipIgnoredLayers receives the forNormsExport flag. The progress dialog is optional:
        /// every progress call is guarded so the method also works without one.
        /// </summary>
        private XmlDocument MakeParsing(ICollection<ElementId> selectedIds, Document revitDoc, bool skipIgnoredLayers, ProgressDialog progressDialog = null)
        {
            var xDoc = XmlFileCreator.CreateXmlDocument(revitDoc);
            // Without the XML skeleton there is nothing to fill, so the dialog is finished as
            // failed and null is returned.
            if (xDoc == null) { progressDialog?.Finish(false); return null; }

            // The skeleton must have a Document root with an Elements child; all element nodes are
            // appended under Elements.
            var nodeDocument = xDoc.SelectSingleNode(_nodeDocumentName);
            var nodeElements = nodeDocument.SelectSingleNode(_nodeElementsName);

            int progressValue = 0;

            // A fresh set per run, so an element reached both as a selected item and as a group,
            // assembly or subcomponent member is written only once.
            _elementIdCache = new HashSet<string>();

            var schedulesForExport = new List<ViewSchedule>();
            // Schedules flagged for export in the document; ids that don't resolve to a
            // ViewSchedule are dropped.
            var specIds = revitDoc.GetSchedulesForExportIds();
            bool thereAreSpecs = specIds.Any();
            if (thereAreSpecs)
            {
                foreach (var id in specIds)
                {
                    var vs = revitDoc.GetElement(id) as ViewSchedule;
                    if (vs != null) { schedulesForExport.Add(vs); }
                }

                // Each schedule adds ten steps. Example: 50 selected ids and 2 schedules give a
                // StepCount of 70.
                if (progressDialog != null) { progressDialog.StepCount += schedulesForExport.Count() * 10; }
            }

            // Progress advances once per top-level element; members reached by recursion don't
            // move the bar.
            foreach (Element el in ArrangeElements(selectedIds, revitDoc))
            {
                ProcessElementRecursively(el, nodeElements, true, skipIgnoredLayers);

                if (progressDialog != null)
                {
                    // Post-increment reports the value before the step, so the first update shows
                    // 0 and the last shows the count minus one.
                    progressDialog.UpdateStatus("Экспорт элементов...", progressValue++);
                    if (progressDialog.ProcessCancelled)
                        break;
                }
            }

            // Released once elements are done, so later ProcessElement calls run without the
            // duplicate check.
            _elementIdCache = null;

            // Cancellation is checked after elements, after levels and after schedules; each check
            // finishes the dialog with false and discards the partial document.
            if (progressDialog?.ProcessCancelled == true)
            {
                progressDialog.Finish(false);
                return null;
            }

            // Moves the bar to the end of the element steps before levels are written.
            progressDialog?.UpdateStatus("Импорт уровней...", selectedIds.Count);

            //Adding levels
            var nodeLevels = nodeDocument.AddNode(_nodeLevelsName);
            // All levels in the document are exported, including levels that no selected element
            // uses.
            var levels = new FilteredElementCollector(revitDoc).OfClass(typeof(Level)).OfType<Level>();
            foreach (Level l in levels)
                CreateLevelXmlInfo(nodeLevels, l);

            if (progressDialog?.ProcessCancelled == true)
            {
                progressDialog.Finish(false);
                return null;
            }

            if (thereAreSpecs)
            {
                progressDialog?.UpdateStatus("Импорт спецификаций...", selectedIds.Count);
                // progressValue is passed by reference so the schedule exporter continues the
                // count the element loop left off at.
                SpecToXmlExporter.CreateSpecificationsSection(revitDoc, schedulesForExport, nodeDocument, ref progressValue, progressDialog);

                if (progressDialog?.ProcessCancelled == true)
                {
                    progressDialog.Finish(false);
                    return null;
                }
            }

            progressDialog?.Finish(true);
            return xDoc;
        }

        /// <summary>
        /// Выполняет сортировку элементов коллекции ElementList. 
        /// Элементы-группы ставятся в начало коллекции,
        /// группы без родителей становятся самыми первыми в коллекции.
        /// </summary>
        /// <param name="sourceCollection">ICollection<ElementId> элементов на обработку</param>
        /// <param name="revitDoc">Document</param>
        /// <returns>IEnumerable<Element/> отсортированная коллекция элементов</returns>
        private IEnumerable<Element> ArrangeElements(ICollection<ElementId> sourceCollection, Document revitDoc)
        {
            // Deferred LINQ query: the ids are resolved again each time the chain is enumerated.
            // Ids with no element give null, which falls into the plain list and is skipped later
            // by ProcessElementRecursively.
            var elemList = sourceCollection.Select(id => revitDoc.GetElement(id));

            var groups = elemList.Where(e => e is Group);
            // Except is a set operation, so it also drops duplicate elements from the remaining
            // list.
            elemList = elemList.Except(groups);
            // Groups that are not inside another group go first, then nested groups. Members are
            // then first written through their outermost container, and their later top-level
            // visits hit the UniqueId cache.
            var orphanGroups = groups.Where(e => e.GroupId == ElementId.InvalidElementId);
            groups = groups.Except(orphanGroups);

            var assemblies = elemList.Where(e => e is AssemblyInstance);
            elemList = elemList.Except(assemblies);

            // Final order: top-level groups, nested groups, assemblies, then everything else.
            // Example: a selection {wall W in group G, G} yields G, W; G writes W through
            // recursion and the later W is skipped.
            IEnumerable<Element> resultElements = orphanGroups.Concat(groups);
            resultElements = resultElements.Concat(assemblies);
            resultElements = resultElements.Concat(elemList);

            return resultElements;
        }

        /// <summary>
        /// Writes the element itself, then walks physical group members, physical assembly members,
        /// stacked-wall parts and family subcomponents. Group and assembly members are recursed
        /// with includeStackWalls false, so their stacked-wall parts are not expanded, while
        /// subcomponents are recursed with it true.
        /// </summary>
        private void ProcessElementRecursively(Element element, XmlNode nodeElements, bool includeStackWalls, bool skipIgnoredLayers)
        {
            if (element == null || nodeElements == null)
                return;

            // Deleted or otherwise invalid elements are skipped with no node written.
            if (!element.IsValidObject)
                return;

            ProcessElement(element, nodeElements, skipIgnoredLayers);

            // Exact type checks: only elements whose runtime type is exactly Group or
            // AssemblyInstance expand their members here.
            if (element.GetType() == typeof(Group))
            {
                foreach (var subElement in (element as Group).GetMemberIds().Select(mId => element.Document.GetElement(mId)).ToList())
                {
                    if (subElement.IsPhysicalElement())
                    {
                        ProcessElementRecursively(subElement, nodeElements, false, skipIgnoredLayers);
                    }
                }
            }

            if (element.GetType() == typeof(AssemblyInstance))
            {
                foreach (var subElement in (element as AssemblyInstance).GetMemberIds().Select(mId => element.Document.GetElement(mId)))
                {
                    if (subElement.IsPhysicalElement())
                    {
                        ProcessElementRecursively(subElement, nodeElements, false, skipIgnoredLayers);
                    }
                }
            }

            // Обработка составных стен
            if (includeStackWalls && element.GetType() == typeof(Wall))
            {
                var wall = element as Wall;
                if (wall.IsStackedWall)
                {
                    // Stacked-wall parts go through ProcessElement directly, so their own members
                    // and subcomponents are not walked.
                    foreach (var subElement in wall.GetStackedWallMemberIds().Select(mId => element.Document.GetElement(mId)).ToList())
                    {
                        ProcessElement(subElement, nodeElements, skipIgnoredLayers);
                    }
                }
            }

            if (element is FamilyInstance)
            {
                // Nested family subcomponents are recursed fully, with their own subcomponents
                // included, and each recursion still passes through the UniqueId cache.
                var subComponentIds = ((FamilyInstance)element).GetSubComponentIds();

                if (subComponentIds.Count > 0)
                    foreach (ElementId subElementId in subComponentIds)
                    {
                        var elem = element.Document.GetElement(subElementId);
                        ProcessElementRecursively(elem, nodeElements, true, skipIgnoredLayers);
                    }
            }
        }

        /// <summary>
        /// Returns the room of a family instance for the given phase, or null for other elements.
        /// It tries Room, then FromRoom, then ToRoom. Each is checked through the parameterless
        /// property first and only then read for the phase, so a slot that is null in that check is
        /// not tried for the phase. API exceptions are logged at debug level and also give null.
        /// </summary>
        static Room GetRoomFromElement(Element element, Phase phase)
        {
            var instance = element as FamilyInstance;
            if (instance == null)
                return null;

            Room room = null;
            try
            {
                if (instance.Room != null)
                    room = instance.get_Room(phase);
                else if (instance.FromRoom != null)
                    room = instance.get_FromRoom(phase);
                else if (instance.ToRoom != null)
                    room = instance.get_ToRoom(phase);
            }
            catch (System.Exception ex)
            {
                Logger.Debug($"Attempt to get room from {phase} failed with exception {ex.Message}");
            }

            return room;
        }

        /// <summary>
        /// Проверяет, относится ли данная категория к категориям, элементы которых игнорируются при загрузки в сметную прогрмму.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="checkDisabled">Флаг для проверки отключения категории из списка категорий для экспорта.</param>
        /// <returns></returns>
        public static bool IsLoadIgnoredCategory(Category category, bool checkDisabled = true)
        {
            var catBip = category.GetBuiltInCategory();
            return catBip == BuiltInCategory.OST_RoomSeparationLines ||
                catBip == BuiltInCategory.OST_MassForm ||
                (checkDisabled && category.IsDisabled());
        }

        /// <summary>
        /// Fills a new Parameters node in this order: special parameters, instance parameters, type
        /// parameters, then either host layer structure with painted-material quantities or the
        /// element's materials. A name is recorded only when a node is actually written, so
        /// instance values win over type values of the same name, and an instance parameter without
        /// a value lets the type's value through.
        /// </summary>
        private void CreateParametersNode(XmlNode elementNode, Element element)
        {
            if (element == null || element.Document == null)
                return;

            var paramsNode = elementNode.AddNode("Parameters");

            try
            {
                // Добавляем особые параметры: Помещения, 
                CreateSpecialParamNodes(element, paramsNode);

                // Создаем параметры экземпляра элемента
                foreach (Parameter par in element.Parameters)
                {
                    var def = par.Definition;

                    if (def != null && !_paramNames.Contains(def.Name) &&
                        CreateParameterXmlInfo(paramsNode, par, element.Document, false))
                    {
                        _paramNames.Add(def.Name);
                    }
                }

                // Добавляем параметры связанного типоразмера,
                // присутствующие в элементе только следующим образом
                var typeId = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
                if (typeId != null)
                {
                    var typeIdValue = typeId.AsElementId();
                    if (typeIdValue != ElementId.InvalidElementId)
                    {
                        var elType = element.Document.GetElement(typeIdValue);
                        if (elType != null)
                        {
                            foreach (Parameter par in elType.Parameters)
                            {
                                var def = par.Definition;

                                if (def != null && !_paramNames.Contains(def.Name) &&
                                    CreateParameterXmlInfo(paramsNode, par, element.Document, false))
                                {
                                    _paramNames.Add(def.Name);
                                }
                            }
                        }
                    }
                }

                // Данные об основе, к которой приклеен элемент
                var hostObject = element.GetHostObjAttributes();
                if (hostObject != null)
                {
                    // Name and Type are both set to the same structure label; FindLayersNode later
                    // finds this node by exactly that pair in order to attach user layer
                    // parameters.
                    var nodeParameter = paramsNode.AddNode("Parameter");
                    nodeParameter.AddAttribute("Name", "Структура");
                    nodeParameter.AddAttribute("Type", "Структура");

                    CreateLayersStructureXmlInfo(nodeParameter, hostObject, element);

                    // Проверяем, есть ли у основы покрытия, они имеют отдельный состав
                    var paintedMaterials = element.GetPaintedMaterials();
                    foreach (var material in paintedMaterials)
                    {
                        CreateMaterialQuantityParams(paramsNode, element, material);
                    }
                }

                else
                {
                    // Elements without a layer structure list their materials directly, and only
                    // when the CanContainsMaterials extension allows it.
                    if (element.CanContainsMaterials())
                    {
                        TryRetrieveMaterialsFromElement(element, paramsNode);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorException("CreateParametersNode", ex);
                // The exception is logged and rethrown; the finally block still empties the name
                // set first.
                throw;
            }
            finally
            {
                // Emptied after each element's parameters; ProcessElement builds a new set with
                // the suppressed names for the next element.
                if (_paramNames != null && _paramNames.Any())
                {
                    _paramNames.Clear();
                }
            }
        }

        /// <summary>
        /// Lists regular materials first, then paint materials, sharing one counter so names keep
        /// counting. Example: two regular and one paint material give Материал 1, 2 and 3. An
        /// InvalidOperationException from the API is logged and gives false, and nodes already
        /// added stay.
        /// </summary>
        private bool TryRetrieveMaterialsFromElement(Element element, XmlNode paramsNode)
        {
            try
            {
                ICollection<ElementId> materialIds = element.GetMaterialIds(false);
                int counter = 1;
                foreach (ElementId materialId in materialIds)
                {
                    var material = (element.Document.GetElement(materialId)) as Material;
                    if (material != null)
                    {
                        ProcessElementMaterial(paramsNode, element, material, ref counter);
                    }
                }

                var paintMaterialIds = element.GetMaterialIds(true);
                foreach (ElementId materialId in paintMaterialIds)
                {
                    var material = element.Document.GetElement(materialId) as Material;
                    if (material != null)
                    {
                        ProcessElementMaterial(paramsNode, element, material, ref counter);
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                Logger.ErrorException("CreateParametersNode", "Не удалось получить материалы из элемента " + element.Name, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Парсит параметры экземпляра и типоразмера, для которых есть значение
        /// и создает в <paramref name="paramsNode"/> узлы с информацией
        /// </summary>
        /// <param name="paramsNode">Узел XML, в который добавляются узлы с информацией о параметрах</param>
        /// <param name="element">Исходный элемент Revit, параметры которого обрабатываются</param>
        /// <param name="material">Материал элемента</param>
        /// <param name="materialsCounter">Значение счетчика для установки имени параметра материала</param>
        private void ProcessElementMaterial(XmlNode paramsNode, Element element, Material material, ref int materialsCounter)
        {
            var materialNode = paramsNode.AddNode("Parameter");
            // Post-increment uses the current number for this node and advances the caller's
            // counter for the next material.
            materialNode.AddAttribute("Name", $"Материал {materialsCounter++}");

            materialNode.AddAttribute("Type", nameof(ParameterType.Material));
            materialNode.AddAttribute("Value", material.Name);
            materialNode.AddAttribute("Unit", string.Empty);

            // Material properties go under this material node as Property children, while its
            // quantities are added to paramsNode as sibling Parameter nodes.
            ParseMaterialParameters(materialNode, element, material);
            CreateMaterialQuantityParams(paramsNode, element, material);
        }

        /// <summary>
        /// Создает XML узлы свойств элемента, которые не определены в терминах Revit
        /// </summary>
        /// <param name="element">Элемент Revit, свойства которого добавляются</param>
        /// <param name="paramsNode">Сборный XML узел со свойствами элемента.</param>
        private void CreateSpecialParamNodes(Element element, XmlNode paramsNode)
        {
            // Для каждой из фаз проекта добавляем информацию о помещении,
            // к которому привязан элемент

            foreach (Phase phase in element.Document.Phases)
            {
                // One room parameter per phase in which a room is found, named by appending the
                // phase name, for example "Помещение_" followed by the phase name.
                var room = GetRoomFromElement(element, phase);
                if (room != null)
                {
                    var roomNode = paramsNode.AddNode("Parameter");
                    var roomNodeName = "Помещение_" + phase.Name;
                    // Recording the generated name blocks an instance or type parameter of the
                    // same name from being written later for this element.
                    _paramNames.Add(roomNodeName);
                    roomNode.AddAttribute("Name", "Помещение_" + phase.Name);
                    roomNode.AddAttribute("Value", room.Name);
                    roomNode.AddAttribute("Unit", string.Empty);
                }
            }

            // Добавление параметра фазы возведения
            var hostPhaseCreatedParam = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
            if (hostPhaseCreatedParam != null)
            {
                var phase = hostPhaseCreatedParam.AsElementId();
                if (phase != ElementId.InvalidElementId)
                {
                    var phaseType = element.Document.GetElement(phase);
                    var phaseCreatedNode = paramsNode.AddNode("Parameter");
                    var phaseCreatedNodeName = hostPhaseCreatedParam.Definition?.Name;
                    if (string.IsNullOrEmpty(phaseCreatedNodeName))
                    {
                        phaseCreatedNodeName = "Стадия возведения";
                    }
                    _paramNames.Add(phaseCreatedNodeName);
                    phaseCreatedNode.AddAttribute("Name", phaseCreatedNodeName);
                    phaseCreatedNode.AddAttribute("Type", nameof(ParameterType.Text));
                    phaseCreatedNode.AddAttribute("Value", phaseType.Name);
                    phaseCreatedNode.AddAttribute("Unit", string.Empty);
                }
            }

            // Добавление параметра фазы сноса
            var hostPhaseDemolishedParam = element.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            if (hostPhaseDemolishedParam != null)
            {
                var phase = hostPhaseDemolishedParam.AsElementId();
                if (phase != ElementId.InvalidElementId)
                {
                    var phaseType = element.Document.GetElement(phase);
                    var phaseDemolishedNode = paramsNode.AddNode("Parameter");
                    var phaseDemolishedNodeName = hostPhaseDemolishedParam.Definition?.Name;
                    if (string.IsNullOrEmpty(phaseDemolishedNodeName))
                    {
                        phaseDemolishedNodeName = "Стадия сноса";
                    }
                    _paramNames.Add(phaseDemolishedNodeName);
                    phaseDemolishedNode.AddAttribute("Name", phaseDemolishedNodeName);
                    phaseDemolishedNode.AddAttribute("Type", nameof(ParameterType.Text));
                    phaseDemolishedNode.AddAttribute("Value", phaseType.Name);
                    phaseDemolishedNode.AddAttribute("Unit", string.Empty);
                }
            }

            // Добавление параметра категории основы
            var ssIntParam = element.get_Parameter(BuiltInParameter.SUBSELECT_SELECT_INT);
            if (ssIntParam != null)
            {
                var ssIntParamNode = paramsNode.AddNode("Parameter");
                var ssIntParamNodeName = ssIntParam.Definition?.Name;
                if (string.IsNullOrEmpty(ssIntParamNodeName))
                {
                    ssIntParamNodeName = "Категория основы";
                }
                _paramNames.Add(ssIntParamNodeName);
                ssIntParamNode.AddAttribute("Name", ssIntParamNodeName);
                ssIntParamNode.AddAttribute("Type", nameof(ParameterType.Text));
                ssIntParamNode.AddAttribute("Value", ssIntParam.AsValueString());
                ssIntParamNode.AddAttribute("Unit", string.Empty);
            }
        }

        /// <summary>
        /// Writes one Parameter (or Property for materials) node and returns true only when a
        /// non-empty value was produced. For material-type parameters it still returns true when
        /// the node was removed because no material was found, so the name still counts as used.
        /// </summary>
        private bool CreateParameterXmlInfo(XmlNode parentNode, Parameter par, Document document, bool isMaterial)
        {
            if (par == null || document == null || !par.HasValue)
                return false;

            var parDef = par.Definition;
            var parName = parDef.Name;
            if (string.IsNullOrEmpty(parName))
                return false;

            var parType = parDef.ParameterType;
            // Parameters of Invalid type are kept only when they store an ElementId; image
            // parameters are always skipped.
            if ((parType == ParameterType.Invalid && par.StorageType != StorageType.ElementId)
                || parType == ParameterType.Image)
                return false; // Два типа параметров пропускаем, т.к. они не нужны

            var res = false;
            try
            {
                // добавляем параметры свойства узла
                string strVal = string.Empty;
                string unitName = string.Empty;
                switch (par.StorageType)
                {
                    case StorageType.Double:
                        var doubleVal = par.AsDouble();
                        // A value of exactly zero leaves strVal empty, so zero-valued numeric
                        // parameters produce no node at all.
                        if (Math.Abs(doubleVal) > 0)
                        {
                            if (par.HasDisplayUnitType())
                            {
                                var displayUnitType = par.DisplayUnitType;
                                // Converts from internal units to the parameter's display unit and
                                // formats the number with the current culture.
                                strVal = ConvertParameterValueToStringInDisplayUnits(doubleVal, displayUnitType);
                                unitName = UnitTypeConverter.ConvertUnitTypeToString(displayUnitType);
                                // When the converter has no name for the unit, the unit is taken
                                // from the display string after its first space. Example: "2500
                                // mm" gives "mm".
                                if (string.IsNullOrEmpty(unitName))
                                {
                                    var valStr = par.AsValueString();
                                    var spaceInd = valStr.IndexOf(" ");
                                    if (spaceInd >= 0)
                                    {
                                        unitName = valStr.Substring(spaceInd + 1);
                                    }
                                }
                            }
                            else
                            {
                                strVal = doubleVal.ToString();
                            }
                        }
                        break;
                    case StorageType.ElementId:
                        // ElementId parameters are written as their display string rather than the
                        // raw id.
                        strVal = par.AsValueString();
                        break;
                    case StorageType.Integer:
                        // Yes/No parameters become "True" or "False"; any non-zero integer counts
                        // as True.
                        if (ParameterType.YesNo == parType)
                        {
                            if (par.AsInteger() == 0)
                                strVal = "False";
                            else
                                strVal = "True";
                        }
                        else
                        {
                            strVal = par.AsInteger().ToString();
                        }

                        break;
                    case StorageType.String:
                        strVal = par.AsString();
                        break;
                }

                if (!string.IsNullOrEmpty(strVal))
                {
                    // Получил значение из параметра
                    var paramNode = parentNode.AddNode(isMaterial? "Property" : "Parameter");
                    paramNode.AddAttribute("Name", parName);
                    paramNode.AddAttribute("Type", parType);
                    paramNode.AddAttribute("Value", strVal);
                    paramNode.AddAttribute("Unit", unitName);
                    // Material parameters also get the material's properties and quantities; when
                    // no material resolves, the node just created is removed again.
                    if (parType == ParameterType.Material)
                    {
                        var succeeded = CreateMaterialParamsXmlNode(paramNode, par, document);
                        if (!succeeded)
                        {
                            parentNode.RemoveChild(paramNode);
                        }
                    }

                    res = true;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the parameter's name, type and id, and false is
                // returned so the name stays unrecorded.
                Logger.ErrorException("XmlDocumentCreator.CreateParameterXmlInfo", $"Исключение при обработке параметра: Name - {parName}\n Type - {parType}\n Id - {par.Id}", ex);
                res = false;
            }

            return res;
        }

        private void ProcessElement(Element element, XmlNode nodeElements, bool skipIgnoredLayers)
        {
            // An element is marked as seen before the category checks, so elements skipped for
            // having no category or an ignored category are not retried in the same run.
            if (_elementIdCache?.Contains(element.UniqueId) == true)
                return;

            _elementIdCache?.Add(element.UniqueId);

            var category = element.Category;
            if (category == null)
            {
                Logger.Info("XmlDocumentCreator.ProcessElement", $"Элемент с Id {element.Id} не имеет категории. Элемент пропущен.");
                return;
            }

            if (IsLoadIgnoredCategory(category))
            {
                Logger.Info("XmlDocumentCreator.ProcessElement", $"Элемент с Id {element.Id} принадлежит к одной из игнорируемых категорий. Элемент пропущен.");
                return;
            }

            // Создаем узел элемента
            var elNode = nodeElements.AddNode(_nodeElementName);

            var catName = category.FullName();

            elNode.AddAttribute("CategoryName", catName);

            var catId = category.GetBuiltInCategory();
            elNode.AddAttribute("CategoryId", catId.ToString());

            var famName = element.GetFamilyName();

            elNode.AddAttribute("FamilyName", famName);

            var typeName = element.GetTypeName();

            elNode.AddAttribute("TypeName", typeName);

            elNode.AddAttribute(_attElemId, element.UniqueId);

            // Level id comes from the GetLevelIdEx extension and is written as given, with no
            // conversion here.
            var levelId = element.GetLevelIdEx();
            elNode.AddAttribute(_attLevelId, levelId);

            string superCompId = string.Empty;
            string parentType = string.Empty;
            var fi = element as FamilyInstance;
            if (fi != null)
            {
                // Parent priority: super component, then group, then assembly. ParentType stays
                // empty for a super component. Example: a nested family inside a group reports its
                // host family and an empty ParentType.
                superCompId = fi.SuperComponent?.UniqueId ?? string.Empty;
            }

            if (string.IsNullOrEmpty(superCompId))
            {
                if (element.GroupId != ElementId.InvalidElementId)
                {
                    var groupElement = element.Document.GetElement(element.GroupId);
                    superCompId = groupElement?.UniqueId ?? string.Empty;
                    parentType = "Group";
                }
                else if (element.AssemblyInstanceId != ElementId.InvalidElementId)
                {
                    var assemblyInstanceElement = element.Document.GetElement(element.AssemblyInstanceId);
                    superCompId = assemblyInstanceElement?.UniqueId ?? string.Empty;
                    parentType = "Assembly";
                }
            }

            elNode.AddAttribute("ParentId", superCompId);
            elNode.AddAttribute("ParentType", parentType);

            // Each element starts with a new suppression set: the type comments, type mark and
            // instance comments labels, as returned by LabelUtils in Revit's current language, are
            // never exported.
            _paramNames = new HashSet<string>()
                {
                    LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS),
                    LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_TYPE_MARK),
                    LabelUtils.GetLabelFor(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
                };

            // Parameters the category disables are suppressed too, so they never appear in the
            // element's Parameters.
            if (category.HasDisabledParameters())
            {
                foreach (var param in category.GetDisabledParameters())
                {
                    _paramNames.Add(param);
                }
            }

            CreateParametersNode(elNode, element);

            // Added after CreateParametersNode because it appends to the Parameters node created
            // there.
            if (!string.IsNullOrWhiteSpace(_estimateNo))
            {
                CreateEstimateNoParameterNode(_estimateNo, elNode);
            }

            var normsElement = element.GetNormsElement();
            if (normsElement != null)
            {
                // The colour value is written only when non-zero.
                if (normsElement.Colors != 0)
                {
                    elNode.AddAttribute("Colors", normsElement.Colors);
                }

                var normsAdded = CreateNormNodes(normsElement, elNode, skipIgnoredLayers);
                // In norms export mode an element is removed when it has neither non-ignored norms
                // nor user parameters. Example: a wall whose only norm is marked ignored
                // disappears from the output.
                if (skipIgnoredLayers && !normsAdded)
                {
                    nodeElements.RemoveChild(elNode);
                }

            }
        }

        /// <summary>
        /// Converts from internal units to the requested unit and formats with the current culture.
        /// </summary>
        private string ConvertParameterValueToStringInDisplayUnits(double val, DisplayUnitType unitType)
        {
            return UnitUtils.ConvertFromInternalUnits(val, unitType).ToString();
        }

        /// <summary>
        /// Writes a level's id, name and elevation in millimetres; the Unit attribute is a fixed
        /// millimetre label.
        /// </summary>
        private void CreateLevelXmlInfo(XmlNode parentNode, Level elemLevel)
        {
            if (parentNode == null || elemLevel == null)
                return;

            XmlNode levelNode = parentNode.AddNode("Level");
            levelNode.AddAttribute(_attElemId, elemLevel.Id);
            levelNode.AddAttribute("Name", elemLevel.Name);
            levelNode.AddAttribute("Height", ConvertParameterValueToStringInDisplayUnits(elemLevel.Elevation, _mmUnitType));
            levelNode.AddAttribute("Unit", "мм");
        }

        /// <summary>
        /// Adds one Layer node per compound layer with its id, function, optional thickness and
        /// material properties. Material quantities go to parentNode.ParentNode, the element's
        /// Parameters node, because parentNode is the structure parameter. Layers sharing a
        /// material add their quantities once because the name set blocks repeats.
        /// </summary>
        private void CreateLayersStructureXmlInfo(XmlNode parentNode, HostObjAttributes compoundHolder, Element hostElement)
        {
            var cs = compoundHolder.GetCompoundStructure();
            if (cs == null)
                return;

            var doc = hostElement.Document;
            var disabledParameters = hostElement.Category.GetDisabledParameters();
            const string thicknessParamName = "Толщина";
            // Thickness is written unless the category disables a parameter with this exact name.
            var createThickness = !disabledParameters.Contains(thicknessParamName);

            foreach (var layer in cs.GetLayers())
            {
                var layerNode = parentNode.AddNode("Layer");
                // LayerId is the key FindLayerNode uses to attach user layer parameters from the
                // norms.
                layerNode.AddAttribute("LayerId", layer.LayerId);
                layerNode.AddAttribute("Function", layer.Function);

                if (createThickness)
                {
                    var paramNode = layerNode.AddNode("Property");
                    paramNode.AddAttribute("Name", thicknessParamName);
                    paramNode.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(layer.Width, _mmUnitType));
                    paramNode.AddAttribute("Type", ParameterType.Length);
                    paramNode.AddAttribute("Unit", UnitTypeConverter.ConvertUnitTypeToString(_mmUnitType));
                }

                // A layer without its own material falls back to the material the host type
                // returns for that layer function; layers with neither get no material data.
                var material = doc.GetElement(layer.MaterialId) as Material;
                if (material == null)
                {
                    material = compoundHolder.GetMaterial(layer.Function);
                }
                if (material != null)
                {
                    layerNode.AddAttribute("MaterialName", material.Name);
                    ParseMaterialParameters(layerNode, hostElement, material);
                    CreateMaterialQuantityParams(parentNode.ParentNode, hostElement, material);
                }
            }
        }

        /// <summary>
        /// Пытается получить строку, в которой записан id
        /// обьекта Material
        /// и дает команду записать информацию о нем
        /// </summary>
        /// <param name="materialNode">Узел XML, в который будет происходить запись информации</param>
        /// <param name="par">Параметр, взятый из Revit</param>
        /// <returns>Успешность добавления узла</returns>
        private bool CreateMaterialParamsXmlNode(XmlNode materialNode, Parameter par, Document document)
        {
            // When the parameter holds no material, the element category's material is used and
            // its name is added as Value; with no category material, false makes the caller remove
            // the node.
            if (materialNode == null || par == null || document == null)
                return false;
            var matElementId = par.AsElementId();
            var material = document.GetElement(matElementId) as Material;
            if (material == null)
            {
                var category = par.Element.Category;
                if (category.Material != null)
                {
                    material = category.Material;
                    materialNode.AddAttribute("Value", material.Name);
                }
                else
                    return false;
            }

            ParseMaterialParameters(materialNode, par.Element, material);

            // Quantities go to the material node's parent, the element's Parameters node, next to
            // the material parameter.
            CreateMaterialQuantityParams(materialNode.ParentNode, par.Element, material);

            return true;
        }

        /// <summary>
        /// Adds each material parameter with a value as a Property node under materialNode,
        /// skipping the material name and the parameters the host category disables. This local
        /// list is separate from _paramNames and also prevents duplicate names within one material.
        /// </summary>
        private void ParseMaterialParameters(XmlNode materialNode, Element hostElement, Material materialElement)
        {
            var doc = materialElement.Document;
            var skipParams = new List<string>() { LabelUtils.GetLabelFor(BuiltInParameter.MATERIAL_NAME) };
            skipParams.AddRange(hostElement.Category.GetDisabledParameters());

            foreach (Parameter p in materialElement.Parameters)
            {
                var def = p.Definition;
                if (!skipParams.Contains(def.Name) &&
                    CreateParameterXmlInfo(materialNode, p, doc, true))
                {
                    skipParams.Add(def.Name);
                }
            }
        }

        /// <summary>
        /// Adds volume, area and painted-surface area parameters for a material on the host
        /// element, in cubic and square metres. Zero or negative amounts are skipped, and names are
        /// keyed by material name, so each quantity appears once per element. Example: material
        /// "Brick" with a volume gives "Brick.Объем_материала".
        /// </summary>
        private void CreateMaterialQuantityParams(XmlNode elementNode, Element hostElement, Material materialElement)
        {
            const DisplayUnitType areaDut = DisplayUnitType.DUT_SQUARE_METERS;
            const DisplayUnitType volumeDut = DisplayUnitType.DUT_CUBIC_METERS;
            // Volume and area come from the element's material quantities in internal units and
            // are converted by ConvertParameterValueToStringInDisplayUnits.
            var volume = hostElement.GetMaterialVolume(materialElement.Id);
            if (volume > 0.0)
            {
                var paramName = $"{materialElement.Name}.Объем_материала";
                if (!_paramNames.Contains(paramName))
                {
                    var volumeParamNode = elementNode.AddNode("Parameter");
                    volumeParamNode.AddAttribute("Name", paramName);
                    volumeParamNode.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(volume, volumeDut));
                    volumeParamNode.AddAttribute("Type", ParameterType.Volume);
                    volumeParamNode.AddAttribute("Unit", UnitTypeConverter.ConvertUnitTypeToString(volumeDut));

                    _paramNames.Add(paramName);
                }
            }

            var area = hostElement.GetMaterialArea(materialElement.Id, false);
            if (area > 0.0)
            {
                var paramName = $"{materialElement.Name}.Площадь_материала";
                if (!_paramNames.Contains(paramName))
                {
                    var areaParamNode = elementNode.AddNode("Parameter");
                    areaParamNode.AddAttribute("Name", paramName);
                    areaParamNode.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(area, areaDut));
                    areaParamNode.AddAttribute("Type", ParameterType.Area);
                    areaParamNode.AddAttribute("Unit", UnitTypeConverter.ConvertUnitTypeToString(areaDut));

                    _paramNames.Add(paramName);
                }
            }

            // The true flag asks for painted area, which is written under a name separate from the
            // plain material area.
            var paintArea = hostElement.GetMaterialArea(materialElement.Id, true);
            if (paintArea > 0.0)
            {
                var paramName = $"{materialElement.Name}.Площадь_поверхности_материала";
                if (!_paramNames.Contains(paramName))
                {
                    var areaParamNode = elementNode.AddNode("Parameter");
                    areaParamNode.AddAttribute("Name", paramName);
                    areaParamNode.AddAttribute("Value", ConvertParameterValueToStringInDisplayUnits(paintArea, areaDut));
                    areaParamNode.AddAttribute("Type", ParameterType.Area);
                    areaParamNode.AddAttribute("Unit", UnitTypeConverter.ConvertUnitTypeToString(areaDut));

                    _paramNames.Add(paramName);
                }
            }
        }

        /// <summary>Создает XML-узлы нормативов и их параметров и добавляет их как поддерево переданному узлу.</summary>
        /// <param name="normsElement">Нормативный элемент.</param>
        /// <param name="elementNode">XML-узел, в который будут добавлены узлы нормативах.</param>
        /// <param name="skipIgnoredLayers">Пропускать ли игнорируемые категории.</param>
        /// <returns>false - если переданный элемент не имеет нормативов.</returns>
        private bool CreateNormNodes(NormsElement normsElement, XmlNode elementNode, bool skipIgnoredLayers)
        {
            if (elementNode == null || normsElement == null)
                return false;

            var norms = normsElement.Norms;

            // In norms export mode, norms flagged as ignored are dropped before the empty check
            // and before writing.
            if (skipIgnoredLayers)
                norms = normsElement.Norms.Where(n => !n.IsIgnoredElement).ToList();

            // Returning false before anything is added leaves the element node untouched, so
            // ProcessElement can remove it whole.
            if (norms.Count == 0 && !normsElement.HasUserParams)
                return false;

            // The first export of a newly added norms element only clears its flag; later exports
            // mark the element with Updated only when IsUpdated is set. The flag change is made on
            // the norms model object itself.
            if (normsElement.IsNewlyAdded)
                normsElement.IsNewlyAdded = false;
            else if (normsElement.IsUpdated)
                elementNode.AddAttribute("Updated", 1);

            var normsNode = elementNode.AddNode("Norms");

            foreach (NormModel norm in norms)
            {
                var normNode = normsNode.AddNode("Norm");

                // A negative LayerId means the norm is not tied to a layer, so the attribute is
                // omitted.
                if (norm.LayerId >= 0)
                {
                    normNode.AddAttribute("LayerId", norm.LayerId);
                }

                normNode.AddAttribute("Code", norm.Code);
                normNode.AddAttribute("Name", norm.Name);
                normNode.AddAttribute("Number", norm.Number);
                normNode.AddAttribute("NormType", norm.NormType);
                normNode.AddAttribute("Unit", norm.NormUnit);
                normNode.AddAttribute("Formula", norm.Formula);
                normNode.AddAttribute("FormulaNrm", norm.FormulaNrm);
                normNode.AddAttribute("Volume", norm.Value);

                // Prices are written only when positive and rounded to two decimals. Example:
                // 12.3456 becomes 12.35.
                if (norm.Price > 0.0)
                {
                    normNode.AddAttribute("Price", Math.Round(norm.Price, 2));
                }

                if (!string.IsNullOrEmpty(norm.SectionId))
                {
                    normNode.AddAttribute("SectionId", norm.SectionId);
                }

                if (!string.IsNullOrEmpty(norm.SectionNum))
                {
                    normNode.AddAttribute("SectionNum", norm.SectionNum);
                }

                if (norm.Costs != null)
                {
                    AddCostsInfoToXmlNode(norm.Costs, normNode);
                }

                if (norm.HasCorrection)
                {
                    var correctionsNode = normNode.AddNode("Corrections");

                    foreach (NormCorrection correction in norm.Corrections)
                    {
                        var corrNode = correctionsNode.AddNode("Correction");

                        corrNode.AddAttribute("Code", correction.Code);
                        corrNode.AddAttribute("Name", correction.Name);
                        corrNode.AddAttribute("Reason", correction.Reason);

                        // Coefficients equal to 1 after rounding to six decimals are omitted.
                        // Example: 1.0000004 is left out and 1.15 is written.
                        if (Math.Round(correction.Salary, 6) != 1.0)
                            corrNode.AddAttribute("Salary", correction.Salary);

                        if (Math.Round(correction.Machine, 6) != 1.0)
                            corrNode.AddAttribute("Machine", correction.Machine);

                        if (Math.Round(correction.Machinist, 6) != 1.0)
                            corrNode.AddAttribute("Machinist", correction.Machinist);

                        if (Math.Round(correction.Material, 6) != 1.0)
                            corrNode.AddAttribute("Material", correction.Material);

                        if (Math.Round(correction.Labor, 6) != 1.0)
                            corrNode.AddAttribute("Labor", correction.Labor);

                        if (Math.Round(correction.LaborMachinist, 6) != 1.0)
                            corrNode.AddAttribute("LaborMachinist", correction.LaborMachinist);
                    }
                }

                if (norm.HasResources)
                {
                    var resourcesNode = normNode.AddNode("Resources");

                    foreach (NormResource resource in norm.Resources)
                    {
                        var resourceNode = resourcesNode.AddNode("Resource");

                        resourceNode.AddAttribute("Code", resource.Code);
                        resourceNode.AddAttribute("Basecode", resource.BaseCode);
                        resourceNode.AddAttribute("Name", resource.Name);
                        resourceNode.AddAttribute("Unit", resource.ResourceUnit);
                        resourceNode.AddAttribute("Norm", resource.ResourceNorm);
                        resourceNode.AddAttribute("Formula", resource.Formula);
                        resourceNode.AddAttribute("Fnorm", resource.FNorm);
                        resourceNode.AddAttribute("Type", resource.ResourceType);
                        
                        if (resource.Price > 0.0)
                        {
                            resourceNode.AddAttribute("Price", Math.Round(resource.Price, 2));
                        }

                        if (resource.Costs != null)
                        {
                            AddCostsInfoToXmlNode(resource.Costs, resourceNode);
                        }

                        // NoCorrect appears only when non-zero.
                        if (resource.NoCorrect != 0)
                            resourceNode.AddAttribute("NoCorrect", resource.NoCorrect);
                    }
                }
            }

            // User parameters from the norms are appended to the Parameters node
            // CreateParametersNode built, each tagged with User=1.
            var parameters = elementNode.FindChildNodeByName("Parameters");

            if (normsElement.Params.Count > 0)
            {
                foreach (NormsParameter param in normsElement.Params)
                {
                    var paramNode = parameters.AddNode("Parameter");
                    paramNode.AddAttribute("Name", param.Name);
                    paramNode.AddAttribute("Type", param.NormUnitType);
                    paramNode.AddAttribute("Value", param.Value);
                    paramNode.AddAttribute("Unit", param.NormUnit);
                    paramNode.AddAttribute("User", 1);
                }
            }

            if (normsElement.StringParams.Count > 0)
            {
                foreach(var param in normsElement.StringParams)
                {
                    var strParamNode = parameters.AddNode("Parameter");
                    strParamNode.AddAttribute("Name", param.Name);
                    strParamNode.AddAttribute("Type", nameof(ParameterType.Text));
                    strParamNode.AddAttribute("Value", param.Value);
                    strParamNode.AddAttribute("Unit", string.Empty);
                    strParamNode.AddAttribute("User", 1);
                }
            }

            // The element's own estimate number is used only when no run-wide number was set, so
            // the run-wide number written in ProcessElement is never duplicated here.
            if (string.IsNullOrWhiteSpace(_estimateNo) && !string.IsNullOrWhiteSpace(normsElement.EstimateNo))
            {
                CreateEstimateNoParameterNode(normsElement.EstimateNo, elementNode);
            }

            // User layer parameters are attached to the matching Layer nodes under the structure
            // parameter; layers with no parameters, or with no matching node, are skipped
            // silently.
            if (normsElement.Layers.Count > 0)
            {
                var layers = FindLayersNode(parameters);
                foreach (NormsElementLayer layer in normsElement.Layers)
                {
                    if (layer.Params.Count == 0)
                        continue;

                    var layerNode = FindLayerNode(layers, layer.LayerId);
                    if (layerNode != null)
                    {
                        foreach (NormsParameter param in layer.Params)
                        {
                            var paramNode = layerNode.AddNode("Property");
                            paramNode.AddAttribute("Name", param.Name);
                            paramNode.AddAttribute("Value", param.Value);
                            paramNode.AddAttribute("Type", param.NormUnitType);
                            paramNode.AddAttribute("Unit", param.NormUnit);
                            paramNode.AddAttribute("User", 1);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the estimate number as a text user parameter under the element's Parameters node; a
        /// blank number writes nothing.
        /// </summary>
        private static void CreateEstimateNoParameterNode(string estimateNo, XmlNode elementNode)
        {
            if (string.IsNullOrWhiteSpace(estimateNo))
            {
                return;
            }

            var parameters = elementNode.FindChildNodeByName("Parameters");

            if (!string.IsNullOrWhiteSpace(estimateNo))
            {
                var paramNode = parameters.AddNode("Parameter");
                paramNode.AddAttribute("Name", "Смета №");
                paramNode.AddAttribute("Type", nameof(ParameterType.Text));
                paramNode.AddAttribute("Value", estimateNo);
                paramNode.AddAttribute("Unit", string.Empty);
                paramNode.AddAttribute("User", 1);
            }
        }

        /// <summary>
        /// Writes each cost component rounded to two decimals, omitting components that are zero or
        /// negative.
        /// </summary>
        private static void AddCostsInfoToXmlNode(CostInfo costs, XmlNode xmlNode)
        {
            if (costs.Direct > 0.0)
            {
                xmlNode.AddAttribute("CostDirect", Math.Round(costs.Direct, 2));
            }

            if (costs.Salary > 0.0)
            {
                xmlNode.AddAttribute("CostSalary", Math.Round(costs.Salary, 2));
            }

            if (costs.Machine > 0.0)
            {
                xmlNode.AddAttribute("CostMachine", Math.Round(costs.Machine, 2));
            }

            if (costs.Machinist > 0.0)
            {
                xmlNode.AddAttribute("CostMachinist", Math.Round(costs.Machinist, 2));
            }

            if (costs.Material > 0.0)
            {
                xmlNode.AddAttribute("CostMaterial", Math.Round(costs.Material, 2));
            }
        }

        /// <summary>
        /// Returns the first child element whose Name and Type attributes both equal the structure
        /// label created in CreateParametersNode, or null when the element has no layer structure.
        /// </summary>
        private XmlNode FindLayersNode(XmlNode paramsNode)
        {
            if (paramsNode == null)
                return null;

            foreach (XmlNode node in paramsNode.ChildNodes)
            {
                string name, type;
                if ((node.NodeType == XmlNodeType.Element)
                  && XmlExtensions.TryGetAttributeValue(node, "Name", out name)
                  && XmlExtensions.TryGetAttributeValue(node, "Type", out type)
                  && string.Compare(name, type) == 0
                  && name == "Структура")
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first child element whose LayerId attribute reads as the given integer, or
        /// null; nodes without a readable id are passed over.
        /// </summary>
        private XmlNode FindLayerNode(XmlNode layersNode, int id)
        {
            if (layersNode == null)
                return null;

            foreach (XmlNode node in layersNode)
            {
                int layerId;
                if ((node.NodeType == XmlNodeType.Element)
                  && XmlExtensions.TryGetAttributeValue(node, "LayerId", out layerId)
                  && layerId == id)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes one fixed sample norm with a formula parameter range and a resource node. The
        /// loop runs once, for i equal to 0, so Number is 1.
        /// </summary>
        private void CreateTestNormsNode(XmlNode elementNode)
        {
            var normsNode = elementNode.AddNode("Norms");

            for (int i = 0; i < 1; ++i)
            {
                var normNode = normsNode.AddNode("Norm");

                normNode.AddAttribute("Number", i + 1);
                normNode.AddAttribute("LayerId", 0);
                normNode.AddAttribute("Code", "0101010-22-78");
                normNode.AddAttribute("Name", "Возведение стен");
                normNode.AddAttribute("NormType", "ФЕР строительство");
                normNode.AddAttribute("Unit", "1000 м3");
                normNode.AddAttribute("Formula", "Площадь*Толщина/1000");

                var formulaParameters = normNode.AddNode("FormulaParameters");
                formulaParameters.AddAttribute("Name", "Ширина");
                formulaParameters.AddAttribute("MinValue", 5);
                formulaParameters.AddAttribute("MaxValue", 10);

                var resourcesNode = normNode.AddNode("Resources");
                resourcesNode.AddAttribute("Code", "102-002");
                resourcesNode.AddAttribute("BaseCode", "103-9003");
                resourcesNode.AddAttribute("Name", "Раствор");
                resourcesNode.AddAttribute("Unit", "м3");
                resourcesNode.AddAttribute("Norm1", 2.5);
            }
        }
    }
}
