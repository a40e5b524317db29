/*
 * Finds model elements by the state of the norms stored on them and selects or isolates them in
 * the host. Physical elements are those IsPhysicalElement accepts. An element has norms when
 * HasNorms says so; it is added when the updater gave it an empty norms entry (IsNewlyAdded
 * without norms), changed when its exported norms were recalculated since (IsChanged), and needs
 * its norms reset when NeedToResetNorms says so. Ignored elements count in none of the last
 * three. The Select methods put their result into the active document's selection as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    public static class SelectionModel
    {
        #region Elements by norms state

        public static IEnumerable<Element> SelectAllPhysicalElements(Document doc, bool fromCategoriesSettings)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.IsPhysicalElement(fromCategoriesSettings)).ToList();
        }

        public static ICollection<ElementId> SelectAllPhysicalElementIds(Document doc, bool fromCategoriesSettings)
        {
            return SelectAllPhysicalElements(doc, fromCategoriesSettings).Select(e => e.Id).ToList();
        }

        public static IEnumerable<Element> FilterPhysicalElements(Document doc, ICollection<ElementId> ids)
        {
            return ids.Select(doc.GetElement).Where(e => e != null && e.IsPhysicalElement()).ToList();
        }

        public static ICollection<ElementId> FilterPhysicalElementIds(Document doc, ICollection<ElementId> ids)
        {
            return FilterPhysicalElements(doc, ids).Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Elements that carry a norms entry of the current schema, whatever it holds.
        /// </summary>
        public static IEnumerable<Element> GetAllNormsElements(Document doc)
        {
            return new FilteredElementCollector(doc)
                .WherePasses(new ExtensibleStorageFilter(NormsSchemaRepository.GetSchemaGuid())).ToList();
        }

        public static ICollection<ElementId> GetAllNormsElementIds(Document doc)
        {
            return GetAllNormsElements(doc).Select(e => e.Id).ToList();
        }

        /// <summary>
        /// Physical elements with norms (withNorms) or without them.
        /// </summary>
        public static ICollection<ElementId> GetElementsNorms(Document doc, bool withNorms = true)
        {
            return SelectAllPhysicalElements(doc, false).Where(e => e.HasNorms() == withNorms).Select(e => e.Id).ToList();
        }

        /// <summary>
        /// The same, among the given ids only.
        /// </summary>
        public static ICollection<ElementId> GetElementsNorms(Document doc, ICollection<ElementId> ids, bool withNorms)
        {
            return FilterPhysicalElements(doc, ids).Where(e => e.HasNorms() == withNorms).Select(e => e.Id).ToList();
        }

        public static bool HaveElementsNorms(Document doc, bool includeSubElementNorms)
        {
            return doc != null && SelectAllPhysicalElements(doc, false).Any(e => e.HasNorms(includeSubElementNorms));
        }

        public static bool HaveElementsNorms(Document doc, ICollection<ElementId> ids, bool includeSubElementNorms)
        {
            return ids.Select(doc.GetElement).Any(e => e != null && e.HasNorms(includeSubElementNorms));
        }

        public static ICollection<ElementId> GetAddedElementIds(Document doc)
        {
            return GetNormsElementIds(doc, n => n.IsNewlyAdded && !n.HasNorms);
        }

        public static ICollection<ElementId> GetChangedElementIds(Document doc)
        {
            return GetNormsElementIds(doc, n => n.IsChanged);
        }

        public static ICollection<ElementId> GetNeededToResetNormsElementIds(Document doc)
        {
            return GetNormsElementIds(doc, n => n.NeedToResetNorms);
        }

        /// <summary>
        /// True when some of the ids carries norms changed since they were exported.
        /// </summary>
        public static bool HaveChangedNorms(Document doc, ICollection<ElementId> ids)
        {
            return ids != null && ids.Select(doc.GetElement).Any(e =>
            {
                NormsElement normsElement = e?.GetNormsElement();
                return normsElement != null && !normsElement.IsIgnored && normsElement.IsChanged;
            });
        }

        /// <summary>
        /// Elements of the document that carry a parameter with this id or name.
        /// </summary>
        public static IEnumerable<Element> GetElementsWithSharedParameter(Document doc, ElementId paramId, string paramName)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Parameters.Cast<Parameter>().Any(p => p.Id == paramId || p.Definition.Name == paramName)).ToList();
        }

        /// <summary>
        /// Elements of the document that carry the shared parameter with this GUID.
        /// </summary>
        public static IEnumerable<Element> GetElementsWithSharedParameter(Document doc, Guid paramGuid)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.get_Parameter(paramGuid) != null).ToList();
        }

        /// <summary>
        /// Elements among ids whose shared parameter holds value; an unset parameter reads as "".
        /// </summary>
        public static IEnumerable<Element> GetElementsWithSharedParameterValue(Document doc, Guid paramGuid, string value, ICollection<ElementId> ids)
        {
            return ids.Select(doc.GetElement).Where(e =>
            {
                Parameter parameter = e?.get_Parameter(paramGuid);
                return parameter != null && (parameter.AsString() ?? string.Empty) == (value ?? string.Empty);
            }).ToList();
        }

        /// <summary>
        /// The elements of the document's electrical, mechanical or piping systems: what each
        /// system serves, such as equipment and terminals, and the ducts or pipes with their
        /// fittings and accessories that connect it.
        /// </summary>
        public static IEnumerable<Element> SelectMepSystems(Document doc, MepSystems system)
        {
            Type type = system == MepSystems.Electrical ? typeof(ElectricalSystem)
                : system == MepSystems.Mechanical ? typeof(MechanicalSystem) : typeof(PipingSystem);
            return new FilteredElementCollector(doc).OfClass(type).Cast<MEPSystem>()
                .SelectMany(s => s.Elements.Cast<Element>()
                    .Concat((s as MechanicalSystem)?.DuctNetwork.Cast<Element>() ?? Enumerable.Empty<Element>())
                    .Concat((s as PipingSystem)?.PipingNetwork.Cast<Element>() ?? Enumerable.Empty<Element>()))
                .ToList();
        }

        #endregion

        #region Selection in the host

        public static ICollection<ElementId> GetExistSelectionElementIds(UIDocument uiDoc)
        {
            return uiDoc?.Selection.GetElementIds() ?? new List<ElementId>();
        }

        /// <summary>
        /// Selects the physical elements with norms (withNorms) or without them; with isolate they
        /// are shown alone in the active view as well.
        /// </summary>
        public static ICollection<ElementId> SelectElementsNorms(UIDocument uiDoc, bool withNorms, bool isolate)
        {
            ICollection<ElementId> ids = GetElementsNorms(uiDoc.Document, withNorms);
            if (isolate)
                SetIsolateElements(uiDoc.Document, ids, true);
            return Select(uiDoc, ids);
        }

        public static ICollection<ElementId> SelectAddedElementIds(UIDocument uiDoc)
        {
            return Select(uiDoc, GetAddedElementIds(uiDoc.Document));
        }

        public static ICollection<ElementId> SelectChangedElementIds(UIDocument uiDoc)
        {
            return Select(uiDoc, GetChangedElementIds(uiDoc.Document));
        }

        public static ICollection<ElementId> SelectNeededToResetNormsElementIds(UIDocument uiDoc)
        {
            return Select(uiDoc, GetNeededToResetNormsElementIds(uiDoc.Document));
        }

        /// <summary>
        /// Selects the elements excluded from estimates.
        /// </summary>
        public static ICollection<ElementId> SelectIgnoredElements(UIDocument uiDoc)
        {
            return Select(uiDoc, GetAllNormsElements(uiDoc.Document).Where(e => e.IsIgnoredElement()).Select(e => e.Id).ToList());
        }

        public static void SelectElementsClear(UIDocument uiDoc)
        {
            uiDoc.Selection.SetElementIds(new List<ElementId>());
        }

        /// <summary>
        /// Shows only ids in the active view, or in every view of the document that can use
        /// temporary visibility modes.
        /// </summary>
        public static void SetIsolateElements(Document doc, ICollection<ElementId> ids, bool activeViewOnly)
        {
            foreach (View view in GetViews(doc, activeViewOnly))
                view.IsolateElementsTemporary(ids);
        }

        public static void CancelIsolateElements(Document doc)
        {
            foreach (View view in GetViews(doc, false))
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        }

        #endregion

        private static ICollection<ElementId> GetNormsElementIds(Document doc, Func<NormsElement, bool> condition)
        {
            return GetAllNormsElements(doc).Where(e =>
            {
                NormsElement normsElement = e.GetNormsElement();
                return normsElement != null && !normsElement.IsIgnored && condition(normsElement);
            }).Select(e => e.Id).ToList();
        }

        private static ICollection<ElementId> Select(UIDocument uiDoc, ICollection<ElementId> ids)
        {
            uiDoc.Selection.SetElementIds(ids);
            return ids;
        }

        /// <summary>
        /// The active view, or every view, among those that can use temporary visibility modes.
        /// </summary>
        private static IEnumerable<View> GetViews(Document doc, bool activeViewOnly)
        {
            IEnumerable<View> views = activeViewOnly ? new[] { doc.ActiveView }
                : new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>();
            return views.Where(v => v != null && v.CanUseTemporaryVisibilityModes()).ToList();
        }
    }
}
