/*
 * Reads the text of DescriptionAttribute from enum members, either for one value or for the whole
 * enum at once as description-value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Valbevel.RalraVia.Utils
{
    public static class EnumExtension
    {
        /// <summary>
        /// Looks up the field named by the value's ToString and returns its description, or the
        /// ToString text when the field has no DescriptionAttribute. A value with no field of its
        /// own, such as a flags combination printed as "A, B", gets no field from GetField, and the
        /// chain throws.
        /// </summary>
        public static string GetDescription(this Enum enumObj)
        {
            var attribute = enumObj.GetType()
                .GetField(enumObj.ToString())
                .GetCustomAttributes(false)
                .FirstOrDefault(item => item is System.ComponentModel.DescriptionAttribute)
                as System.ComponentModel.DescriptionAttribute;

            if (attribute == null)
            {
                return enumObj.ToString();
            }

            return attribute.Description;
        }

        /// <summary>
        /// Public fields of an enum are its members, so each one that has a DescriptionAttribute
        /// yields a pair of its description and its value; members without it are left out, and the
        /// list follows the order reflection returns.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, T?>> GetKeyPairValue<T>() where T : struct
        {
            var list = new List<KeyValuePair<string, T?>>();
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                var attribute = field.GetCustomAttributes(false)
                    .FirstOrDefault(item => item is System.ComponentModel.DescriptionAttribute)
                    as System.ComponentModel.DescriptionAttribute;

                if (attribute != null)
                {
                    // The argument to GetValue is ignored because enum members are static fields;
                    // the value is stored as a nullable T.
                    list.Add(new KeyValuePair<string, T?>(attribute.Description, (T)field.GetValue(typeof(T))));
                }
            }

            return list;
        }
    }
}
