/*
 * Reads and writes the add-in's user settings as XmlDocument objects. A Settings document holds
 * disabled categories, MEP system upload flags and the schedule upload flag. A separate Categories
 * document holds disabled parameters for each category. Save methods write SettingsHolder values
 * into nodes, and load methods turn nodes back into dictionaries or flags, using defaults where
 * data is missing. Callers do the disk I/O using the two paths built here, except that the
 * disabled-parameter builder loads its own file to merge into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.ViewModels;
using Valbevel.RalraVia.VMProxy;
using System.Diagnostics;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia
{
    public class XmlSettings
    {
        private const string _fileXmlName = "settings";
        private const string _disabledXmlName = "disabled";
        private const string _nodeSettingsName = "Settings";
        private const string _nodeCommonName = "Common";
        private const string _nodeCategoriesName = "DisabledCategories";
        private const string _nodeCategoryName = "Category";
        private const string _nodeParameterName = "Parameter";
        private const string _nodeMepName = "LinkedMepSystems";
        private const string _nodeMepType = "MEPType";
        private const string _nodeSchedulesName = "Schedules";
        /// <summary>
        /// Root of the disabled-parameters document, separate from the Settings root used by the
        /// other methods.
        /// </summary>
        private const string _nodeDisabledRootName = "Categories";
        private const string _attName = "Name";
        private const string _attCategoryId = "Id";
        private const string _attSystemUpload = "Upload";

        /// <summary>
        /// Starts from a fresh skeleton and adds one Category node per
        /// SettingsHolder.DisabledCategories entry, with Id set to the key's ToString text, which
        /// LoadDisabledCategoriesFromXml parses back as a BuiltInCategory. The MEP and schedule
        /// sections are not included.
        /// </summary>
        public XmlDocument ParseDisabledCategoriesToXml()
        {
            var xmlDoc = CreateXmlDocument();

            if (xmlDoc == null) return null;

            var xmlNodeCategories = xmlDoc.SelectSingleNode(_nodeSettingsName).SelectSingleNode(_nodeCategoriesName);

            foreach (var cs in SettingsHolder.DisabledCategories)
            {
                var nodeCategory = xmlNodeCategories.AddNode(_nodeCategoryName);
                nodeCategory.AddAttribute(_attCategoryId, cs.Key.ToString());
                nodeCategory.AddAttribute(_attName, cs.Value);
            }

            return xmlDoc;
        }

        /// <summary>
        /// The empty DisabledCategories node is added here because ParseDisabledCategoriesToXml and
        /// LoadDisabledCategoriesFromXml look it up by path.
        /// </summary>
        public XmlDocument CreateXmlDocument()
        {
            var xmlDoc = new XmlDocument();
            var xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "windows-1251", null);
            xmlDoc.AppendChild(xmldecl);
            var xmlNodeRoot = xmlDoc.CreateElement(_nodeSettingsName);
            xmlDoc.AppendChild(xmlNodeRoot);

            xmlNodeRoot.AddNode(_nodeCategoriesName);

            return xmlDoc;
        }

        /// <summary>
        /// A null document gives an empty dictionary, but a non-null one must contain the
        /// Settings/DisabledCategories path.
        /// </summary>
        public Dictionary<BuiltInCategory, string> LoadDisabledCategoriesFromXml(XmlDocument xmlDoc)
        {
            var res = new Dictionary<BuiltInCategory, string>();
            if (xmlDoc == null) return res;

            var nodeCategories = xmlDoc.SelectSingleNode(_nodeSettingsName).SelectSingleNode(_nodeCategoriesName);
            foreach (XmlNode xmlCatNode in nodeCategories.ChildNodes)
            {
                // A node is skipped unless it has both Id and Name and Id parses as a
                // BuiltInCategory, ignoring case.
                if (xmlCatNode.TryGetAttributeValue<string>(_attCategoryId, out var id) &&
                    xmlCatNode.TryGetAttributeValue<string>(_attName, out var name) &&
                    Enum.TryParse(id, true, out BuiltInCategory cat))
                {
                    // Indexer assignment lets a repeated Id overwrite the earlier name instead of
                    // throwing.
                    res[cat] = name;
                }
            }

            return res;
        }

        public Dictionary<MepSystems, bool> LoadLinkedSystemsSettingsFromXml(XmlDocument xmlDoc)
        {
            // Every MepSystems value starts as false, so the result holds all members even when
            // the file lists only some systems or none.
            var res = ((MepSystems[]) Enum.GetValues(typeof(MepSystems)))
                .ToDictionary(val => val, val => false);

            if (xmlDoc == null) return res;
            var xmlRoot = xmlDoc.SelectSingleNode(_nodeSettingsName)?.SelectSingleNode(_nodeMepName);
            if (xmlRoot == null) return res;
            foreach (XmlNode xmlCatNode in xmlRoot.ChildNodes)
            {
                // A MEPType node counts only when its Name parses as a MepSystems value and its
                // Upload attribute reads as a bool. Otherwise that system keeps false.
                if (xmlCatNode.TryGetAttributeValue(_attName, out string id) && Enum.TryParse(id, true, out MepSystems sys) && xmlCatNode.TryGetAttributeValue(_attSystemUpload, out bool value))
                {
                    res[sys] = value;
                }
            }

            return res;
        }

        /// <summary>
        /// Writes the MEPType Name/Upload pairs that LoadLinkedSystemsSettingsFromXml reads back.
        /// The document must already have a Settings root.
        /// </summary>
        public void SaveLinkedSystemsSettingsToXml(XmlDocument xmlDoc)
        {
            var xmlRoot = xmlDoc.SelectSingleNode(_nodeSettingsName);
            var xmlMep = xmlRoot.SelectSingleNode(_nodeMepName);
            // RemoveAll drops the old children and attributes, so repeated saves do not pile up
            // duplicate MEPType entries.
            if (xmlMep == null) xmlMep = xmlRoot.AddNode(_nodeMepName);
            else xmlMep.RemoveAll();

            foreach (var linkedSystemsSettings in SettingsHolder.LinkedSystemsSettings)
            {
                var xmlNodeSystem = xmlMep.AddNode(_nodeMepType);
                xmlNodeSystem.AddAttribute(_attName, linkedSystemsSettings.Key);
                xmlNodeSystem.AddAttribute(_attSystemUpload, linkedSystemsSettings.Value);
            }
        }

        /// <summary>
        /// Returns false when Schedules or a bool-readable Upload attribute is missing. Unlike the
        /// other loaders, it has no null-document check.
        /// </summary>
        public bool LoadSchedulesUploadParameterFromXml(XmlDocument xmlDoc)
        {
            var xmlRoot = xmlDoc.SelectSingleNode(_nodeSettingsName)?.SelectSingleNode(_nodeSchedulesName);
            
            if (xmlRoot != null && xmlRoot.TryGetAttributeValue(_attSystemUpload, out bool value))
                return value;

            return false;
        }

        public void SaveSchedulesUploadParameterToXml(XmlDocument xmlDoc)
        {
            var xmlRoot = xmlDoc.SelectSingleNode(_nodeSettingsName);
            var xmlSpec = xmlRoot.SelectSingleNode(_nodeSchedulesName);
            if (xmlSpec == null) 
                xmlSpec = xmlRoot.AddNode(_nodeSchedulesName);
            else 
                xmlSpec.RemoveAll();

            xmlSpec.AddAttribute(_attSystemUpload, SettingsHolder.UploadSchedulesInfo);
        }

        #region DisabledParameters
        /// <summary>
        /// For each Category node whose Id parses as a BuiltInCategory, collects the Name attribute
        /// of every child that has one.
        /// </summary>
        public Dictionary<BuiltInCategory, List<string>> LoadDisabledParametersFromXml(XmlDocument xmlDoc)
        {
            var res = new Dictionary<BuiltInCategory, List<string>>();
            if (xmlDoc == null)
                return res;

            try
            {
                // Without a Categories root the loop throws, and the catch returns the entries
                // gathered so far.
                var rootNode = xmlDoc.SelectSingleNode(_nodeDisabledRootName);
                foreach (XmlNode xmlCatNode in rootNode.ChildNodes)
                {
                    if (xmlCatNode.TryGetAttributeValue(_attCategoryId, out string id)
                        && Enum.TryParse(id, true, out BuiltInCategory cat))
                    {
                        var disabledPars = new List<string>();
                        foreach (XmlNode xmlParNode in xmlCatNode.ChildNodes)
                        {
                            if (xmlParNode.TryGetAttributeValue(_attName, out string par))
                                disabledPars.Add(par);
                        }

                        // A repeated category Id replaces the earlier list rather than merging
                        // with it.
                        res[cat] = disabledPars;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Failed to load disabled parameters\n Error: {ex.Message}");
            }

            return res;
        }

        /// <summary>
        /// Merges parameter states into disabled.xml, or builds a new document if the file is
        /// absent. The result is returned unsaved, and null input returns null.
        /// </summary>
        public XmlDocument CreateDisabledParametersXml(Dictionary<BuiltInCategory, List<ParameterEnableSettings>> disabledParametersByCategory, Autodesk.Revit.DB.Categories revitCategories)
        {
            if (disabledParametersByCategory == null)
                return null;

            var xmlDoc = new XmlDocument();
            var savePath = GetDisabledXmlFilePath();

            if (File.Exists(savePath))
            {
                // Load is not guarded, so an unreadable file throws to the caller. A file without
                // a Categories root is returned unchanged.
                xmlDoc.Load(savePath);
                var rootNode = xmlDoc.SelectSingleNode(_nodeDisabledRootName);
                if (rootNode != null)
                {
                    foreach (var cat in disabledParametersByCategory)
                    {
                        var nodeCat = rootNode.ChildNodes.OfType<XmlNode>()
                            .FirstOrDefault(n => n.GetAttributeValue(_attCategoryId) == cat.Key.ToString());

                        if (nodeCat != null)
                        {
                            foreach (var par in cat.Value)
                            {
                                var nodePar = nodeCat.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => n.GetAttributeValue(_attName) == par.Name);
                                // Only state changes alter the file. For example, if the file
                                // lists Mark and the input has Mark enabled and Comments disabled,
                                // Mark's node is removed and a Comments node is added.
                                if (nodePar != null)
                                {
                                    if (par.IsEnabled)
                                        nodeCat.RemoveChild(nodePar);
                                }
                                else if (!par.IsEnabled)
                                    AddDisabledParameterNodeToCategoryNode(nodeCat, par.Name);
                            }
                        }
                        else
                            AddCategoryNodeToDisabled(rootNode, cat, revitCategories);
                    }
                }
            }
            else //if file not exist create file schema
            {
                var xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "windows-1251", null);
                xmlDoc.AppendChild(xmldecl);
                var xmlNodeRoot = xmlDoc.CreateElement(_nodeDisabledRootName);
                xmlDoc.AppendChild(xmlNodeRoot);

                foreach (var cat in disabledParametersByCategory)
                    if (cat.Value != null && cat.Value.Any())
                        AddCategoryNodeToDisabled(xmlNodeRoot, cat, revitCategories);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Writes the enum as Id and GetCategoryName's text as Name, then adds only the disabled
        /// parameters as children.
        /// </summary>
        private void AddCategoryNodeToDisabled(XmlNode rootNode, KeyValuePair<BuiltInCategory, List<ParameterEnableSettings>> cat, Autodesk.Revit.DB.Categories revitCategories)
        {
            if (cat.Value == null || !cat.Value.Any())
                return;

            var nodeCat = rootNode.AddNode(_nodeCategoryName);
            nodeCat.AddAttribute(_attCategoryId, cat.Key);
            nodeCat.AddAttribute(_attName, GetCategoryName(cat.Key, revitCategories));
            foreach (var par in cat.Value)
            {
                if (!par.IsEnabled)
                    AddDisabledParameterNodeToCategoryNode(nodeCat, par.Name);
            }
        }

        private static void AddDisabledParameterNodeToCategoryNode(XmlNode nodeCat, string par)
        {
            var nodePar = nodeCat.AddNode(_nodeParameterName);
            nodePar.AddAttribute(_attName, par);
        }
        #endregion

        public string GetFileXmlPath()
        {
            string fileName = $"{_fileXmlName}.xml";
            return Path.Combine(RegistryTools.GetDataPathFromRegistry(), fileName);
        }

        public string GetDisabledXmlFilePath()
        {
            string fileName = $"{_disabledXmlName}.xml"; 
            return Path.Combine(RegistryTools.GetDataPathFromRegistry(), fileName);
        }

        /// <summary>
        /// Falls back to the enum member name when the document has no such category or the lookup
        /// throws.
        /// </summary>
        private string GetCategoryName(BuiltInCategory builtInCategory, Autodesk.Revit.DB.Categories revitCategories)
        {
            try
            {
                var cat = revitCategories.get_Item(builtInCategory);
                if (cat != null)
                    return cat.Name;
            }
            catch {}
            return builtInCategory.ToString();
        }
    }
}
