/*
 * How a selection window picks elements: by a quick norms-state mode or through the filters; the
 * description is the text the dialogs show.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum SelectionType
    {
        [Description("Быстрый выбор")]
        QuickAccess = 0,
        [Description("Выбор по фильтрам")]
        FilterSelection
    }
}
