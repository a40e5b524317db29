/*
 * Makes the skeleton of an exchange document for a model: the Document root with the model's id,
 * file name and status, the norm base and dates it holds, and an empty Elements node that the
 * element export fills.
 */
using System.Xml;
using Autodesk.Revit.DB;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia
{
    public static class XmlFileCreator
    {
        public static XmlDocument CreateXmlDocument(Document revitDoc)
        {
            var xmlDoc = new XmlDocument();
            XmlNode nodeDocument = xmlDoc.AddNode("Document");
            nodeDocument.AddAttribute("Id", revitDoc.GetOrCreateDocumentId());
            nodeDocument.AddAttribute("FileName", revitDoc.PathName);
            nodeDocument.AddAttribute("Status", XmlDocumentStatus.In.GetDescription());
            nodeDocument.AddAttribute("NormBase", revitDoc.GetNormBase());
            nodeDocument.AddAttribute("BaseDate", revitDoc.GetBaseDate());
            nodeDocument.AddAttribute("PriceDate", revitDoc.GetPriceDate());
            nodeDocument.AddNode("Elements");
            return xmlDoc;
        }
    }
}
