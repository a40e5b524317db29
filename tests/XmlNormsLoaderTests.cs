/*
 * Tests that XmlNormsLoader accepts a norms answer file only when its Id and Status suit the
 * current document, and that XmlFileCreator writes the norm base and its dates as root attributes
 * of the request. NormsFile reads Data/norms.xml beside the tests and fills its {document} and
 * {wall} placeholders before parsing, so the file always refers to the model under test.
 */
using System.IO;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NUnit.Framework;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Tests
{
    public class XmlNormsLoaderTests
    {
        internal static XmlDocument NormsFile(TestModel model, Element wall)
        {
            // GetOrCreateDocumentId creates the id when the document has none, so the file carries
            // the same id that CheckIfValidIdXmlDocument later compares.
            string text = File.ReadAllText(Path.Combine(TestContext.CurrentContext.TestDirectory, "Data", "norms.xml"))
                .Replace("{document}", model.Document.GetOrCreateDocumentId()).Replace("{wall}", wall.UniqueId);
            var xml = new XmlDocument();
            xml.LoadXml(text);
            return xml;
        }

        [Test]
        public void AnswerOfThisDocumentIsAccepted()
        {
            using (var model = new TestModel())
            {
                XmlDocument xml = NormsFile(model, model.AddWall(5));
                var loader = new XmlNormsLoader();

                Assert.IsTrue(loader.CheckOutDocumentStatus(xml));
                Assert.IsTrue(loader.CheckIfValidIdXmlDocument(model.Document, xml, out _));
            }
        }

        [Test]
        public void RequestCarriesTheNormBaseAndItsDates()
        {
            using (var model = new TestModel())
            {
                // The norm base and both dates must come back unchanged as the NormBase, BaseDate
                // and PriceDate attributes of the root element.
                model.Document.SetNormBase("ГЭСН-2020");
                model.Document.SetBaseDate("01.01.2000");
                model.Document.SetPriceDate("01.10.2026");

                XmlElement root = XmlFileCreator.CreateXmlDocument(model.Document).DocumentElement;

                Assert.AreEqual(("ГЭСН-2020", "01.01.2000", "01.10.2026"),
                    (root.GetAttribute("NormBase"), root.GetAttribute("BaseDate"), root.GetAttribute("PriceDate")));
            }
        }

        [Test]
        public void FileOfAnotherDocumentOrStatusIsRefused()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                XmlDocument xml = NormsFile(model, wall);
                // Overwriting Id makes the file belong to another document; the out value still
                // gives the Id found, and the status "In" must be refused.
                xml.DocumentElement.SetAttribute("Id", "other");
                xml.DocumentElement.SetAttribute("Status", "In");
                var loader = new XmlNormsLoader();

                Assert.IsFalse(loader.CheckIfValidIdXmlDocument(model.Document, xml, out string id));
                Assert.AreEqual("other", id);
                Assert.IsFalse(loader.CheckOutDocumentStatus(xml));
            }
        }
    }
}
