/*
 * Builds a walls schedule in a test model and checks the column list it exports to XML. The first
 * field, "Марка", is hidden and used for sorting and grouping with its header shown, and it is
 * followed by two visible fields with set pixel widths. The exporter writes its section under a
 * bare Document root, and the test reads the columns back through an XPath query relative to that
 * root. It then checks the column names and widths, the header flag on the first column, and that
 * the schedule's group header was turned off by the export.
 */
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using NUnit.Framework;
using Valbevel.RalraVia.XmlInterop;

namespace Valbevel.RalraVia.Tests
{
    public class ScheduleExportTests
    {
        [Test]
        public void ColumnsTakeTheWidthsOfTheirOwnBodyColumns()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                // The wall gets a value for the grouping field, so the schedule has something to
                // group by.
                model.Run(() => wall.AddParameter("Марка", StorageType.String).Set("С-1"));
                var schedule = model.Document.AddElement(new ViewSchedule(model.Document) { Name = "Стены" });
                schedule.Definition.CategoryId = new ElementId(BuiltInCategory.OST_Walls);
                ScheduleField mark = schedule.Definition.AddField(new SchedulableField(ScheduleFieldType.Instance, ElementId.InvalidElementId) { Name = "Марка" });
                mark.IsHidden = true;
                schedule.Definition.AddSortGroupField(new ScheduleSortGroupField(mark.FieldId) { ShowHeader = true });
                // The two widths differ so that a width taken from the wrong field would show up
                // as a mismatch.
                schedule.Definition.AddField(new SchedulableField(ScheduleFieldType.Instance, ElementId.InvalidElementId) { Name = "Длина" }).GridColumnWidthInPixels = 120;
                schedule.Definition.AddField(new SchedulableField(ScheduleFieldType.Instance, ElementId.InvalidElementId) { Name = "Высота" }).GridColumnWidthInPixels = 80;

                var xml = new XmlDocument();
                XmlNode root = xml.AppendChild(xml.CreateElement("Document"));
                // CreateSpecificationsSection, which calls this for each schedule, takes the WPF
                // progress dialog that Mono cannot load.
                SpecToXmlExporter.CreateScheduleSection(schedule, root, model.Document);

                var columns = root.SelectNodes("Specification/Columns/Column").Cast<XmlElement>();
                // "Марка" was given no width and comes out as 0, while 120 and 80 must land on
                // their own names. A width shifted by one column would therefore fail the
                // comparison.
                CollectionAssert.AreEqual(new[] { "Марка:0", "Длина:120", "Высота:80" }, columns.Select(c => c.GetAttribute("Name") + ":" + c.GetAttribute("Width")));
                // The hidden grouping field is shown for the rows, and its group header turned off.
                Assert.AreEqual("1", columns.First().GetAttribute("Header"));
                // The export changes the model's schedule definition itself, not only the XML it
                // writes.
                Assert.IsFalse(schedule.Definition.GetSortGroupField(0).ShowHeader);
            }
        }
    }
}
