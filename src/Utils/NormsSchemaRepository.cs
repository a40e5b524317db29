/*
 * Maps each norm schema version, 1 through 10, to the extensible-storage schema GUID of every
 * stored model type, and answers lookups in both directions. Callers ask for a GUID or a Schema by
 * type and version, where a version of 0 or below means the current one. They get Guid.Empty or
 * null when the version or the type is absent. Reverse lookups turn a Schema or GUID back into a
 * version number, or -1 when nothing matches. The current version is the last key of the map, so a
 * new version is an entry appended with the next number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// Репозиторий схем для нормативных данных
    /// </summary>
    internal static class NormsSchemaRepository
    {
        #region Вспомогательные переменные
        /// <summary>
        /// Each version lists one GUID per type. NormsElementLayer, NormsParameter and
        /// NormFormulaParameter carry the same GUID in all ten versions, while NormsElement gets a
        /// new one in each. Types appear from a given version on: NormCorrection from 2,
        /// NormsStringParameter from 4 and CostInfo from 6.
        /// </summary>
        private static Dictionary<int, Dictionary<Type, Guid> > _versionMap = new Dictionary<int, Dictionary<Type, Guid> >()
        {
            { 1, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("400521F6-3785-468A-B878-86CB3F93B7BF") },
                                               { typeof(NormModel), new Guid("8425781C-5A0D-44AF-95B4-4FB3D9ED1A93") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("ACECA28D-C65A-4E5E-8F5F-7F63D2CECA25") }    
                                             }
            },
            { 2, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("A1F2ED39-53B6-48EB-A401-6524AAE50A95") },
                                               { typeof(NormModel), new Guid("70B73575-EE02-4C47-BA4D-A7AF56102483") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("B17B425C-C256-4D84-B416-D747125474C8") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") }
                                             }
            },
            { 3, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("8215F89E-6E0B-488D-A306-660FB4147A17") },
                                               { typeof(NormModel), new Guid("50E38A7E-4BB5-4A27-8759-71B73FFAB325") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("D1A34BF8-88FD-4E7E-843F-3AD07488B51E") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") }
                                             }
            },
            { 4, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("C46A0107-EEE5-4C1D-8026-267112B14122") },
                                               { typeof(NormModel), new Guid("50E38A7E-4BB5-4A27-8759-71B73FFAB325") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("D1A34BF8-88FD-4E7E-843F-3AD07488B51E") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") }   
                                             }
            },
            { 5, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("707810CF-2A5C-48DF-9DD9-29AD7D9DF0EE") },
                                               { typeof(NormModel), new Guid("53C4D263-839A-451E-99FB-93D42F3C9B13") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("0B264118-B769-4395-8375-4904323CD501") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") }   
                                             }
            },
            { 6, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("95B3E4B2-3FF9-4B08-8853-3AE1F7C9AA47") },
                                               { typeof(NormModel), new Guid("06817621-D563-4AD7-97A8-AFA108E18AED") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("FDD028EA-F695-48EA-9E13-0F6545D4D9C0") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") },
                                               { typeof(CostInfo), new Guid("2325B691-38BA-44B4-808A-69E4D7BE4786") }   
                                             }
            },
            { 7, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("F67629D7-F352-4228-B213-B267BD90858A") },
                                               { typeof(NormModel), new Guid("BBFE339F-EDFA-481E-8784-A5F692A6DE90") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("FDD028EA-F695-48EA-9E13-0F6545D4D9C0") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") },
                                               { typeof(CostInfo), new Guid("2325B691-38BA-44B4-808A-69E4D7BE4786") }   
                                             }
            },
            { 8, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("4CC42A71-DA06-4484-9A04-CDEEE707D921") },
                                               { typeof(NormModel), new Guid("BBFE339F-EDFA-481E-8784-A5F692A6DE90") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("FDD028EA-F695-48EA-9E13-0F6545D4D9C0") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") },
                                               { typeof(CostInfo), new Guid("2325B691-38BA-44B4-808A-69E4D7BE4786") }   
                                             }
            },
            { 9, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("0F62B646-3EBB-478B-B077-8FFA7BAB531F") },
                                               { typeof(NormModel), new Guid("750FFAB0-B486-4F32-BC32-933F7BFC5FA4") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("FDD028EA-F695-48EA-9E13-0F6545D4D9C0") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") },
                                               { typeof(CostInfo), new Guid("2325B691-38BA-44B4-808A-69E4D7BE4786") }   
                                             }
            },
            { 10, 
                new Dictionary<Type, Guid>() { { typeof(NormsElement), new Guid("012F0840-191E-4782-AC72-30AE3536ECD1") },
                                               { typeof(NormModel), new Guid("6904DAF7-F62B-43DE-AC47-234E08CFAF6F") },
                                               { typeof(NormsElementLayer), new Guid("B45D7EAE-CCC7-4F24-AB02-2984127038F0") },
                                               { typeof(NormsParameter), new Guid("36214E7D-58DB-4F65-A8B2-446694F8EC95") },
                                               { typeof(NormFormulaParameter), new Guid("32D47B83-4C3B-48F3-A0ED-278F5C510F8C") },
                                               { typeof(NormResource), new Guid("484624B8-E013-4D2A-B743-AC937329F879") },
                                               { typeof(NormCorrection), new Guid("AFCB32D8-3A8A-4137-8D32-227557BF4EEA") },
                                               { typeof(NormsStringParameter), new Guid("B0E5C81D-06ED-4087-97FC-8C403216CCC0") },
                                               { typeof(CostInfo), new Guid("2325B691-38BA-44B4-808A-69E4D7BE4786") }   
                                             }
            }
        
        };

        #endregion
        //------------------------------------------------------

        #region Свойства и методы области видимости
        //------------------------------------------------------

        /// <summary>
        /// Возвращает Schema для основного типа
        /// </summary>
        /// <param name="version">Версия схемы. Последняя версия по умолчанию</param>
        public static Schema GetSchema(int version = -1)
        {
            // Uses the NormsElement entry; for example, GetSchema(3) looks up the GUID listed for
            // NormsElement under version 3.
            return GetSchema(typeof(NormsElement), version);
        }

        /// <summary>
        /// Возвращает Schema по типу объекта
        /// </summary>
        /// <param name="version">Версия схемы. Последняя версия по умолчанию</param>
        public static Schema GetSchema(Type elementType, int version = -1)
        {
            var guid = GetSchemaGuid(elementType, version);
            // An unknown version, or a type missing from that version, stops here with null before
            // Schema.Lookup is called.
            if (guid == Guid.Empty)
            {
                return null;
            }

            // Schema.Lookup returns null when no schema with this GUID is loaded in the Revit
            // session, so a known GUID can still give null.
            return Schema.Lookup(guid);
        }

        /// <summary>
        /// Возвращает GUID Schema для основного типа
        /// </summary>
        /// <param name="version">Версия схемы. Последняя версия по умолчанию</param>
        public static Guid GetSchemaGuid(int version = -1)
        {
            // NormsUpgrader passes the document's stored version here to build its
            // ExtensibleStorageFilter; because each version has its own NormsElement GUID, the
            // filter matches only elements written under that version.
            return GetSchemaGuid(typeof(NormsElement), version);
        }
        
        /// <summary>
        /// Возвращает GUID Schema по типу объекта
        /// </summary>
        /// <param name="version">Версия схемы. Последняя версия по умолчанию</param>
        public static Guid GetSchemaGuid(Type elementType, int version = -1)
        {
            // A version of 0 or below, including the default -1, becomes the current version; the
            // Count check keeps Last from throwing on an empty map.
            if (version <= 0 && _versionMap.Count > 0)
            {
                version = CurrentVersion;
            }

	        Dictionary<Type, Guid> versionSchemas;
	        Guid schemaGuid;

	        // Two kinds of miss give Guid.Empty: a version not in the map, such as 11, and a type
	        // not listed for that version, such as NormCorrection with version 1.
	        if ( !_versionMap.TryGetValue(version, out versionSchemas) ||
		        !versionSchemas.TryGetValue(elementType, out schemaGuid) ) return Guid.Empty;

	        return schemaGuid;
        }

        //------------------------------------------------------

        public static int GetVersion(Schema schema)
        {
            // A null schema, or one that is no longer valid in Revit, yields -1 without its GUID
            // being read.
            if (schema == null || !schema.IsValidObject)
            {
                return -1;
            }

            return GetVersion(schema.GUID);
        }

        public static int GetVersion(Guid schemaGuid)
        {
            // Searches every type's GUID and returns the first version in enumeration order that
            // contains it. For this map, filled in ascending order and never modified, a GUID
            // shared by several versions resolves to the lowest: the NormsElementLayer GUID gives
            // 1. Only GUIDs unique to one version, such as each NormsElement one, identify a
            // version unambiguously.
            foreach (var pair in _versionMap)
            {
                if (pair.Value.ContainsValue(schemaGuid))
                    return pair.Key;
            }

            return -1;
        }

        //------------------------------------------------------

        public static int GetVersion(Type elementType, Guid schemaGuid)
        {
            // Restricted to the given type's entry, but shared GUIDs still resolve to the first
            // match: the NormModel GUID listed under both versions 3 and 4 returns 3.
            foreach (var pair in _versionMap)
            {
	            Guid guid;
                if (pair.Value.TryGetValue(elementType, out guid) && guid == schemaGuid)
                    return pair.Key;
            }

            return -1;
        }

        //------------------------------------------------------

        public static int CurrentVersion
        {
            // Last takes the key that the dictionary enumerates last; for this map, filled in
            // ascending order and never modified, that is 10. Every default-version lookup depends
            // on this value.
            get { return _versionMap.Keys.Last(); }
        }

		#endregion // Методы области видимости
    }
}
