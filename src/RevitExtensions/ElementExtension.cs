/*
 * Classifies model elements, resolves parameter values for the estimate, finds an element's level
 * and reads or clears the NormsElement data kept in the element's extensible storage. Numeric
 * lookups start at TryGetParameterValueEx, which tries each '|'-separated name in turn: first
 * against user parameters saved in NormsElement, then through TryGetParameterValue.
 * TryGetParameterValue handles material-quantity names first, then tries instance parameters, then
 * type parameters, then the host type's compound-structure layer when a layer id is given. Text
 * lookups follow the same instance, type and layer chain, but without the user-parameter or
 * material steps. Numbers are converted from Revit internal units to the add-in's base units by
 * the Utils conversion extensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static partial class ElementExtension
    {
        /// <summary>
        /// Name suffixes that turn a numeric request into a material quantity query;
        /// IsMaterialParam treats everything before the last dot as the material name, so a request
        /// "M1" plus this suffix asks for the volume of the material named "M1".
        /// </summary>
        private const string _matVolumeParamName = ".Объем_материала";
        private const string _matAreaParamName = ".Площадь_материала";
        private const string _matPaintAreaParamName = ".Площадь_поверхности_материала";

        /// <summary>
        /// Checks run in a fixed order: no category, group and assembly membership, model category,
        /// view-specific, invalid or excluded categories, disabled categories, then the accept
        /// rules. Moving the group and assembly tests below the model-category test would change
        /// their result, because those elements are judged only by their members.
        /// </summary>
        public static bool IsPhysicalElement(this Element e, bool fromCategoriesSettings = false)
        {
            if (e.Category == null)
            {
                return false;
            }
            // A group counts as physical when any member does; the recursive call uses the default
            // fromCategoriesSettings, so members are also checked against disabled categories.
            if (e.GetType() == typeof(Group))
            {
                ICollection<ElementId> ids = (e as Group).GetMemberIds();
                return ids.Any(id => e.Document.GetElement(id).IsPhysicalElement());
            }
            if (e.GetType() == typeof(AssemblyInstance))
            {
                ICollection<ElementId> ids = (e as AssemblyInstance).GetMemberIds();
                return ids.Any(id => e.Document.GetElement(id).IsPhysicalElement());
            }
            // Annotation, analytical and internal categories end here; only model categories go
            // on.
            if (e.Category.CategoryType != CategoryType.Model)
            {
                return false;
            }
            // Elements drawn in a single view, such as detail items, have no place in the model
            // and are rejected.
            if (e.ViewSpecific)
            {
                return false;
            }
            // A category that maps to no built-in category is rejected before any of the
            // category-specific rules below.
            BuiltInCategory catEnum = e.Category.GetBuiltInCategory();
            if (catEnum == BuiltInCategory.INVALID)
            {
                return false;
            }
            // These model categories are not counted as physical, so they are rejected before the
            // accept rules.
            if (
                catEnum == BuiltInCategory.OST_HVAC_Zones ||
                catEnum == BuiltInCategory.OST_Lines ||
                catEnum == BuiltInCategory.OST_Mass ||
                catEnum == BuiltInCategory.OST_SketchLines)
            {
                return false;
            }
            // When the call comes from the category settings, the disabled state is ignored, so
            // elements of disabled categories still pass this point.
            if (!fromCategoriesSettings && e.Category.IsDisabled())
            {
                return false;
            }
            // Parts, rooms and MEP spaces are accepted before the subcategory test below, which
            // they would not otherwise need to pass.
            if (catEnum == BuiltInCategory.OST_Parts)
            {
                return true;
            }
            if (catEnum == BuiltInCategory.OST_Rooms || catEnum == BuiltInCategory.OST_MEPSpaces)
            {
                return true;
            }
            // INVALID stays in place for top-level categories; the final test also checks Parent
            // itself, so this default is never compared.
            BuiltInCategory parentCategoryEnum = BuiltInCategory.INVALID;
            if (e.Category.Parent != null)
            {
                parentCategoryEnum = e.Category.Parent.GetBuiltInCategory();
            }
            // Top-level categories that allow subcategories are accepted. Subcategories such as
            // stair runs or wall sweeps are accepted only when their parent is stairs, railings,
            // roofs, floors or walls.
            return e.Category.CanAddSubcategory ||
                   (e.Category.Parent != null && (parentCategoryEnum == BuiltInCategory.OST_Stairs ||
                                                  parentCategoryEnum == BuiltInCategory.OST_StairsRailing ||
                                                  parentCategoryEnum == BuiltInCategory.OST_Roofs ||
                                                  parentCategoryEnum == BuiltInCategory.OST_Floors ||
                                                  parentCategoryEnum == BuiltInCategory.OST_Walls));
        }

        /// <summary>
        /// Можно ли элемент пометить Эти категории можно изменить QtoExcelView.Init()
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static bool CanContainsMaterials(this Element element)
        {
            // Three filters apply in sequence: the element must be physical with the
            // disabled-category check on, its category must report material quantities, and its
            // built-in category must be listed in _allowedCategoriesForMaterials.
            if (!element.IsPhysicalElement())
            {
                return false;
            }

            if (!element.Category.HasMaterialQuantities)
            {
                return false;
            }
            var bic = element.Category.GetBuiltInCategory();
            return _allowedCategoriesForMaterials.Contains(bic);
        }

        /// <summary>
        /// Built-in categories that CanContainsMaterials accepts; a category missing here is
        /// refused even when it is physical and reports material quantities.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> _allowedCategoriesForMaterials =
            new HashSet<BuiltInCategory>()
            {
                BuiltInCategory.OST_Stairs,
                BuiltInCategory.OST_StairsRuns,
                BuiltInCategory.OST_StairsRailing,
                BuiltInCategory.OST_StairsRailingBaluster,
                BuiltInCategory.OST_StairsSupports,
                BuiltInCategory.OST_StairsLandings,
                BuiltInCategory.OST_StairsStringerCarriage,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_Ramps,
                BuiltInCategory.OST_Planting,
                BuiltInCategory.OST_IOSModelGroups
            };

        /// <summary>
        /// Compares the display text of the base-level parameter with the given level string, so
        /// the caller passes a level name, not an id. Only stairs and stair railings are matched;
        /// elements of every other category, or with no category, return false.
        /// </summary>
        public static bool IsFindLevelInParam(this Element e, string level)
        {
            if (e.Category == null)
            {
                return false;
            }
            BuiltInCategory catEnum = e.Category.GetBuiltInCategory();
            if (catEnum == BuiltInCategory.OST_Stairs)
            {
                return (e.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM).AsValueString() ==
                        level);
            }
            if (catEnum == BuiltInCategory.OST_StairsRailing)
            {
                return (e.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM).AsValueString() ==
                        level);
            }
            return false;
        }

        /// <summary>
        /// Возвращает нормы для элемента
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static NormsElement GetNormsElement(this Element element)
        {
            // GetOrCreateSchema supplies the schema used for the lookup. A missing or invalid
            // entity yields null, and callers treat that as "no estimate data".
            Entity entity = element.GetEntity(NormsElement.GetOrCreateSchema());
            if (entity != null && entity.IsValid())
            {
                return new NormsElement(entity);
            }
            return null;
        }

        /// <summary>
        /// Возвращает имя семейства элемента
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static string GetFamilyName(this Element element)
        {
            // Параметр элемента ALL_MODEL_FAMILY_NAME
            string familyName = element.get_Parameter(BuiltInParameter.ALL_MODEL_FAMILY_NAME)?.AsString();

            // Two parameters are tried in turn, each miss is logged at Info level, and an empty
            // string is returned when both are absent. Callers therefore never receive null from
            // this method.
            if (familyName == null)
            {
                Logger.Info("ElementExtension.GetFamilyName",
                    $"У элемента с Id {element.Id} BuiltInParameter.ALL_MODEL_FAMILY_NAME не установлен.");

                // Параметр типа ELEM_FAMILY_PARAM
                familyName = element.get_Parameter(BuiltInParameter.ELEM_FAMILY_PARAM)
                    ?.AsValueString();

                if (familyName == null)
                {
                    Logger.Info("ElementExtension.GetFamilyName",
                        $"У элемента с Id {element.Id} BuiltInParameter.ELEM_FAMILY_PARAM не установлен. Некорректно установлено семейство(?).");

                    familyName = string.Empty;
                }
            }
            return familyName;
        }

        /// <summary>
        /// Возвращает имя типоразмера
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static string GetTypeName(this Element element)
        {
            // An empty or missing type name falls back to the element's own Name.
            string type = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM)?.AsValueString();
            if (string.IsNullOrEmpty(type))
            {
                type = element.Name;
            }
            return type;
        }

        /// <summary>
        /// Возвращает состояние наличия нормативов в элементе
        /// </summary>
        /// <param name="element"></param>
        /// <param name="includeSubElementNorms">Проверять ли нормативы на дочерних элементах?</param>
        /// <returns></returns>
        public static bool HasNorms(this Element element, bool includeSubElementNorms = true,
            bool includeElementsWithEstimateNoOnly = false)
        {
            // An element with its own norms returns true at once. With
            // includeElementsWithEstimateNoOnly set, an element that has NormsElement data is
            // decided by HasEstimateNo alone, and its sub-components are not examined.
            NormsElement normsElement = element.GetNormsElement();
            if (normsElement != null)
            {
                if (normsElement.HasNorms)
                {
                    return true;
                }
                if (includeElementsWithEstimateNoOnly)
                {
                    return normsElement.HasEstimateNo;
                }
            }
            // Only FamilyInstance elements have sub-components here; any other element type gives
            // null and falls through to false.
            if (includeSubElementNorms)
            {
                ICollection<ElementId> subComponents = (element as FamilyInstance)?.GetSubComponentIds();
                if (subComponents != null && subComponents.Count > 0)
                {
                    IEnumerable<Element> subComponentElements = subComponents.Select(id => element.Document.GetElement(id));
                    // Nested sub-components are searched recursively with the estimate-number flag
                    // off, so at these levels only real norms count. Any() stops at the first
                    // sub-component that has them.
                    if (subComponentElements.Any(sub => sub.HasNorms(true, false)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Возвращает значение свойства IsIgnored
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static bool IsIgnoredElement(this Element element)
        {
            // An element with no NormsElement data is reported as not ignored.
            bool result = false;
            NormsElement normsElement = element.GetNormsElement();
            if (normsElement != null)
            {
                return normsElement.IsIgnored;
            }
            return result;
        }

        /// <summary>
        /// SetEntity changes the document, so a Revit transaction must be open when this runs.
        /// Sub-components of a FamilyInstance are cleared recursively, whether or not the parent
        /// held any data.
        /// </summary>
        public static void RemoveNorms(this Element element)
        {
            Document revitDoc = element.Document;
            NormsElement normsElement = element.GetNormsElement();
            if (normsElement != null)
            {
                // The data is cleared in memory first and then written back through
                // CreateExtensibleStorage. Without the SetEntity call the element would keep its
                // old entity.
                normsElement.RemoveNorms();
                // Previously exported data is marked changed, and after the write the document is
                // flagged through SetNeedReExportFlag, so the removal is picked up by the next
                // export.
                if (normsElement.IsExported)
                {
                    normsElement.IsChanged = true;
                }
                element.SetEntity(normsElement.CreateExtensibleStorage());
                if (normsElement.IsExported)
                {
                    revitDoc.SetNeedReExportFlag(false, true);
                }
            }
            ICollection<ElementId> subComponents = (element as FamilyInstance)?.GetSubComponentIds();
            if (subComponents != null)
            {
                foreach (Element subComponent in subComponents.Select(id => revitDoc.GetElement(id)))
                {
                    RemoveNorms(subComponent);
                }
            }
        }

        /// <summary>
        /// Пытаемся получить значение параметра, используя название (с учетом слоев)
        /// </summary>
        /// <param name="element"></param>
        /// <param name="paramName"></param>
        /// <param name="layerId"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool TryGetParameterValue(this Element element, string paramName, int layerId, out double val, 
            out ParameterType parameterType)
        {
            // A name carrying a material-quantity suffix is answered only by the material lookup;
            // if that fails, no instance, type or layer parameter with the same text is tried.
            if (IsMaterialParam(paramName, out string matName, out MaterialParameterType matParType))
            {
                return TryGetMaterialParam(element, matName, matParType, out val, out parameterType);
            }
            // Instance parameters win over type parameters. The layer lookup runs only for layerId
            // >= 0 and can throw when the host type has no compound structure or no layer with
            // that id.
            if (TryElementParam(element, paramName, out val, out parameterType))
            {
                return true;
            }
            if (TryTypeParam(element, paramName, out val, out parameterType))
            {
                return true;
            }
            if ((layerId >= 0) && (TryLayerParam(element, paramName, layerId, out val, out parameterType)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Alternatives are separated by '|' and the first one that resolves wins. For "A|B", A is
        /// tried as a user parameter, then through TryGetParameterValue, and only then is B tried.
        /// paramName must not be null, because it is split before anything else.
        /// </summary>
        public static bool TryGetParameterValueEx(this Element element, string paramName, int layerId, out double val,
            out ParameterType parameterType)
        {
            bool found = false;
            val = 0;
            parameterType = ParameterType.Invalid;
            string[] paramNames = paramName.Split('|');
            int i = 0;
            while (!found && i < paramNames.Length)
            {
                string name = paramNames[i++];
                // The NormsElement is read again for every alternative. A user parameter stored
                // for this name and layer overrides any model parameter with the same name.
                NormsElement normsElement = element.GetNormsElement();
                if (normsElement != null)
                {
                    NormsParameter normsParameter = normsElement.FindUserParameter(name, layerId);
                    if (normsParameter != null)
                    {
                        // User values are stored in their NormUnit and converted to base units
                        // here, and the parameter type is derived from the same unit string.
                        val = normsParameter.Value.ConvertUserParameterToBase(normsParameter.NormUnit);
                        parameterType = normsParameter.NormUnit.GetParameterTypeFromUnitString();
                        found = true;
                    }
                }
                if (!found)
                {
                    found = element.TryGetParameterValue(name, layerId, out val, out parameterType);
                }
            }
            return found;
        }

        public static bool TryGetTextParameterValue(this Element element, string paramName, int layerId, out string val)
        {
            // Follows the same instance, type and layer order as the numeric lookup. No
            // material-suffix or user-parameter step is applied, and val is left empty when
            // nothing matches.
            if (TryElementTextParam(element, paramName, out val))
            {
                return true;
            }
            if (TryTypeTextParam(element, paramName, out val))
            {
                return true;
            }
            if ((layerId >= 0) && (TryLayerTextParam(element, paramName, layerId, out val)))
            {
                return true;
            }
            return false;
        }

        public static ElementId GetLevelIdEx(this Element element)
        {
            // Для некоторых элементов Element.LevelId == ElementId.InvalidElementId
            ElementId levelId = element.LevelId;
            // A valid LevelId is returned straight away; the fallbacks below run only when the
            // element reports no level of its own.
            if (levelId != ElementId.InvalidElementId)
            {
                return levelId;
            }
            // The host's level is kept only as the last-resort result. Any level found in a
            // parameter below replaces it.
            ElementId hostId = GetHostId(element);
            if (hostId != ElementId.InvalidElementId)
            {
                levelId = element.Document.GetElement(hostId).LevelId;
            }
            // For family instances, the first of these level parameters found with a valid id is
            // returned, ahead of the host's level.
            if (element is FamilyInstance)
            {
                HashSet<BuiltInParameter> bipSet = new HashSet<BuiltInParameter>
                {
                    BuiltInParameter.FAMILY_TOP_LEVEL_PARAM,
                    BuiltInParameter.FAMILY_LEVEL_PARAM,
                    BuiltInParameter.FAMILY_WORK_PLANE,
                    BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM
                };
                foreach (BuiltInParameter bip in bipSet)
                {
                    Parameter levelParam = element.get_Parameter(bip);
                    if (levelParam != null && levelParam.AsElementId() != ElementId.InvalidElementId)
                    {
                        return levelParam.AsElementId();
                    }
                }
            }
            // An element without a category returns InvalidElementId at this point, even when a
            // host level was found above.
            if (element.Category == null)
            {
                return ElementId.InvalidElementId;
            }
            BuiltInCategory catEnum = element.Category.GetBuiltInCategory();
            // Each of the following category cases reads that category's own base or reference
            // level parameter. When the parameter is absent or empty, the next case is tried, and
            // in the end the host level or InvalidElementId is returned.
            if (catEnum == BuiltInCategory.OST_Rebar)
            {
                Parameter rp = element.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
                if (rp != null && rp.AsElementId() != ElementId.InvalidElementId)
                {
                    return rp.AsElementId();
                }
            }
            if (catEnum == BuiltInCategory.OST_Roofs)
            {
                Parameter rfp = element.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM);
                if (rfp != null && rfp.AsElementId() != ElementId.InvalidElementId)
                {
                    return rfp.AsElementId();
                }
            }
            if (catEnum == BuiltInCategory.OST_Stairs)
            {
                Parameter sp = element.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM);
                if (sp != null && sp.AsElementId() != ElementId.InvalidElementId)
                {
                    return sp.AsElementId();
                }
            }
            if (catEnum == BuiltInCategory.OST_StairsRailing)
            {
                Parameter srp = element.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM);
                if (srp != null && srp.AsElementId() != ElementId.InvalidElementId)
                {
                    return srp.AsElementId();
                }
            }
            if (catEnum == BuiltInCategory.OST_Floors)
            {
                Parameter fp = element.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                if (fp != null && fp.AsElementId() != ElementId.InvalidElementId)
                {
                    return fp.AsElementId();
                }
            }
            if (catEnum == BuiltInCategory.OST_StructuralFraming)
            {
                Parameter sfp = element.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                if (sfp != null && sfp.AsElementId() != ElementId.InvalidElementId)
                {
                    return sfp.AsElementId();
                }
            }
            if (catEnum == BuiltInCategory.OST_PipeCurves)
            {
                Parameter pcp = element.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                if (pcp != null && pcp.AsElementId() != ElementId.InvalidElementId)
                {
                    return pcp.AsElementId();
                }
            }
            return levelId;
        }

        /// <summary>
        /// Возвращает материалы, которыми покрашены грани элемента
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static List<Material> GetPaintedMaterials(this Element element)
        {
            // Geometry is read with default Options, and only Solid objects at the top level of
            // that geometry are examined. The list may hold the same material several times when
            // it is painted on several faces.
            List<Material> materials = new List<Material>();
            GeometryElement geometry = element.get_Geometry(new Options());
            if (geometry == null)
                return materials;
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is Solid)
                {
                    foreach (Face face in (geometryObject as Solid).Faces)
                    {
                        materials.AddRange(GetPaintedMaterialsFromFace(element, face));
                    }
                }
            }
            return materials;
        }

        /// <summary>
        /// Paint applied to the whole face is read first, then the method recurses into each region
        /// of a split face, so paint on sub-regions is collected as well.
        /// </summary>
        private static List<Material> GetPaintedMaterialsFromFace(Element element, Face face)
        {
            List<Material> materials = new List<Material>();

            // Для граней
            if (element.Document.IsPainted(element.Id, face))
            {
                ElementId materialId = element.Document.GetPaintedMaterial(element.Id, face);
                if (materialId != ElementId.InvalidElementId)
                {
                    // The id is resolved with an "as Material" cast before it is added to the
                    // list.
                    Material material = element.Document.GetElement(materialId) as Material;
                    materials.Add(material);
                }
            }
            if (face.HasRegions)
            {
                foreach (Face regionFace in face.GetRegions())
                {
                    materials.AddRange(GetPaintedMaterialsFromFace(element, regionFace));
                }
            }
            return materials;
        }

        /// <summary>
        /// Пытаемся получить значение параметра (по имени) из свойств элемента
        /// </summary>
        /// <param name="element"></param>
        /// <param name="paramName"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool TryElementParam(Element element, string paramName, out double val, out ParameterType parameterType)
        {
            // Names are matched case-insensitively under the current culture, and the first
            // parameter with a matching name decides the result. If it has no value the search
            // stops with false, without looking for another parameter of the same name.
            val = 0;
            parameterType = ParameterType.Invalid;
            if (element == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }
            foreach (Parameter par in element.Parameters)
            {
                if (!paramName.Equals(par.Definition.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                // Параметр найден, но без значения
                if (!par.HasValue)
                {
                    break;
                }
                // The definition's type is set before conversion, so a matching text or element-id
                // parameter returns false with parameterType still set.
                parameterType = par.Definition.ParameterType;
                return TryGetValueFromParameter(par, out val);
            }
            return false;
        }

        // Более точные результаты, так как чаще нужны параметры именно типоразмера
        private static bool TryTypeParam(Element element, string paramName, out double val, out ParameterType parameterType)
        {
            // The type element is found through the id held in ELEM_TYPE_PARAM. If that id
            // resolves to no element, TryElementParam rejects the null and the result is false.
            val = 0;
            parameterType = ParameterType.Invalid;
            if (element == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }
            Parameter typeParam = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
            if (typeParam != null)
            {
                ElementId typeId = typeParam.AsElementId();
                return TryElementParam(element.Document.GetElement(typeId), paramName, out val, out parameterType);
            }
            return false;
        }

        /// <summary>
        /// Layer values come from the host type's compound structure, which GetHostObjAttributes
        /// provides; a null result there ends in false.
        /// </summary>
        private static bool TryLayerParam(Element element, string paramName, int layerId, out double val, out ParameterType parameterType)
        {
            val = 0;
            parameterType = ParameterType.Invalid;
            if ((element == null) || (layerId < 0))
            {
                return false;
            }
            return TryGetValueFromHostObject(GetHostObjAttributes(element), paramName, layerId, out val, out parameterType);
        }

        /// <summary>
        /// Unlike the text variant, this method throws when the host type has no compound structure
        /// or no layer with layerId, so numeric layer requests for a missing layer surface as
        /// exceptions to the caller.
        /// </summary>
        private static bool TryGetValueFromHostObject(HostObjAttributes hostObj, string paramName, int layerId, out double val, out ParameterType parameterType)
        {
            val = 0;
            parameterType = ParameterType.Invalid;
            if (string.IsNullOrWhiteSpace(paramName) || (hostObj == null) || (layerId < 0))
            {
                return false;
            }
            CompoundStructure cs = hostObj.GetCompoundStructure();
            if (cs == null)
            {
                throw new Exception(
                    $"Отсутствуют слои в элементе {hostObj.UniqueId}!");
            }
            CompoundStructureLayer layer =
                cs.GetLayers().FirstOrDefault(l => l.LayerId == layerId);
            if (layer == null)
            {
                throw new Exception(
                    $"Отсутствуют слой {layerId} в элементе {hostObj.UniqueId}!");
            }
            // Для Area и Line нужно найти материал, т.к нам указан только индекс слоя
            if (!paramName.Equals("Толщина", StringComparison.CurrentCultureIgnoreCase))
            {
                Material material = hostObj.Document.GetElement(layer.MaterialId) as Material ?? hostObj.GetMaterial(layer.Function);
                return TryElementParam(material, paramName, out val, out parameterType);
            }
            // Иначе возвращаем толщину слоя
            val = layer.Width;
            parameterType = ParameterType.Length;
            return true;
        }
        /// <summary>
        /// Пытаемся получить текстовое значение параметра (по имени) из свойств элемента
        /// </summary>
        /// <param name="element"></param>
        /// <param name="paramName"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool TryElementTextParam(Element element, string paramName, out string val)
        {
            // Finds the first parameter whose name matches, case-insensitively under the current
            // culture. A match that has no value or is not a string ends the search with false,
            // even if a later parameter has the same name.
            val = string.Empty;
            if (element == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }
            foreach (Parameter par in element.Parameters)
            {
                if (!paramName.Equals(par.Definition.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                if (!par.HasValue || par.StorageType != StorageType.String)
                {
                    break;
                }
                return TryGetTextValueFromParameter(par, out val);
            }
            return false;
        }

        // Более точные результаты, так как чаще нужны параметры именно типоразмера
        private static bool TryTypeTextParam(Element element, string paramName, out string val)
        {
            // Uses the same type resolution as TryTypeParam, but returns text values.
            val = string.Empty;
            if (element == null || string.IsNullOrWhiteSpace(paramName))
            {
                return false;
            }
            Parameter typeParam = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
            if (typeParam != null)
            {
                ElementId typeId = typeParam.AsElementId();
                return TryElementTextParam(element.Document.GetElement(typeId), paramName, out val);
            }
            return false;
        }

        private static bool TryLayerTextParam(Element element, string paramName, int layerId, out string val)
        {
            val = string.Empty;
            if ((element == null) || (layerId < 0))
            {
                return false;
            }
            // Layer text comes from the material of the layer with layerId in the host type's
            // compound structure.
            return TryGetTextValueFromHostObject(GetHostObjAttributes(element), paramName, layerId, out val);
        }

        private static bool TryGetTextValueFromHostObject(HostObjAttributes hostObj, string paramName, int layerId, out string val)
        {
            val = string.Empty;
            // A missing host type, compound structure or layer gives false here instead of an
            // exception, in contrast to the numeric TryGetValueFromHostObject.
            CompoundStructure cs = hostObj?.GetCompoundStructure();
            if (cs == null)
            {
                return false;
            }
            CompoundStructureLayer layer = cs.GetLayers().FirstOrDefault(l => l.LayerId == layerId);
            if (layer == null)
            {
                return false;
            }
            Material material = hostObj.Document.GetElement(layer.MaterialId) as Material ??
                                hostObj.GetMaterial(layer.Function);
            return TryElementTextParam(material, paramName, out val);
        }
        /// <summary>
        /// Попытаться получить значение из параметра
        /// </summary>
        /// <param name="par"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool TryGetValueFromParameter(Parameter par, out double val)
        {
            // Double parameters are converted to base units according to their ParameterType.
            // Integer parameters are returned unchanged, so 3 becomes 3.0, except Yes/No
            // parameters. Text and element-id parameters give false.
            val = 0;
            // Пересчитываем величину из внутренних единиц Revit (футы) в метрические единицы
            if (par.StorageType == StorageType.Double)
            {
                double internalValue = par.AsDouble();
                val = internalValue.ConvertParameterFromInternalUnitsToBase(par.Definition.ParameterType);
                // Если базовый тип единиц не определен, дополнительно пересчитываем в соответствии с DisplayUnitType
                if (par.Definition.ParameterType.GetBaseUnitType() == UnitType.UT_Undefined)
                {
                    DisplayUnitType dut = par.DisplayUnitType;
                    val = UnitUtils.ConvertFromInternalUnits(val, dut);
                    string unit = dut.ConvertUnitTypeToString();
                    val = val.ConvertUserParameterToBase(unit);
                }
                return true;
            }
            // если не пошло, то приводим к целочисленному значению
            if (par.StorageType == StorageType.Integer && par.Definition.ParameterType != ParameterType.YesNo)
            {
                val = par.AsInteger();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Попытаться получить значение из параметра
        /// </summary>
        /// <param name="par"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        private static bool TryGetTextValueFromParameter(Parameter par, out string val)
        {
            // Only string-stored parameters produce a value; AsString may still return null for
            // them.
            val = string.Empty;
            if (par.StorageType == StorageType.String)
            {
                val = par.AsString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Selects which material quantity TryGetMaterialParam reads; Undefined means the name
        /// carries none of the material suffixes.
        /// </summary>
        enum MaterialParameterType { Undefined, Volume, Area, PaintArea }; 

        /// <summary>
        /// Suffixes are tested with Contains in the order volume, area, paint area, and the first
        /// hit sets the type. The material name is the text before the last dot, so "A.B" followed
        /// by the volume suffix yields the material name "A.B".
        /// </summary>
        private static bool IsMaterialParam(string paramName, out string materialName, out MaterialParameterType matParType)
        {
            materialName = string.Empty;
            matParType = MaterialParameterType.Undefined;
            bool found = false;
            if (paramName.Contains(_matVolumeParamName))
            {
                matParType = MaterialParameterType.Volume;
                found = true;
            }
            else if (paramName.Contains(_matAreaParamName))
            {
                matParType = MaterialParameterType.Area;
                found = true;
            }
            else if (paramName.Contains(_matPaintAreaParamName))
            {
                matParType = MaterialParameterType.PaintArea;
                found = true;
            }
            if (found)
            {
                materialName = paramName.Substring(0, paramName.LastIndexOf("."));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The material is found by name first. Its volume or area is then read in Revit internal
        /// units and converted to base units using the matching parameter type.
        /// </summary>
        private static bool TryGetMaterialParam(Element element, string matName, MaterialParameterType matParType, out double val, out ParameterType parameterType)
        {
            bool success = false;
            val = 0;
            parameterType = ParameterType.Invalid;
            // Найдем материал по имени
            ElementId matId = FindMaterialByName(element, matName);
            if (matId != ElementId.InvalidElementId)
            {
                switch (matParType)
                {
                    case MaterialParameterType.Volume:
                    {
                        val = element.GetMaterialVolume(matId);
                        parameterType = ParameterType.Volume;
                        break;
                    }
                    case MaterialParameterType.Area:
                    {
                        // Здесь мы получаем внутренние значения Revit
                        val = element.GetMaterialArea(matId, false);
                        parameterType = ParameterType.Area;
                        break;
                    }
                    case MaterialParameterType.PaintArea:
                    {
                        val = element.GetMaterialArea(matId, true);
                        parameterType = ParameterType.Area;
                        break;
                    }
                }
                // A zero quantity counts as failure, so a material that is present but has no
                // volume or area returns false with val 0.
                if (val != 0)
                {
                    val = val.ConvertParameterFromInternalUnitsToBase(parameterType);
                    success = true;
                }
            }
            return success;
        }

        // try find mat in element layers (if possible - HostObjAttribute)
        // try find mat in element materials
        // try find mat in category material
        private static ElementId FindMaterialByName(Element element, string matName)
        {
            // Null elements and blank names give InvalidElementId. The searches run from
            // compound-structure layers, to the element's own materials with the category material
            // as fallback, to painted faces, and the first hit wins.
            ElementId matId = ElementId.InvalidElementId;
            if (element == null || string.IsNullOrWhiteSpace(matName))
            {
                return matId;
            }
            HostObjAttributes hostObj = GetHostObjAttributes(element);
            if (hostObj != null)
            {
                matId = FindMaterialInLayers(hostObj, matName);
            }
            if (matId == ElementId.InvalidElementId)
            {
                matId = FindMaterialInElement(element, matName);
            }
            if (matId == ElementId.InvalidElementId)
            {
                matId = FindPaintedMaterialInElement(element, matName);
            }
            return matId;
        }

        private static ElementId FindMaterialInLayers(HostObjAttributes hostObj, string matName)
        {
            // Each layer's material is resolved the same way as in the layer value lookups, and
            // the first one whose name matches case-insensitively is returned.
            ElementId matId = ElementId.InvalidElementId;
            CompoundStructure cs = hostObj.GetCompoundStructure();
            if (cs == null)
            {
                return matId;
            }
            Document revitDoc = hostObj.Document;
            foreach (CompoundStructureLayer layer in cs.GetLayers())
            {
                Material material = revitDoc.GetElement(layer.MaterialId) as Material ??
                                    hostObj.GetMaterial(layer.Function);
                if (material != null && matName.Equals(material.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    matId = material.Id;
                    break;
                }
            }
            return matId;
        }

        private static ElementId FindMaterialInElement(Element element, string matName)
        {
            ElementId matId = ElementId.InvalidElementId;
            Document revitDoc = element.Document;
            // GetMaterialIds(false) returns the element's non-paint materials; painted ones are
            // searched separately in FindPaintedMaterialInElement.
            foreach (ElementId id in element.GetMaterialIds(false))
            {
                Material material = revitDoc.GetElement(id) as Material;
                if (material != null && matName.Equals(material.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    matId = material.Id;
                    break;
                }
            }
            // The category's default material is checked only when none of the element's own
            // materials match the name.
            if (matId == ElementId.InvalidElementId)
            {
                Category category = element.Category;
                if (category.Material != null)
                {
                    Material material = category.Material;
                    if (matName.Equals(material.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        matId = material.Id;
                    }
                }
            }
            return matId;
        }

        private static ElementId FindPaintedMaterialInElement(Element element, string matName)
        {
            // Builds the element's geometry and walks every face, including face regions, for each
            // call, so it is the most expensive step of FindMaterialByName.
            ElementId matId = ElementId.InvalidElementId;
            foreach (Material material in element.GetPaintedMaterials())
            {
                if (matName.Equals(material.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    matId = material.Id;
                    break;
                }
            }
            return matId;
        }

        private static ElementId GetHostId(Element element)
        {
            // The element's type is tested against each reinforcement and foundation class in
            // turn, and the first match supplies the host id. Family instances use their Host when
            // one is set, and anything else returns InvalidElementId.
            ElementId hostId = ElementId.InvalidElementId;
            if (element is Rebar)
            {
                hostId = (element as Rebar).GetHostId();
            }
            else if (element is RebarInSystem)
            {
                hostId = (element as RebarInSystem).GetHostId();
            }
            else if (element is RebarContainer)
            {
                hostId = (element as RebarContainer).GetHostId();
            }
            else if (element is AreaReinforcement)
            {
                hostId = (element as AreaReinforcement).GetHostId();
            }
            else if (element is PathReinforcement)
            {
                hostId = (element as PathReinforcement).GetHostId();
            }
            else if (element is FabricArea)
            {
                hostId = (element as FabricArea).HostId;
            }
            else if (element is FabricSheet)
            {
                hostId = (element as FabricSheet).HostId;
            }
            else if (element is WallFoundation)
            {
                // A wall foundation's host is the wall it sits under, read from WallId.
                hostId = (element as WallFoundation).WallId;
            }
            else if (element is FamilyInstance && (element as FamilyInstance).Host != null)
            {
                hostId = (element as FamilyInstance).Host.Id;
            }
            return hostId;
        }
    }
}
