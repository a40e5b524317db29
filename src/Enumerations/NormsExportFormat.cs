/*
 * The format the export dialog writes norms in: the DXF base, or the estimate program's own.
 */
namespace Valbevel.RalraVia.Enumerations
{
    public enum NormsExportFormat
    {
        DxfBase,
        Arps
    }
}
