/*
 * Lets a pick operation accept only elements with the same category full name, family name and
 * type name as a base element given to the constructor. The three names are read once at
 * construction and compared as strings for each candidate. The base element itself and every
 * reference are refused.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.SelectionFilters
{
    public class SameElementTypeSelectionFilter : ISelectionFilter
    {
        private string _categoryName;
        private string _familyName;
        private string _typeName;
        private Element _sourceElement;

        public SameElementTypeSelectionFilter(Element baseElement)
        {
            // The base element must have a category, since it is dereferenced here without the
            // null check that AllowElement uses.
            _categoryName = baseElement.Category.FullName();
            _familyName = baseElement.GetFamilyName();
            _typeName = baseElement.GetTypeName();
            _sourceElement = baseElement;
        }

        public bool AllowElement(Element elem)
        {
            // The base element is refused by id, so only other elements of its type can be added.
            if (elem.Id == _sourceElement.Id)
            {
                return false;
            }

            // A candidate without a category gives null here, which never equals the base's
            // category name, since that name came from a real category.
            return (elem.Category?.FullName() == _categoryName &&
                elem.GetFamilyName() == _familyName &&
                elem.GetTypeName() == _typeName);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}
