/*
 * Keeps the add-in's settings for the session: the categories left out of estimates, the MEP
 * systems whose linked elements are exported, whether schedules are uploaded, and the parameters
 * disabled per category. Each value is read from the settings files in the data folder on first
 * use, and SaveSettings / SaveDisabledParametersByCategory write them back through XmlSettings.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.VMProxy;

namespace Valbevel.RalraVia.Holders
{
    /// <summary>
    /// Caches the add-in's settings in static fields that start as null and are filled from XML on
    /// first read. The three properties and GetDisabledParameters fall back to loaders that parse
    /// the settings file at GetFileXmlPath, or the disabled-parameters file at
    /// GetDisabledXmlFilePath, and store the result. The public Load methods can also be called to
    /// reread a file. The save methods update the caches and write the file, so later reads return
    /// what was saved without touching the disk.
    /// </summary>
    public static class SettingsHolder
    {
        /// <summary>
        /// One XmlSettings instance does all parsing, document building and path lookup for both
        /// files.
        /// </summary>
        private static readonly XmlSettings _xmlSettings = new XmlSettings();
        private static Dictionary<BuiltInCategory, string> _disabledCategories;
        private static Dictionary<MepSystems, bool> _linkedSystemsSettings;
        /// <summary>
        /// Nullable so that a stored false is told apart from not yet loaded.
        /// </summary>
        private static bool? _uploadSchedulesInfo;
        private static Dictionary<BuiltInCategory, List<string>> _disabledParameters;

        /// <summary>
        /// A null result from the loader is not cached, so in that case every read calls the loader
        /// again; the same holds for LinkedSystemsSettings.
        /// </summary>
        public static Dictionary<BuiltInCategory, string> DisabledCategories =>
            _disabledCategories ?? LoadDisabledCategories();

        public static Dictionary<MepSystems, bool> LinkedSystemsSettings =>
            _linkedSystemsSettings ?? LoadLinkedSystemsSettings();

        public static bool UploadSchedulesInfo => _uploadSchedulesInfo ?? LoadSchedulesUploadSettings();

        public static Dictionary<BuiltInCategory, string> LoadDisabledCategories()
        {
            return _disabledCategories = _xmlSettings.LoadDisabledCategoriesFromXml(LoadXml(_xmlSettings.GetFileXmlPath()));
        }

        public static Dictionary<MepSystems, bool> LoadLinkedSystemsSettings()
        {
            return _linkedSystemsSettings = _xmlSettings.LoadLinkedSystemsSettingsFromXml(LoadXml(_xmlSettings.GetFileXmlPath()));
        }

        public static bool LoadSchedulesUploadSettings()
        {
            XmlDocument xmlDoc = LoadXml(_xmlSettings.GetFileXmlPath());
            // A missing settings file yields false, and that false is cached like a value read
            // from the file.
            _uploadSchedulesInfo = xmlDoc != null && _xmlSettings.LoadSchedulesUploadParameterFromXml(xmlDoc);
            return _uploadSchedulesInfo.Value;
        }

        /// <summary>
        /// Parameter names disabled for the category; empty when none are.
        /// </summary>
        public static List<string> GetDisabledParameters(BuiltInCategory category)
        {
            // Loaded once from the separate disabled-parameters file; when that file is missing,
            // LoadXml hands null to XmlSettings.
            if (_disabledParameters == null)
                _disabledParameters = _xmlSettings.LoadDisabledParametersFromXml(LoadXml(_xmlSettings.GetDisabledXmlFilePath()));
            // A category that is present returns the cached list itself, so changes to it alter
            // the cache; an absent category gets a new empty list on each call, which is kept
            // nowhere.
            return _disabledParameters.TryGetValue(category, out var names) ? names : new List<string>();
        }

        public static void SaveSettings(Dictionary<BuiltInCategory, string> disabledCategories,
            Dictionary<MepSystems, bool> linkedSystemsSettings, bool uploadSchedulesInfo)
        {
            // Copies are cached so later changes to the caller's dictionaries don't reach the
            // stored settings.
            _disabledCategories = new Dictionary<BuiltInCategory, string>(disabledCategories);
            _linkedSystemsSettings = new Dictionary<MepSystems, bool>(linkedSystemsSettings);
            _uploadSchedulesInfo = uploadSchedulesInfo;

            // All three settings go into one document, which replaces the whole settings file.
            XmlDocument xmlDoc = _xmlSettings.ParseDisabledCategoriesToXml();
            _xmlSettings.SaveLinkedSystemsSettingsToXml(xmlDoc);
            _xmlSettings.SaveSchedulesUploadParameterToXml(xmlDoc);
            xmlDoc.Save(_xmlSettings.GetFileXmlPath());
        }

        public static void SaveDisabledParametersByCategory(
            Dictionary<BuiltInCategory, List<ParameterEnableSettings>> parametersByCategory, Categories revitCategories)
        {
            XmlDocument xmlDoc = _xmlSettings.CreateDisabledParametersXml(parametersByCategory, revitCategories);
            // When XmlSettings builds no document, nothing is written and the cache keeps its old
            // values.
            if (xmlDoc == null)
                return;
            xmlDoc.Save(_xmlSettings.GetDisabledXmlFilePath());
            // The cache is refilled from the document just saved rather than by reading the file
            // again.
            _disabledParameters = _xmlSettings.LoadDisabledParametersFromXml(xmlDoc);
        }

        private static XmlDocument LoadXml(string path)
        {
            // A missing file gives null instead of an exception; a file that exists but is not
            // well-formed XML makes Load throw.
            if (!File.Exists(path))
                return null;
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(path);
            return xmlDoc;
        }
    }
}
