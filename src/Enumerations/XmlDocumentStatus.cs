/*
 * The Status attribute of an exchange document's root: the description is the attribute's text.
 * Out marks a document the estimate program wrote back.
 */
using System.ComponentModel;

namespace Valbevel.RalraVia.Enumerations
{
    public enum XmlDocumentStatus
    {
        [Description("In")]
        In,
        [Description("Out")]
        Out
    }
}
