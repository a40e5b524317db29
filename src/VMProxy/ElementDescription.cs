/*
 * Snapshot of an element's id plus its family and type names, read once from the document through
 * extension methods when the object is built and not refreshed afterwards.
 */
namespace Valbevel.RalraVia.VMProxy
{
    using Autodesk.Revit.DB;
    using Valbevel.RalraVia.RevitExtensions;

    public class ElementDescription
    {
        public ElementDescription(ElementId elementId, Document doc)
        {
            ElementId = elementId;

            var element = doc.GetElement(elementId);
            FamilyName = element.GetFamilyName();
            TypeName = element.GetTypeName();
        }

        public ElementId ElementId { get; private set; }


        public string FamilyName { get; private set; }


        public string TypeName { get; private set; }
    }
}
