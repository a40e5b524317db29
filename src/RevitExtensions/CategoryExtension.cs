/*
 * Category helpers: the full name of a subcategory with its parent, the built-in category it
 * stands for, and whether the settings leave it or some of its parameters out of estimates.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Holders;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static class CategoryExtension
    {
        /// <summary>
        /// "Parent: Name" for a subcategory, the name otherwise.
        /// </summary>
        public static string FullName(this Category category)
        {
            return category.Parent == null ? category.Name : $"{category.Parent.Name}: {category.Name}";
        }

        public static BuiltInCategory GetBuiltInCategory(this Category category)
        {
            return (BuiltInCategory)category.Id.IntegerValue;
        }

        public static bool IsDisabled(this Category category)
        {
            return SettingsHolder.DisabledCategories.ContainsKey(category.GetBuiltInCategory());
        }

        public static List<string> GetDisabledParameters(this Category category)
        {
            return SettingsHolder.GetDisabledParameters(category.GetBuiltInCategory());
        }

        public static bool HasDisabledParameters(this Category category)
        {
            return category.GetDisabledParameters().Count > 0;
        }
    }
}
