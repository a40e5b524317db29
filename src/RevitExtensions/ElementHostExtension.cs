/*
 * The part of ElementExtension that finds the type holding an element's layers.
 */
using Autodesk.Revit.DB;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static partial class ElementExtension
    {
        /// <summary>
        /// The element's type when it is a layered host type (wall, floor, roof, ceiling), else
        /// null.
        /// </summary>
        public static HostObjAttributes GetHostObjAttributes(this Element element)
        {
            return element?.Document?.GetElement(element.GetTypeId()) as HostObjAttributes;
        }
    }
}
