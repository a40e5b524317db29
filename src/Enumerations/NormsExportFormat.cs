/*
 * The format the export dialog writes norms in: the DXF base, or the estimate program's own; the
 * description is the text the dialog shows.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum NormsExportFormat
    {
        [Description("DXF-база")]
        DxfBase,
        [Description("АРПС")]
        Arps
    }
}
