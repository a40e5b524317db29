/*
 * The engineering systems whose linked elements the settings can send with the export.
 */
namespace Valbevel.RalraVia.Enumerations
{
    public enum MepSystems
    {
        Electrical,
        Mechanical,
        Piping
    }
}
