/*
 * Compares Revit elements by UniqueId, treating two nulls as equal and a null against an element
 * as unequal.
 */
using Autodesk.Revit.DB;

namespace Valbevel.RalraVia.Utils
{
	public class ElementIdComparer 
	{
		public bool Equals(Element x, Element y)
		{
			if (x is null)
			{
				return y is null;
			}

			if (y is null)
			{
				return false;
			}

			return x.UniqueId == y.UniqueId;
			
		}

		public int GetHashCode(Element obj)
		{
			return obj.UniqueId.GetHashCode();
		}
	}
}
