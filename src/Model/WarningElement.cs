/*
 * Records an element's id, unique id and a display name. The name joins the results of the
 * category's FullName and the element's GetFamilyName and GetTypeName. Description adds the unique
 * id to that name.
 */
using Autodesk.Revit.DB;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Model
{
    public class WarningElement
    {
        public ElementId Id { get; private set; }

        public string UniqueId { get; private set; }

        public string Name { get; private set; }

        public string Description
        {
            get
            {
                return Name + ": " + UniqueId;
            }
        }

        public WarningElement (Element element)
        {
            Id = element.Id;
            UniqueId = element.UniqueId;

            string categoryName = element.Category.FullName();
            string familyName = element.GetFamilyName();
            string typeName = element.GetTypeName();

            // Example: parts "Walls", "Basic Wall" and "Generic" give "Walls: Basic Wall:
            // Generic". Description then appends ": " and the unique id, using the same separator.
            Name = categoryName + ": " + familyName + ": " + typeName;
        }
    }
}
