/*
 * Lists an enumeration's values for a choice in a window, each with the text of its [Description]
 * (its name where it has none): ItemsSource="{utils:EnumValues {x:Type enums:SomeEnum}}" with
 * DisplayMemberPath="Key" and SelectedValuePath="Value".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace Valbevel.RalraVia.Utils
{
    public class EnumValuesExtension : MarkupExtension
    {
        public EnumValuesExtension(Type enumType)
        {
            EnumType = enumType;
        }

        public Type EnumType { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Enum.GetValues(EnumType).Cast<Enum>()
                .Select(value => new KeyValuePair<string, object>(value.GetDescription(), value)).ToList();
        }
    }
}
