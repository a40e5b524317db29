/*
 * Lets a Revit pick operation accept only elements for which SelectionModel.HaveElementsNorms
 * reports norms, checking each candidate on its own as a one-item id list in its own document with
 * the last argument false. AllowReference refuses every reference, so only whole elements can be
 * picked.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.SelectionFilters
{
    public class HaveNormsSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (SelectionModel.HaveElementsNorms(elem.Document, new List<ElementId>() { elem.Id }, false))
            {
                return true;
            }

            return false;
        }

        public bool AllowReference(Reference refer, XYZ pos)
        {
            return false;
        }
    }
}
