/*
 * Reads an exchange document (a root Document node holding an Elements list) and stores what it
 * describes on the matching Revit elements as extensible-storage entries. LoadNormsFromXml copies
 * document-level attributes and the Sections XML to the Revit document. It then runs
 * ProcessNormsLoading either directly or, above 100 element nodes, from the ContentRendered
 * handler of a modal ProgressDialog, with arguments and result passed through instance fields.
 * Parsing first splits element nodes into standalone nodes and clusters of nested family
 * instances, then builds NormsElement objects. In update mode, comparison passes flag changed
 * elements before saving, and all element edits share one transaction that rolls back on cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using Valbevel.RalraVia.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Valbevel.RalraVia
{
    /// <summary>
    /// Класс для выгрузки норм из XML и получения объектов NormsElement из данных XML
    /// </summary>
    public class XmlNormsLoader
    {
        /// <summary>
        /// Node and attribute names read from the exchange XML; the Id attribute names an element
        /// on element nodes and the document identifier on the root node.
        /// </summary>
        private const string nodeDocumentName = "Document";
        private const string nodeElementsName = "Elements";

        private const string nodeElementName = "Element";

        private const string nodeSectionsName = "Sections";

        private const string attElemId = "Id";
        private const string attLevelId = "LevelId";
        private const string attStatusName = "Status";

        /// <summary>
        /// Hand-off state for the progress-dialog path: the ContentRendered handler has a fixed
        /// event signature, so the Revit document, XML and mode are parked here before ShowDialog,
        /// and the tri-state outcome is read back from _loadingResult after the dialog closes.
        /// </summary>
        private Document _revitDoc;
        private XmlDocument _xmlDoc;
        private bool _updateMode;
        private bool? _loadingResult;

        /// <summary>
        /// Strictly more child nodes than this under Elements switches to the progress dialog: 100
        /// nodes load directly, 101 nodes show the dialog.
        /// </summary>
        private const int _thresholdStepsCount = 100;

        /// <summary>
        /// Returns Failed for a null document or XML, otherwise maps the tri-state result of
        /// ProcessNormsLoading (true, false, null) to Succeeded, Cancelled or Failed. The
        /// document-level values below are written before ProcessNormsLoading opens its
        /// transaction, so that transaction's rollback does not cover them.
        /// </summary>
        public Result LoadNormsFromXml(Document revitDoc, XmlDocument xmlDoc, bool considerAsUpdate)
        {
            if (revitDoc == null || xmlDoc == null)
            {
                return Result.Failed;
            }

            // SelectSingleNode on the XmlDocument itself matches the root element only when it is
            // named Document.
            XmlNode nodeDocument = xmlDoc.SelectSingleNode(nodeDocumentName);

            // сохраняем данные из нормативной базы
            string normBase;
            // NormBase, BaseDate and PriceDate are each copied only when the attribute is present;
            // a missing attribute leaves whatever the Revit document already holds.
            if (nodeDocument.TryGetAttributeValue("NormBase", out normBase))
            {
                revitDoc.SetNormBase(normBase);
            }
            string baseDate;
            if (nodeDocument.TryGetAttributeValue("BaseDate", out baseDate))
            {
                revitDoc.SetBaseDate(baseDate);
            }
            string priceDate;
            if (nodeDocument.TryGetAttributeValue("PriceDate", out priceDate))
            {
                revitDoc.SetPriceDate(priceDate);
            }

            XmlNode sectionsNode = nodeDocument.SelectSingleNode(nodeSectionsName);
            if (sectionsNode != null)
            {
                // Sections are stored as the raw inner XML string of the node and are not parsed
                // here.
                revitDoc.SetSections(sectionsNode.InnerXml);
            }

            // Counts every child of Elements, including nodes later skipped for lacking an Id or
            // Norms, so this only chooses the path and sets the initial progress scale;
            // ProcessNormsLoading replaces the scale once the real element count is known.
            int stepCount = nodeDocument.SelectSingleNode(nodeElementsName).ChildNodes.Count;
            
            return ConvertToResult(stepCount > _thresholdStepsCount
                ? LoadNormsFromXmlWithProgressDialog(revitDoc, xmlDoc, considerAsUpdate, stepCount)
                : ProcessNormsLoading(xmlDoc, revitDoc, considerAsUpdate));
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes; the work itself runs in OnProgressAppeared,
        /// on the dialog's thread once its content has rendered, and the value it leaves in
        /// _loadingResult is returned here.
        /// </summary>
        private bool? LoadNormsFromXmlWithProgressDialog(Document revitDoc, XmlDocument xmlDoc, bool considerAsUpdate, int stepCount)
        {
            _revitDoc = revitDoc;
            _xmlDoc = xmlDoc;
            _updateMode = considerAsUpdate;

            ProgressDialog progressDialog = new ProgressDialog
            {
                Title = "Импорт элементов из XML-файла",
                CurrentProcess = "Начинаем импорт...",
                StepCount = stepCount
            };
            // The handler must be attached before ShowDialog, because ContentRendered fires while
            // ShowDialog is already blocking.
            progressDialog.ContentRendered += OnProgressAppeared;
            progressDialog.ShowDialog();
            return _loadingResult;
        }

        /// <summary>
        /// Runs the load after the dialog window has rendered, so the user sees progress while
        /// ProcessNormsLoading updates it; the dialog arrives as the event sender.
        /// </summary>
        private void OnProgressAppeared(object sender, EventArgs e)
        {
            ProgressDialog progressDialog = sender as ProgressDialog;
            if (progressDialog == null)
            {
                // This exception is raised outside ProcessNormsLoading, so its catch block and the
                // updater Suspend/Resume pair are not involved.
                throw new Exception("Не удалось создать диалог прогресса!");
            }

            _loadingResult = ProcessNormsLoading(_xmlDoc, _revitDoc, _updateMode, progressDialog);
        }

        /// <summary>
        /// Parses the XML, then applies every parsed element inside one transaction. Returns true
        /// when the transaction was committed, false when nothing was parsed or the user cancelled
        /// (changes rolled back), and null when an exception was caught. The progress counter is
        /// shared by the parsing phase and the saving phase so that the bar keeps moving forward
        /// across both.
        /// </summary>
        private bool? ProcessNormsLoading(XmlDocument xmlDoc, Document revitDoc, bool considerAsUpdate,
            ProgressDialog progressDialog = null)
        {
            bool? result = true;
            int counter = 0;

            // Suspend here and Resume in finally are paired so the updater is resumed even after
            // an exception; the null-conditional calls skip both when there is no application
            // instance or updater.
            ExternalApplication.Instance?.Updater?.Suspend();
            try
            {
                // getOnlyUserParams = true keeps only parameters flagged User="1" and also makes
                // SplitNodeElements accept nodes without a Norms child, so elements that only
                // carry parameters, an estimate number or colors are included. Each parsed node
                // advances the counter by one.
                List<NormsElement> normElements = GetNormElementsFromXmlDocument(xmlDoc, revitDoc, true, 
                    progressDialog, ref counter);

                // An empty list comes either from an XML with no usable nodes or from a cancel
                // during parsing, which clears the list; in both cases the transaction below still
                // opens, but it ends in a rollback.
                if (normElements.Count == 0)
                {
                    result = false;
                }
                else
                {
                    if (progressDialog != null)
                    {
                        // The counter already stands at roughly the parsed count, and saving adds
                        // one step per element, so doubling makes both phases fit one scale: with
                        // 150 elements parsing ends near 150 and saving runs on to about 300.
                        // Elements appended from storage by GetNormElementsFromXmlDocument add no
                        // parsing steps, so the counter can start lower.
                        progressDialog.StepCount = normElements.Count * 2;  
                    }
                }

                // Every storage write of this load, including those made by the update checks,
                // happens in this single transaction, so a rollback undoes all of them together.
                using (Transaction tNorms = new Transaction(revitDoc, "tStoreNorms"))
                {
                    tNorms.Start();

                    // Order matters: CheckUpdatedElements writes IsUpdated into the stored
                    // entities of elements whose model values differ, and CheckUpdatedUserParams
                    // sets IsUpdated on the incoming objects. SaveNormToElement then reads both
                    // flags and, because keepUpdateStatus is true here, keeps them in what it
                    // saves.
                    if (considerAsUpdate)
                    {
                        CheckUpdatedElements(xmlDoc, revitDoc);
                        CheckUpdatedUserParams(revitDoc, normElements);
                    }

                    // Each element takes one of three routes: norms or user parameters mean
                    // recalculate and save; only an estimate number or colors mean rewrite storage
                    // when those differ; nothing at all means the stored entry is removed.
                    foreach (NormsElement normsElement in normElements)
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.UpdateStatus($"Сохранение элементов...", counter++);
                            // Breaking leaves elements already saved in this loop inside the open
                            // transaction; the cancel check after the loop turns the result to
                            // false so they are rolled back as well.
                            if (progressDialog.ProcessCancelled)
                            {
                                break;
                            }
                        }

                        // The Id from the XML is passed to Document.GetElement as a string, that
                        // is as a UniqueId; an element missing from the model is logged and
                        // skipped without failing the load.
                        Element element = revitDoc.GetElement(normsElement.ParentElementId);
                        if (element == null)
                        {
                            Logger.Error("XmlNormsLoader.LoadNormsFromXml",
                                $"В документе отсутствует элемент с Id {normsElement.ParentElementId}!");
                            continue;
                        }

                        if (normsElement.HasNorms || normsElement.HasUserParams)
                        {
                            // Подсчитываем значения нормативных и пользовательских параметров
                            normsElement.UpdateNormsValues(revitDoc);
                            SaveNormToElement(normsElement, element, considerAsUpdate);
                        }
                        else if (normsElement.HasEstimateNo || normsElement.HasColors)
                        {
                            // With no stored entry, normsStoredElement?.EstimateNo is null, and
                            // the incoming EstimateNo is at least string.Empty, so the first test
                            // is true and the || stops before normsStoredElement.Colors is read;
                            // e.g. stored null versus incoming "" writes the entity.
                            NormsElement normsStoredElement = element.GetNormsElement();
                            if (normsStoredElement?.EstimateNo != normsElement.EstimateNo
                                || normsStoredElement.Colors != normsElement.Colors)
                            {
                                // The whole stored entity is replaced by one built from the
                                // incoming object, which on this route carries no norms and no
                                // user parameters.
                                Entity normEntity = normsElement.CreateExtensibleStorage();
                                element.SetEntity(normEntity);
                            }
                        }
                        else
                        {
                            RemoveNormFromElement(element);
                        }
                    }

                    // A cancel that happened during saving is only visible on the dialog, so it is
                    // turned into result = false here before the commit decision.
                    if (progressDialog?.ProcessCancelled == true)
                    {
                        result = false;
                    }

                    if (result == true)
                    {
                        tNorms.Commit();
                    }
                    else
                    {
                        tNorms.RollBack();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from parsing, comparing or saving is logged and reported as null,
                // which ConvertToResult maps to Failed; the transaction is left without Commit.
                Logger.ErrorException("XmlNormsLoader.ProcessNormsLoading", ex);
                result = null;
            }
            finally
            {
                // The dialog gets the same tri-state result that the caller receives.
                progressDialog?.Finish(result);
                ExternalApplication.Instance?.Updater?.Resume();
            }

            return result;
        }

        /// <summary>
        /// Проверяем, менялись ли пользовательские параметры для норм элементов с учетом всех замечений заказчика:
        /// 1.	Есть настройки формул – в норме есть пользовательский параметр, который НЕ используется в формулах данной нормы, но значение параметра отличается, то в информации
        ///     надо отобразить, что норма изменилась. Если в норме отсутствует пользовательский параметр, то норма не считается изменённой.
        /// 2.	Норма без формул – тут главное, чтобы одно значение было одинаковым, и будет правильный результат. В норме есть пользовательский параметр, то в информации
        ///     надо отобразить, что норма изменилась. Если в норме отсутствует пользовательский параметр, то норма не считается изменённой.
        /// </summary>
        private static void CheckUpdatedUserParams(Document revitDoc, List<NormsElement> normElements)
        {
            foreach (NormsElement normsElement in normElements)
            {
                if (normsElement.HasUserParams)
                {
                    Element element = revitDoc.GetElement(normsElement.ParentElementId);
                    if (element != null)
                    {
                        NormsElement normsStoredElement = element.GetNormsElement();
                        if (normsStoredElement != null)
                        {
                            // The Select is lazy, so every Contains below re-enumerates the name
                            // list and upper-cases it again.
                            IEnumerable<string> allParamsFromFormula = normsElement
                                .GetAllParamNamesFromFormula()
                                .Select(s => s.ToUpper());

                            foreach (NormsParameter param in normsElement.Params)
                            {
                                if (allParamsFromFormula.Contains(param.Name.ToUpper()))
                                {
                                    continue;
                                }

                                NormsParameter normsParamStored = normsStoredElement
                                    .FindUserParameter(param.Name);
                                // не учитываем тонкости работы с округлениями, просто сравниваем значения
                                if (normsParamStored != null
                                    && Math.Round((normsParamStored.Value), 8) != Math.Round(param.Value, 8))
                                {
                                    normsElement.IsUpdated = true;
                                    // One differing parameter is enough to mark the element, so
                                    // the remaining parameters are not compared.
                                    break;
                                }
                            }

                            // Layer parameters are looked at only when no element-level difference
                            // was found and the element has layers.
                            if (normsElement.IsUpdated || !normsElement.HasLayers)
                            {
                                continue;
                            }

                            foreach (NormsElementLayer normsLayer in normsElement.Layers)
                            {
                                // Layers not flagged as having user parameters are skipped.
                                if (!normsLayer.HaveUserParams)
                                {
                                    continue;
                                }

                                foreach (NormsParameter param in normsLayer.Params)
                                {
                                    NormsParameter normsParamStored = normsStoredElement
                                        .FindUserParameter(param.Name, normsLayer.LayerId);
                                    // не учитываем тонкости работы с округлениями, просто сравниваем значения
                                    if (normsParamStored != null
                                        && Math.Round(normsParamStored.Value, 8) != Math.Round(param.Value, 8))
                                    {
                                        normsElement.IsUpdated = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the root Document node has a FileName attribute equal to the open
        /// document's PathName, compared ignoring case; a missing root or attribute, or any other
        /// path, gives false.
        /// </summary>
        public bool CheckIfValidXmlDocument(Document revitDoc, XmlDocument xmlDoc)
        {
            XmlNode nodeDocument = xmlDoc.SelectSingleNode(nodeDocumentName);
            string documentPath;
            if (nodeDocument != null
                && nodeDocument.TryGetAttributeValue("FileName", out documentPath)
                && string.Compare(revitDoc.PathName, documentPath, true) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares the root node's Id attribute with the identifier GetOrCreateDocumentId returns
        /// for the open document, ignoring case. The out value is what was read from the XML, so a
        /// caller can report it on mismatch; a missing root node leaves it as string.Empty.
        /// </summary>
        public bool CheckIfValidIdXmlDocument(Document revitDoc, XmlDocument xmlDoc, out string documentIdFromXml)
        {
            documentIdFromXml = string.Empty;
            XmlNode nodeDocument = xmlDoc.SelectSingleNode(nodeDocumentName);
            if (nodeDocument != null
                && nodeDocument.TryGetAttributeValue(attElemId, out documentIdFromXml))
            {
                string documentCurrentId = revitDoc.GetOrCreateDocumentId();
                if (documentCurrentId == string.Empty)
                {
                    // When no identifier can be obtained for the open document, the check fails
                    // with an info-level log rather than an error.
                    Logger.Info("XmlNormsLoader.CheckIfValidIdXmlDocument",
                        $"Не удалось получить уникальный идентификатор для документа: {revitDoc.PathName}");
                    return false;
                }

                if (string.Compare(documentCurrentId, documentIdFromXml, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the root node's Status attribute maps to XmlDocumentStatus.Out; a
        /// null XML, missing root or status gives false.
        /// </summary>
        public bool CheckOutDocumentStatus(XmlDocument xDoc)
        {
            if (xDoc == null)
            {
                return false;
            }

            XmlNode nodeDocument = xDoc.SelectSingleNode(nodeDocumentName);

            if (nodeDocument != null)
            {
                IEnumerable<KeyValuePair<string, XmlDocumentStatus?>> documentStatuses = EnumExtension.GetKeyPairValue<XmlDocumentStatus>();
                string sStatus = XmlExtensions.GetAttributeValue(nodeDocument, attStatusName);
                // Keys are matched with ==, so case must match exactly; with no match
                // FirstOrDefault returns the default pair whose Value is null, which never equals
                // Out.
                var type = documentStatuses.FirstOrDefault(p => p.Key == sStatus).Value;

                if (type == XmlDocumentStatus.Out)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Проверяет, менялись ли данные норм
        /// </summary>
        private void CheckUpdatedElements(XmlDocument xmlDoc, Document revitDoc)
        {
            int counter = 0;
            // getOnlyUserParams = false turns into withNormsOnly = true inside
            // GetNormElementsFromXmlDocument, so nodes without norms are left out of this
            // comparison.
            List<NormsElement> normElements = GetNormElementsFromXmlDocument(xmlDoc, revitDoc, 
                false, null, ref counter); // получаем сразу все элементы из документа

            foreach (NormsElement normsElement in normElements)
            {
                Element element = revitDoc.GetElement(normsElement.ParentElementId);
                if (element == null)
                {
                    continue;
                }

                IEnumerable<string> allParamsFromFormula = normsElement
                    .GetAllParamNamesFromFormula()
                    .Select(s => s.ToUpper());

                bool found = false;
                foreach (NormsParameter param in normsElement.Params)
                {
                    if (!allParamsFromFormula.Contains(param.Name.ToUpper()))
                    {
                        found = CheckParamValue(element, param);
                        if (found)
                        {
                            break;
                        }
                    }
                }

                // Text parameters are compared whether or not a formula names them, and only when
                // no numeric difference was found.
                if (!found && normsElement.HasStringParams)
                {
                    foreach (NormsStringParameter param in normsElement.StringParams)
                    {
                        found = CheckTextParamValue(element, param);
                        if (found)
                        {
                            break;
                        }
                    }
                }

                // The break below leaves only the current layer; later layers are still compared,
                // but SetElementAsUpdated writes the flag at most once because it skips elements
                // already marked.
                if (!found && normsElement.HasLayers)
                {
                    foreach (NormsElementLayer layer in normsElement.Layers)
                    {
                        foreach (NormsParameter paramLayer in layer.Params)
                        {
                            found = CheckParamValue(element, paramLayer, layer.LayerId);
                            if (found)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Сравнивает значения параметров и если отличаются возвращает true
        /// </summary>
        private bool CheckParamValue(Element element, NormsParameter param, int layerId = -1)
        {
            bool cond = element.TryGetParameterValue(param.Name, layerId, out var revitParamValue,
                out ParameterType revitParamType);
            if (cond)
            {
                cond = false; // выставляем false - определяем, есть ли в значении параметра отличия или нет
                UnitTypeConverter.GetParameterTypeFromUnitString(param.NormUnit);
                
                // Only a layer parameter named Толщина (culture-aware, case-insensitive) has its
                // model value converted from internal units; every other model value is compared
                // as TryGetParameterValue returned it.
                if (layerId >= 0 && param.Name.Equals("Толщина",
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    revitParamValue = UnitTypeConverter.ConvertParameterFromInternalUnitsToBase(revitParamValue, revitParamType);
                }

                // The incoming value is converted from its own unit string before rounding; e.g. a
                // base value of 1.234567891 is compared as 1.23456789.
                double nParamValue = Math.Round(UnitTypeConverter.ConvertUserParameterToBase(param.Value, param.NormUnit), 8);

                revitParamValue = Math.Round(revitParamValue, 8); // округляем ДО 8 знаков после запятой

                if (nParamValue != revitParamValue)
                {
                    cond = SetElementAsUpdated(element);
                }
            }
            return cond;
        }

        /// <summary>
        /// Сравнивает значения параметров и если отличаются возвращает true
        /// </summary>
        private bool CheckTextParamValue(Element element, NormsStringParameter param, int layerId = -1)
        {
            bool cond = element.TryGetTextParameterValue(param.Name, layerId, out var revitParamValue);
            if (cond)
            {
                cond = !param.Value.Equals(revitParamValue, StringComparison.CurrentCultureIgnoreCase)
                    && SetElementAsUpdated(element);
            }
            return cond;
        }

        /// <summary>
        /// Reads the element's stored norms, sets IsUpdated and writes a fresh entity, so it needs
        /// the open transaction. Returns false, writing nothing, when the element has no stored
        /// entry or is already flagged; this is what keeps repeated differences from rewriting the
        /// same element.
        /// </summary>
        private bool SetElementAsUpdated(Element element)
        {
            bool result = false;
            NormsElement normsElement = element.GetNormsElement();
            if (normsElement != null && !normsElement.IsUpdated)
            {
                normsElement.IsUpdated = true;
                Entity normEntity = normsElement.CreateExtensibleStorage();
                element.SetEntity(normEntity);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Output order is standalone nodes, then each cluster, then stored entries of ancestor
        /// elements found while walking clusters. Each parsed node advances the shared counter; a
        /// cancel reported through UpdateProgress clears the list and returns it empty, which
        /// ProcessNormsLoading treats as nothing to load.
        /// </summary>
        private List<NormsElement> GetNormElementsFromXmlDocument(XmlDocument xDoc, Document revitDoc, 
            bool getOnlyUserParams, ProgressDialog progressDialog, ref int counter)
        {
            List<NormsElement> normsElems = new List<NormsElement>();

            XmlNode elementsNodes = xDoc.SelectSingleNode(nodeDocumentName).SelectSingleNode(nodeElementsName);
            
            // The flag is inverted on purpose: asking for user parameters only means all nodes are
            // accepted, and asking for every parameter means only nodes with norms.
            SplitNodeElements(elementsNodes, revitDoc, !getOnlyUserParams, 
                out List<XmlNode> simpleNodes, 
                out List<List<XmlNode>> nodeClusters, 
                out List<Element> additionalElementsToUpdate);

            foreach (XmlNode node in simpleNodes)
            {
                NormsElement normsElement = ProcessXmlNode(node, revitDoc, getOnlyUserParams);
                if (normsElement != null)
                {
                    normsElems.Add(normsElement);
                    if (!UpdateProgress(progressDialog, ref counter))
                    {
                        normsElems.Clear();
                        return normsElems;
                    }
                }
            }

            foreach (List<XmlNode> nodeCluster in nodeClusters)
            {
                foreach (XmlNode node in nodeCluster)
                {
                    NormsElement normsElement = ProcessXmlNode(node, revitDoc, getOnlyUserParams);
                    if (node != null)
                    {
                        normsElems.Add(normsElement);
                        if (!UpdateProgress(progressDialog, ref counter))
                        {
                            normsElems.Clear();
                            return normsElems;
                        }
                    }
                }
            }

            // дополняем список элементами, у которых изменились данные, хотя элементов у них нет
            foreach (Element element in additionalElementsToUpdate)
            {
                // These elements come from the SuperComponent walk in SplitNodeElements; their
                // existing stored object is added unchanged and without a progress step, and
                // elements with no stored entry are dropped.
                NormsElement normsElement = element.GetNormsElement();
                if (normsElement != null)
                {
                    normsElems.Add(normsElement);
                }
            }

            return normsElems;
        }

        /// <summary>
        /// Returns null only when the node has no Id attribute. Numeric and text parameters and the
        /// estimate number come from the Parameters child, norms from the Norms child, and layers
        /// from the structure node inside Parameters; a missing child leaves the matching list
        /// empty. Colors is set only when the attribute parses as an int.
        /// </summary>
        private NormsElement ProcessXmlNode(XmlNode elemNode, Document revitDoc, bool getOnlyUserParams)
        {
            if (!elemNode.TryGetAttributeValue(attElemId, out string elemId))
            {
                // если нет Id - пропускаем
                return null;
            }

            XmlNode nodeParams = elemNode.SelectSingleNode("Parameters");
            XmlNode nodeNorms = elemNode.SelectSingleNode("Norms");

            IList<NormsParameter> userParams = GetParamsFromParamsNode(nodeParams, elemId, getOnlyUserParams,
                out IList<NormsStringParameter> userTextParams,
                out string estimateNo);
            XmlNode layersNode = FindLayersNode(nodeParams);

            NormsElement normsElement = new NormsElement(false)
            {
                ParentElementId = elemId,
                Layers = GetNormsElementLayersFromXmlNode(layersNode, elemId, getOnlyUserParams),
                Norms = GetNormsFromXmlNode(nodeNorms, elemId),
                Params = userParams,
                StringParams = userTextParams,
                EstimateNo = estimateNo
            };
            if (elemNode.TryGetAttributeValue("Colors", out int colors))
            {
                normsElement.Colors = colors;
            }

            if (normsElement.IsNewlyAdded)
            {
                // все параметры установлены, можно сбрасывать флаг
                normsElement.IsNewlyAdded = false;
            }

            return normsElement;
        }

        /// <summary>
        /// Post-increments the shared counter after reporting it, so the first status shows 0.
        /// Returns false only when a dialog exists and reports cancellation; without a dialog it
        /// always returns true.
        /// </summary>
        private bool UpdateProgress(ProgressDialog progressDialog, ref int counter)
        {
            if (progressDialog != null)
            {
                progressDialog.UpdateStatus($"Импорт элементов...", counter++);
                if (progressDialog.ProcessCancelled)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts element nodes into three groups. Nodes without an Id are dropped, and with
        /// withNormsOnly so are nodes without a Norms child. A node with no ParentId is standalone
        /// unless its model element is a FamilyInstance with subcomponents; such hosts go under the
        /// string.Empty key. A node with a ParentId goes into the bucket for that parent's Id. Each
        /// host then becomes one cluster holding itself and all descendants from the buckets,
        /// reversed so nested parts come before their host: H with child A and grandchild B yields
        /// B, A, H.
        /// </summary>
        private void SplitNodeElements(XmlNode elementsNode, Document revitDoc, bool withNormsOnly, 
            out List<XmlNode> simpleNodes, out List<List<XmlNode>> nodeClusters, out List<Element> additionalElementsToUpdate)
        {
            simpleNodes = new List<XmlNode>();
            nodeClusters = new List<List<XmlNode>>();
            additionalElementsToUpdate = new List<Element>();

            Dictionary<string, List<XmlNode>> complexNodes = new Dictionary<string, List<XmlNode>>();

            foreach (XmlNode elemNode in elementsNode.ChildNodes)
            {
                if (!elemNode.TryGetAttributeValue(attElemId, out string elemId))
                {
                    // если нет Id - пропускаем
                    continue;
                }

                if (withNormsOnly && elemNode.SelectSingleNode("Norms") == null)
                {
                    // если в ноде нет норм - не обрабатываем ее
                    continue;
                }

                FamilyInstance fi = revitDoc.GetElement(elemId) as FamilyInstance;

                // Здесь начинаем разделять элементы по кластерам (2-я группа) и список одиночных элементов (1-я группа)
                string parentId;
                // ParentId values are matched against the Id attributes of other nodes, which are
                // the same strings used as UniqueIds for GetElement.
                elemNode.TryGetAttributeValue("ParentId", out parentId);
                if (string.IsNullOrWhiteSpace(parentId))
                {
                    if (fi != null && fi.GetSubComponentIds().Count > 0)
                    {
                        if (!complexNodes.ContainsKey(string.Empty))
                        {
                            complexNodes.Add(string.Empty, new List<XmlNode>());
                        }

                        complexNodes[string.Empty].Add(elemNode);
                    }
                    else
                    {
                        simpleNodes.Add(elemNode);
                    }
                }
                else
                {
                    if (!complexNodes.ContainsKey(parentId))
                    {
                        complexNodes.Add(parentId, new List<XmlNode>());
                    }

                    complexNodes[parentId].Add(elemNode);
                }
            }

            if (complexNodes.Count > 0)
            {
                // основной кластер содержит элементы верхнего уровня, имеющие вложенные компоненты
                if (complexNodes.ContainsKey(string.Empty))
                {
                    List<XmlNode> mainCluster = complexNodes[string.Empty];
                    // The host bucket is removed first so the loop below sees only buckets not
                    // reached from a host in the file.
                    complexNodes.Remove(string.Empty);
                    foreach (XmlNode node in mainCluster)
                    {
                        var cluster = new List<XmlNode>();
                        cluster.Add(node);
                        cluster.AddRange(CreateFlatListRecursive(node, ref complexNodes));
                        cluster.Reverse();
                        nodeClusters.Add(cluster);
                    }
                }

                if (complexNodes.Count == 0)
                {
                    return;
                }
                // дальше обрабатываем все остальные кластеры - внутренние
                while (complexNodes.Count > 0)
                {
                    // A bucket left here belongs to a parent that is not a host node in the file.
                    // The walk adds the parent and every SuperComponent above it to
                    // additionalElementsToUpdate, stopping at an Id that is not a FamilyInstance
                    // or at an element with no SuperComponent.
                    string startUniqueId = complexNodes.First().Key;

                    FamilyInstance fi;
                    do
                    {
                        fi = revitDoc.GetElement(startUniqueId) as FamilyInstance;
                        if (fi == null)
                        {
                            break;
                        }

                        additionalElementsToUpdate.Add(fi);
                        if (fi.SuperComponent == null)
                        {
                            break;
                        }

                        startUniqueId = fi.SuperComponent.UniqueId;
                    } while (true);

                    List<XmlNode> cluster = complexNodes.First().Value;
                    // Removing the bucket before building its clusters, together with the removals
                    // inside CreateFlatListRecursive, makes every bucket get used once and lets
                    // the while loop end.
                    complexNodes.Remove(complexNodes.First().Key);

                    foreach (XmlNode node in cluster)
                    {
                        List<XmlNode> completeCluster = new List<XmlNode>();
                        completeCluster.Add(node);
                        completeCluster.AddRange(CreateFlatListRecursive(node, ref complexNodes));
                        completeCluster.Reverse();
                        nodeClusters.Add(completeCluster);
                    }
                }
            }
        }

        /// <summary>
        /// Collects every node below topNode: its direct children first, then the descendants of
        /// each child in turn, so for children C1 and C2 the order is C1, C2, then C1's subtree,
        /// then C2's. Each bucket is removed before recursing, so it is used at most once and a
        /// cycle of ParentId values cannot recurse forever.
        /// </summary>
        private List<XmlNode> CreateFlatListRecursive(XmlNode topNode, ref Dictionary<string, List<XmlNode>> complexNodes)
        {
            List<XmlNode> result = new List<XmlNode>();
            string startUniqueId = topNode.GetAttributeValue(attElemId);

            if (complexNodes.ContainsKey(startUniqueId))
            {
                List<XmlNode> cluster = complexNodes[startUniqueId];
                result.AddRange(cluster);
                complexNodes.Remove(startUniqueId);
                foreach (var node in cluster)
                {
                    result.AddRange(CreateFlatListRecursive(node, ref complexNodes));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first element child of Parameters whose Name and Type attributes are equal
        /// and Name is Структура, or null when there is none or Parameters itself is missing.
        /// </summary>
        private XmlNode FindLayersNode(XmlNode paramsNode)
        {
            if (paramsNode == null)
            {
                return null;
            }

            foreach (XmlNode childNode in paramsNode.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (childNode.TryGetAttributeValue("Name", out string name)
                    && childNode.TryGetAttributeValue("Type", out string type)
                    && string.Compare(name, type) == 0 && name == "Структура")
                {
                    return childNode;
                }
            }

            return null;
        }

        /// <summary>
        /// Turns each element child of the structure node into a layer. A layer lacking an integer
        /// LayerId or a MaterialName is logged and skipped. Layer parameters go through
        /// GetParamsFromParamsNode with the same user-only filter; the text parameters and estimate
        /// number it returns are not kept on the layer.
        /// </summary>
        private IList<NormsElementLayer> GetNormsElementLayersFromXmlNode(XmlNode nodeStructure, string elementUniqueId, bool getOnlyUserParams)
        {
            var normsElementLayers = new List<NormsElementLayer>();
            if (nodeStructure == null)
            {
                return normsElementLayers;
            }

            foreach (XmlNode nodeLayer in nodeStructure.ChildNodes)
            {
                if (nodeLayer.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                NormsElementLayer layerModel = new NormsElementLayer();

                // LayerId может быть равным 0, что соотвествует функции УДАЛИТЬ_СЛОИ в формулах
                if (!nodeLayer.TryGetAttributeValue("LayerId", out int LayerId))
                {
                    Logger.Error("XmlNormsLoader.GetNormsElementLayersFromXmlNode",
                        $"Не удалось получить ID слоя для элемента {elementUniqueId}");
                    continue;
                }
                layerModel.LayerId = LayerId;

                if (!nodeLayer.TryGetAttributeValue("MaterialName", out string name))
                {
                    Logger.Error("XmlNormsLoader.GetNormsElementLayersFromXmlNode",
                        $"Не удалось получить название для слоя {LayerId} элемента");
                    continue;
                }
                layerModel.MaterialName = name;

                layerModel.Params = GetParamsFromParamsNode(
                    nodeLayer, elementUniqueId, getOnlyUserParams,
                    out IList<NormsStringParameter> stringParams,
                    out string estimateNo);

                normsElementLayers.Add(layerModel);
            }

            return normsElementLayers;
        }

        /// <summary>
        /// Builds one NormModel per element child of Norms. Name is required; Code defaults to
        /// string.Empty and Number to -1; LayerId is optional. An ignored norm is added with just
        /// these fields. Otherwise NormType, Unit and Formula are required, and a norm missing any
        /// of them is logged and dropped. FormulaNrm, Price, SectionId and SectionNum are optional,
        /// followed by nested resources, formula parameters, corrections and costs.
        /// </summary>
        private IList<NormModel> GetNormsFromXmlNode(XmlNode nodeNorms, string elementUniqueId)
        {
            var normsElems = new List<NormModel>();
            if (nodeNorms == null)
            {
                return normsElems;
            }

            uint count = 0;
            foreach (XmlNode nodeNorm in nodeNorms.ChildNodes)
            {
                // The counter is raised before the node-type check, so the index in log messages
                // is the position among all children, comments and text included.
                count++;
                if (nodeNorm.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                NormModel normModel = new NormModel();

                if (!nodeNorm.TryGetAttributeValue("Name", out string normName))
                {
                    Logger.Error("XmlNormsLoader.GetNormsFromXmlNode",
                        $"Не удалось получить название сметной нормы {count} для элемента {elementUniqueId}");
                    continue;
                }
                normModel.Name = normName;

                if (!nodeNorm.TryGetAttributeValue("Code", out string normCode))
                {
                    Logger.Debug($"Пустой код сметной нормы {count} для элемента {elementUniqueId}");
                }
                normModel.Code = normCode ?? string.Empty;

                if (!nodeNorm.TryGetAttributeValue("Number", out int normNumber))
                {
                    Logger.Error("XmlNormsLoader.GetNormsFromXmlNode",
                        $"Не удалось получить номер сметной нормы {count} для элемента {elementUniqueId}");
                    normNumber = -1;
                }
                normModel.Number = normNumber;

                if (nodeNorm.TryGetAttributeValue("LayerId", out int normLayerId))
                {
                    normModel.LayerId = normLayerId;
                }
                else
                {
                    Logger.Debug($"Нет Id слоя сметной нормы {normNumber} для элемента {elementUniqueId}");
                }

                // IsIgnoredElement is read only after Name, Code, Number and LayerId are set, so
                // moving this check earlier could change which norms take the short path.
                if (normModel.IsIgnoredElement)
                {
                    normsElems.Add(normModel);
                    continue;
                }

                if (!nodeNorm.TryGetAttributeValue("NormType", out string normType))
                {
                    Logger.Error("XmlNormsLoader.GetNormsFromXmlNode",
                        $"Не удалось получить название сборника сметной нормы {normNumber} для элемента {elementUniqueId}");
                    continue;
                }
                normModel.NormType = normType;

                if (!nodeNorm.TryGetAttributeValue("Unit", out string unitName))
                {
                    Logger.Error("XmlNormsLoader.GetNormsFromXmlNode",
                        $"Не удалось получить единицы измерения сметной нормы \"{normNumber}\" для элемента {elementUniqueId}");
                    continue;
                }
                normModel.NormUnit = unitName;

                if (!nodeNorm.TryGetAttributeValue("Formula", out string formula))
                {
                    Logger.Error("XmlNormsLoader.GetNormsFromXmlNode",
                        $"Не удалось получить формулу сметной нормы \"{normNumber}\" для элемента {elementUniqueId}");
                    continue;
                }
                normModel.Formula = formula;

                if (!nodeNorm.TryGetAttributeValue("FormulaNrm", out string formulaNrm))
                {
                    Logger.Error("XmlNormsLoader.GetNormsFromXmlNode",
                        $"Не удалось получить исходную формулу сметной нормы \"{normNumber}\" для элемента {elementUniqueId}");
                }
                normModel.FormulaNrm = formulaNrm ?? string.Empty;

                if (nodeNorm.TryGetAttributeValue("Price", out string normPrice)
                    && normPrice.ToDouble(out double price))
                {
                    normModel.Price = price;
                }

                if (nodeNorm.TryGetAttributeValue("SectionId", out string sectionId))
                {
                    normModel.SectionId = sectionId;
                }

                if (nodeNorm.TryGetAttributeValue("SectionNum", out string sectionNum))
                {
                    normModel.SectionNum = sectionNum;
                }

                // Volume is read as SpecValue only for norms that report IsSpecNorm once the
                // fields above are set.
                if (normModel.IsSpecNorm 
                    && nodeNorm.TryGetAttributeValue("Volume", out string specValue)
                    && specValue.ToDouble(out double nSpecValue))
                {
                    normModel.SpecValue = nSpecValue;
                }

                normModel.Resources = GetNormResourcesFromNormNode(nodeNorm);
                normModel.FormulaParams = GetFormulaParametersFromNormNode(nodeNorm);
                normModel.Corrections = GetCorrectionsFromNormNode(nodeNorm);
                normModel.Costs = GetCostsFromNode(nodeNorm);

                normsElems.Add(normModel);
            }

            return normsElems;
        }

        /// <summary>
        /// Builds one NormResource per element child of Resources. Code, Basecode, Formula and Type
        /// default to string.Empty; Name, Unit and Norm are required, and a resource missing any of
        /// them is logged and dropped. Norm is kept as a string. Price and NoCorrect are optional,
        /// and costs come from the resource's own Cost attributes.
        /// </summary>
        private List<NormResource> GetNormResourcesFromNormNode(XmlNode nodeNorm)
        {
            List<NormResource> normResources = new List<NormResource>();
            var nodeResources = nodeNorm.SelectSingleNode("Resources");
            if (nodeResources == null)
            {
                return normResources;
            }

            foreach (XmlNode nodeRes in nodeResources.ChildNodes)
            {
                if (nodeRes.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                NormResource normResource = new NormResource();

                if (!nodeRes.TryGetAttributeValue("Code", out string resCode))
                {
                    resCode = string.Empty;
                }

                normResource.Code = resCode;

                if (!nodeRes.TryGetAttributeValue("Basecode", out string resBaseCode))
                {
                    resBaseCode = string.Empty;
                }

                normResource.BaseCode = resBaseCode;

                if (!nodeRes.TryGetAttributeValue("Name", out string resName))
                {
                    Logger.Error("XmlNormsLoader.GetNormResourcesFromNormNode",
                        $"Не удалось получить название материала для сметной нормы");
                    continue;
                }

                normResource.Name = resName;

                if (!nodeRes.TryGetAttributeValue("Unit", out string resUnit))
                {
                    Logger.Error("XmlNormsLoader.GetNormResourcesFromNormNode",
                        $"Не удалось получить единицы измерения для материала сметной нормы");
                    continue;
                }

                normResource.ResourceUnit = resUnit;

                if (!nodeRes.TryGetAttributeValue("Norm", out string resNorm))
                {
                    Logger.Error("XmlNormsLoader.GetNormResourcesFromNormNode",
                        $"Не удалось получить объём материала сметной нормы");
                    continue;
                }

                normResource.ResourceNorm = resNorm;

                if (!nodeRes.TryGetAttributeValue("Formula", out string resFormula))
                {
                    resFormula = string.Empty;
                }

                normResource.Formula = resFormula;

                if (nodeRes.TryGetAttributeValue("Price", out string resPrice)
                    && resPrice.ToDouble(out double price))
                {
                    normResource.Price = price;
                }

                if (!nodeRes.TryGetAttributeValue("Type", out string resType))
                {
                    resType = string.Empty;
                }
                normResource.ResourceType = resType;

                // Value becomes SpecValue only for resources that report IsSpecResource after Type
                // has been set above.
                if (normResource.IsSpecResource
                    && nodeRes.TryGetAttributeValue("Value", out string specValue)
                    && specValue.ToDouble(out double nSpecValue))
                {
                    normResource.SpecValue = nSpecValue;
                }

                if (nodeRes.TryGetAttributeValue("NoCorrect", out int noCorrect))
                {
                    normResource.NoCorrect = noCorrect;
                }

                normResource.Costs = GetCostsFromNode(nodeRes);

                normResources.Add(normResource);
            }

            return normResources;
        }

        private List<NormFormulaParameter> GetFormulaParametersFromNormNode(XmlNode nodeNorm)
        {
            List<NormFormulaParameter> result = new List<NormFormulaParameter>();
            // Each FormulaParameters node of the norm holds one parameter's name and range.
            foreach (XmlNode nodeParam in nodeNorm.SelectNodes("FormulaParameters"))
            {
                if (nodeParam.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                NormFormulaParameter formulaParameter = new NormFormulaParameter();

                if (!nodeParam.TryGetAttributeValue("Name", out string normName))
                {
                    Logger.Error("XmlNormsLoader.GetFormulaParametersFromNormNode",
                        $"Не удалось получить название параметра формулы для сметной нормы");
                    continue;
                }
                formulaParameter.Name = normName;

                if (!nodeParam.TryGetAttributeValue("MinValue", out double minValue))
                {
                    Logger.Error("XmlNormsLoader.GetFormulaParametersFromNormNode",
                        $"Не удалось получить минимальное значение параметра формулы сметной нормы");
                    continue;
                }
                formulaParameter.MinValue = minValue;

                if (!nodeParam.TryGetAttributeValue("MaxValue", out double maxValue))
                {
                    Logger.Error("XmlNormsLoader.GetFormulaParametersFromNormNode",
                        $"Не удалось получить максимальное значение параметра формулы сметной нормы");
                    continue;
                }
                formulaParameter.MaxValue = maxValue;

                result.Add(formulaParameter);
            }

            return result;
        }

        /// <summary>
        /// Without a Corrections child, a numeric Correction attribute on the norm gives a single
        /// NormCorrection built from that value, and a missing or unparseable one gives an empty
        /// list. With the child, each element node becomes a correction whose Code, Name and Reason
        /// default to string.Empty and whose six coefficients default to 1.0 when missing or
        /// unparseable; e.g. Salary parsing to 1.15 with Machine absent yields Salary 1.15 and
        /// Machine 1.0.
        /// </summary>
        private List<NormCorrection> GetCorrectionsFromNormNode(XmlNode nodeNorm)
        {
            List<NormCorrection> result = new List<NormCorrection>();

            XmlNode nodeCorrections = nodeNorm.SelectSingleNode("Corrections");
            if (nodeCorrections == null)
            {
                // Получение значения корректировки, если корректировка не в виде списка
                if (nodeNorm.TryGetAttributeValue("Correction", out string correction)
                    && correction.ToDouble(out double correctionValue))
                {
                    result.Add(new NormCorrection(correctionValue));
                }

                return result;
            }
            
            foreach (XmlNode nodeRes in nodeCorrections.ChildNodes)
            {
                if (nodeRes.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                NormCorrection correction = new NormCorrection();

                nodeRes.TryGetAttributeValue("Code", out string code);
                correction.Code = code ?? string.Empty;

                nodeRes.TryGetAttributeValue("Name", out string name);
                correction.Name = name ?? string.Empty;

                nodeRes.TryGetAttributeValue("Reason", out string reason);
                correction.Reason = reason ?? string.Empty;

                correction.Salary = nodeRes.TryGetAttributeValue("Salary", out string salary)
                    && salary.ToDouble(out double salaryValue)
                        ? salaryValue
                        : 1.0;

                correction.Machine = nodeRes.TryGetAttributeValue("Machine", out string machine)
                    && machine.ToDouble(out double machineValue)
                        ? machineValue
                        : 1.0;

                correction.Machinist = nodeRes.TryGetAttributeValue("Machinist", out string machinist)
                    && machinist.ToDouble(out double machinistValue)
                        ? machinistValue
                        : 1.0;

                correction.Material = nodeRes.TryGetAttributeValue("Material", out string material)
                    && material.ToDouble(out double materialValue)
                        ? materialValue
                        : 1.0;

                correction.Labor = nodeRes.TryGetAttributeValue("Labor", out string labor)
                    && labor.ToDouble(out double laborValue)
                        ? laborValue
                        : 1.0;

                correction.LaborMachinist = nodeRes.TryGetAttributeValue("LaborMachinist", out string laborMach)
                    && laborMach.ToDouble(out double laborMachValue)
                        ? laborMachValue
                        : 1.0;

                result.Add(correction);
            }

            return result;
        }

        /// <summary>
        /// Reads the five Cost attributes of either a norm or a resource node; each one missing or
        /// unparseable becomes 0.0.
        /// </summary>
        private CostInfo GetCostsFromNode(XmlNode nodeNorm)
        {
            return new CostInfo
            {
                Direct = nodeNorm.TryGetAttributeValue("CostDirect", out string costDirect)
                    && costDirect.ToDouble(out double direct)
                        ? direct
                        : 0.0,
                Salary = nodeNorm.TryGetAttributeValue("CostSalary", out string costSalary)
                    && costSalary.ToDouble(out double salary)
                        ? salary
                        : 0.0,
                Machine = nodeNorm.TryGetAttributeValue("CostMachine", out string costMachine)
                    && costMachine.ToDouble(out double machine)
                        ? machine
                        : 0.0,
                Machinist = nodeNorm.TryGetAttributeValue("CostMachinist", out string costMachinist)
                    && costMachinist.ToDouble(out double machinist)
                        ? machinist
                        : 0.0,
                Material = nodeNorm.TryGetAttributeValue("CostMaterial", out string costMaterial)
                    && costMaterial.ToDouble(out double material)
                        ? material
                        : 0.0
            };
        }

        /// <summary>
        /// Returns null, after logging, when Name or a numeric Value is missing, so the caller
        /// leaves the parameter out; Unit is optional and defaults to string.Empty.
        /// </summary>
        private NormsParameter GetNormsParameterFromNode(XmlNode nodeParam, string elementUniqueId)
        {
            NormsParameter paramModel = new NormsParameter();

            if (!nodeParam.TryGetAttributeValue("Name", out string paramName))
            {
                Logger.Error("XmlNormsLoader.GetParamsFromParamsNode",
                    $"Не удалось получить название пользовательского параметра для элемента {elementUniqueId}");
                return null;
            }
            paramModel.Name = paramName;

            if (!nodeParam.TryGetAttributeValue("Value", out double paramValue))
            {
                Logger.Error("XmlNormsLoader.GetParamsFromParamsNode",
                    $"Не удалось значение пользовательского параметра {paramName} для элемента {elementUniqueId}");
                return null;
            }
            paramModel.Value = paramValue;

            nodeParam.TryGetAttributeValue("Unit", out string unit);
            paramModel.NormUnit = unit ?? string.Empty;

            return paramModel;
        }

        /// <summary>
        /// Same as the numeric version, but Value is kept as text and there is no unit.
        /// </summary>
        private NormsStringParameter GetNormsStringParameterFromNode(XmlNode nodeParam, string elementUniqueId)
        {
            NormsStringParameter paramModel = new NormsStringParameter();

            if (!nodeParam.TryGetAttributeValue("Name", out string paramName))
            {
                Logger.Error("XmlNormsLoader.GetParamsFromParamsNode",
                    $"Не удалось получить название пользовательского параметра для элемента {elementUniqueId}");
                return null;
            }
            paramModel.Name = paramName;

            if (!nodeParam.TryGetAttributeValue("Value", out string paramValue))
            {
                Logger.Error("XmlNormsLoader.GetParamsFromParamsNode",
                    $"Не удалось значение пользовательского параметра {paramName} для элемента {elementUniqueId}");
                return null;
            }
            paramModel.Value = paramValue;

            return paramModel;
        }

        /// <summary>
        /// Получение пользовательских параметров и значения параметра "Смета №" из XML-узла
        /// параметров нормы/материала/общих параметров элемента
        /// </summary>
        /// <param name="nodeParams">Узел параметров</param>
        /// <param name="elementUniqueId">Id элемента</param>
        /// <param name="userOnly">Выводить только пользовательские параметры или все параметры</param>
        /// <param name="stringParams">Пользовательские текстовые параметры</param>
        /// <param name="estimateNo">Значение параметра "Смета №"</param>
        private IList<NormsParameter> GetParamsFromParamsNode(XmlNode nodeParams, string elementUniqueId,
            bool userOnly, out IList<NormsStringParameter> stringParams, out string estimateNo)
        {
            var paramsModels = new List<NormsParameter>();
            stringParams = new List<NormsStringParameter>();
            estimateNo = string.Empty;

            if (nodeParams == null)
            {
                return paramsModels;
            }

            uint count = 0;
            foreach (XmlNode nodeParam in nodeParams.ChildNodes)
            {
                count++;
                if (nodeParam.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (userOnly && !(nodeParam.TryGetAttributeValue("User", out int user) && user == 1))
                {
                    continue;
                }

                if (!nodeParam.TryGetAttributeValue("Type", out string paramType))
                {
                    Logger.Error("XmlNormsLoader.GetParamsFromParamsNode",
                        $"Не удалось получить тип пользовательского параметра для элемента {elementUniqueId}");
                    continue;
                }

                if (paramType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    NormsStringParameter stringParam = GetNormsStringParameterFromNode(nodeParam, elementUniqueId);
                    if (stringParam != null)
                    {
                        if (stringParam.Name.Equals("Смета №",
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            estimateNo = stringParam.Value;
                        }
                        else
                        {
                            stringParams.Add(stringParam);
                        }
                    }
                }
                else
                {
                    NormsParameter paramModel = GetNormsParameterFromNode(nodeParam, elementUniqueId);
                    if (paramModel != null)
                    {
                        paramsModels.Add(paramModel);
                    }
                }
            }

            return paramsModels;
        }

        /// <summary>
        /// Writes the incoming norms unless they equal what is already stored, compared before any
        /// flag below is changed. Even when equal, the entity is rewritten if either side is
        /// flagged IsUpdated, if the stored one was exported, or if it has changed user parameters.
        /// Example: keepUpdateStatus false and a stored entry with IsUpdated true gives an incoming
        /// IsUpdated of false, and the rewrite clears the flag. With no valid stored entity the
        /// norms are always written, marked IsChanged when the document has a last export date.
        /// </summary>
        private void SaveNormToElement(NormsElement normsElement, Element element, bool keepUpdateStatus)
        {
            Schema normSchema = NormsElement.GetOrCreateSchema();
            Entity entity = element.GetEntity(normSchema);
            bool needToSave = true;

            if (entity != null && entity.IsValid())
            {
                NormsElement existingElement = new NormsElement(entity);

                if (existingElement.Equals(normsElement))
                {
                    Logger.Debug($"Норма, привязанная к элементу с Id {element.Id} совпадает с нормой, полученной с сервера");
                    needToSave = false;
                }

                if (existingElement.IsUpdated || normsElement.IsUpdated)
                {
                    // In update mode an IsUpdated flag from either the stored or the incoming
                    // object is carried into the saved entity; otherwise the save clears it.
                    if (keepUpdateStatus)
                    {
                        normsElement.IsUpdated = true;
                        needToSave = true;
                    }
                    else
                    {
                        normsElement.IsUpdated = false;
                        needToSave = true;
                    }
                }

                // An exported entry keeps IsExported and is marked IsChanged, so a later export
                // can tell it differs.
                if (existingElement.IsExported)
                {
                    normsElement.IsExported = true;
                    normsElement.IsChanged = true;
                    needToSave = true;
                }

                if (existingElement.HasUserParams && existingElement.Params.Any(p => p.IsChanged))
                {
                    needToSave = true;
                }
            }
            else
            {
                if (element.Document.GetLastExportDate() != null)
                {
                    normsElement.IsChanged = true;                    
                }
            }

            if (!needToSave)
            {
                return;
            }

            Entity normEntity = normsElement.CreateExtensibleStorage();
            element.SetEntity(normEntity);
        }

        /// <summary>
        /// The stored norms are read before DeleteEntity because afterwards they are gone; removing
        /// an entry that had been exported calls SetNeedReExportFlag on the document.
        /// </summary>
        private void RemoveNormFromElement(Element element)
        {
            var normsElement = element.GetNormsElement();
            element.DeleteEntity(NormsElement.GetOrCreateSchema());
            if (normsElement != null && normsElement.IsExported)
            {
                element.Document.SetNeedReExportFlag(false, useMemory: true);
            }
        }

        /// <summary>
        /// null means an exception occurred and maps to Failed, false maps to Cancelled (nothing to
        /// load or user cancel), and true maps to Succeeded.
        /// </summary>
        private Result ConvertToResult(bool? res)
        {
            if (!res.HasValue)
            {
                return Result.Failed;
            }

            return (res.Value == false ? Result.Cancelled : Result.Succeeded);
        }
    }
}
