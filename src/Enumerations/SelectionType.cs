/*
 * How a selection window picks elements: by a quick norms-state mode or through the filters.
 */
namespace Valbevel.RalraVia.Enumerations
{
    public enum SelectionType
    {
        QuickAccess = 0,
        FilterSelection
    }
}
