/*
 * Which target elements the norms copy command selects on its own.
 */
namespace Valbevel.RalraVia.Enumerations
{
    public enum CopyMode
    {
        AutoSelectAll,
        AutoSelectNoNorms
    }
}
