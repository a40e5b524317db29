/*
 * How the norms copy command finds the target elements: on its own, all elements of the source's
 * type or only those without norms, or picked by the user one by one; the description is the text
 * the copy dialog shows.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum CopyMode
    {
        [Description("Все элементы того же типа")]
        AutoSelectAll,
        [Description("Элементы того же типа без норм")]
        AutoSelectNoNorms,
        [Description("Указать элементы вручную")]
        ManualSelect
    }
}
