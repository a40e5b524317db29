/*
 * Maps settings schema versions 1 through 6 to one extensible-storage GUID each, in the same way
 * as the norm repository but with a single type. A version of 0 or below means the current
 * version, the last key, which is 6. Unknown versions give Guid.Empty and a null Schema, and the
 * reverse lookup returns -1 when no GUID matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.Utils
{
    internal static class SettingsSchemaRepository
    {
        #region Вспомогательные переменные
        private static Dictionary<int,Guid> _versionMap = new Dictionary<int,Guid>()
        {
            {1, new Guid("6428D59B-56B1-4C8C-A302-EE1E79824ED4")},
            {2, new Guid("13B9FD4E-9D5B-4095-A80E-60EA4567AD04")},
            {3, new Guid("27316562-658B-4F13-902D-45C98552FCCF")},
            {4, new Guid("07961FC4-9E86-44E9-A04D-B3E7E03A32E0")},
            {5, new Guid("9EC7E8F6-3E3B-42C1-836F-42CFA0514453")},
            {6, new Guid("29831936-0770-4153-A7FF-55AF56BD6F4B")},
        };

        #endregion
        //------------------------------------------------------

        #region Свойства и методы области видимости
        //------------------------------------------------------

        /// <summary>
        /// Возвращает Schema настроек
        /// </summary>
        /// <param name="version">Версия схемы. Последняя версия по умолчанию</param>
        public static Schema GetSchema(int version = -1)
        {
            var guid = GetSchemaGuid(version);
            // The result is null both when the version is unknown and, below, when Schema.Lookup
            // finds no loaded schema for the GUID.
            if (guid == Guid.Empty)
            {
                return null;
            }

            return Schema.Lookup(guid);
        }

        /// <summary>
        /// Возвращает GUID Schema настроек
        /// </summary>
        /// <param name="version">Версия схемы. Последняя версия по умолчанию</param>
        public static Guid GetSchemaGuid(int version = -1)
        {
            // Example: GetSchemaGuid() and GetSchemaGuid(0) both return the version-6 GUID, while
            // GetSchemaGuid(7) returns Guid.Empty.
            if (version <= 0 && _versionMap.Count > 0)
            {
                version = CurrentVersion;
            }
            
            if (!_versionMap.ContainsKey(version))
            {
                return Guid.Empty;
            }

            return _versionMap[version];
        }

        //------------------------------------------------------

        public static int GetVersion(Schema schema)
        {
            if (schema == null || !schema.IsValidObject)
            {
                return -1;
            }

            return GetVersion(schema.GUID);
        }

        public static int GetVersion(Guid schemaGuid)
        {
            foreach (var pair in _versionMap)
            {
                // Each version has a distinct GUID here, so at most one key matches.
                if (pair.Value == schemaGuid)
                    return pair.Key;
            }

            return -1;
        }

        //------------------------------------------------------

        public static int CurrentVersion
        {
            // The last key of an ascending, unmodified map, currently 6; UpgradeSettings compares
            // the document's stored version with it.
            get { return _versionMap.Keys.Last(); }
        }

#endregion // Методы области видимости
    }
}
