/*
 * Which elements a selection or delete dialog picks by the state of their norms; the
 * description is the text the dialogs show for the mode.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum SelectionMode
    {
        [Description("Все элементы")]
        SelectAll,
        [Description("Элементы с нормами")]
        SelectWith,
        [Description("Элементы без норм")]
        SelectWithout,
        [Description("Добавленные элементы")]
        SelectAdded,
        [Description("Изменённые элементы")]
        SelectChanged,
        [Description("Изменённые и добавленные элементы")]
        SelectChangedAndAdded
    }
}
