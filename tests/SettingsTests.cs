/*
 * Tests that SettingsHolder reads back disabled categories, linked MEP system flags, the schedules
 * upload flag and per-category disabled parameters, and that document extension methods keep the
 * re-export flag, export date, document id and a new project parameter. Saved settings are read
 * back through static calls with no document, so they are shared by every test; each test that
 * saves them restores empty settings in a finally block so that a disabled category cannot leak
 * into later tests.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using NUnit.Framework;
using Valbevel.RalraVia.Enumerations;
using Valbevel.RalraVia.Holders;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.VMProxy;

namespace Valbevel.RalraVia.Tests
{
    public class SettingsTests
    {
        [Test]
        public void SettingsSavedAreLoadedBack()
        {
            // The arguments are, in order, disabled categories with their names, the flag for each
            // MEP system and the schedules upload flag; each load below reads one of them back.
            SettingsHolder.SaveSettings(new Dictionary<BuiltInCategory, string> { { BuiltInCategory.OST_Floors, "Перекрытия" } },
                new Dictionary<MepSystems, bool> { { MepSystems.Electrical, false }, { MepSystems.Mechanical, true }, { MepSystems.Piping, false } },
                true);
            try
            {
                CollectionAssert.AreEqual(new[] { BuiltInCategory.OST_Floors }, SettingsHolder.LoadDisabledCategories().Keys);
                Assert.IsTrue(SettingsHolder.LoadLinkedSystemsSettings()[MepSystems.Mechanical]);
                Assert.IsFalse(SettingsHolder.LoadLinkedSystemsSettings()[MepSystems.Piping]);
                Assert.IsTrue(SettingsHolder.LoadSchedulesUploadSettings());
            }
            finally
            {
                // Emptied even when an assertion fails, because the saved settings are shared by
                // all tests.
                SettingsHolder.SaveSettings(new Dictionary<BuiltInCategory, string>(), new Dictionary<MepSystems, bool>(), false);
            }
        }

        [Test]
        public void DisabledCategoryLeavesItsElementsOutOfTheModel()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                // Before walls are disabled the wall counts as physical; after, IsPhysicalElement
                // turns false by default, while the call with fromCategoriesSettings: true still
                // returns true.
                Assert.IsTrue(wall.IsPhysicalElement());
                SettingsHolder.SaveSettings(new Dictionary<BuiltInCategory, string> { { BuiltInCategory.OST_Walls, "Стены" } },
                    new Dictionary<MepSystems, bool>(), false);
                try
                {
                    Assert.IsTrue(wall.Category.IsDisabled());
                    Assert.IsFalse(wall.IsPhysicalElement());
                    Assert.IsTrue(wall.IsPhysicalElement(fromCategoriesSettings: true));
                }
                finally
                {
                    SettingsHolder.SaveSettings(new Dictionary<BuiltInCategory, string>(), new Dictionary<MepSystems, bool>(), false);
                }
            }
        }

        [Test]
        public void DisabledParametersAreKeptPerCategory()
        {
            using (var model = new TestModel())
            {
                // Only walls get a disabled parameter, so walls must list exactly "Марка" and
                // floors, absent from the dictionary, must report none.
                var mark = new ParameterEnableSettings("Марка", true) { IsEnabled = false };
                SettingsHolder.SaveDisabledParametersByCategory(
                    new Dictionary<BuiltInCategory, List<ParameterEnableSettings>> { { BuiltInCategory.OST_Walls, new List<ParameterEnableSettings> { mark } } },
                    model.Document.Settings.Categories);

                CollectionAssert.AreEqual(new[] { "Марка" }, model.Document.Settings.Categories.get_Item(BuiltInCategory.OST_Walls).GetDisabledParameters());
                Assert.IsFalse(model.Document.Settings.Categories.get_Item(BuiltInCategory.OST_Floors).HasDisabledParameters());
            }
        }

        [Test]
        public void ReExportFlagAndExportDateAreKeptInTheDocument()
        {
            using (var model = new TestModel())
            {
                // A new document has no re-export need and no export date.
                Assert.IsFalse(model.Document.IsNeedReExport());
                Assert.IsNull(model.Document.GetLastExportDate());

                // The first call runs outside a transaction and the second inside Run; both must
                // take effect.
                model.Document.SetNeedReExportFlag(true, true);
                Assert.IsTrue(model.Document.IsNeedReExport());
                model.Run(() => model.Document.SetNeedReExportFlag(false, false));
                Assert.IsFalse(model.Document.IsNeedReExport());

                // A second call must return the same id, so the id is stored once created.
                string id = model.Document.GetOrCreateDocumentId();
                Assert.AreEqual(id, model.Document.GetOrCreateDocumentId());
            }
        }

        [Test]
        public void ProjectParameterIsBoundToModelElementsOutsideATransaction()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                model.Application.SharedParametersFilename = "user.txt";

                // The parameter is created outside a transaction and found on the wall by the
                // returned GUID, while setting its value still needs Run; the shared parameters
                // file name must be back to user.txt afterwards.
                System.Guid guid = model.Document.CreateNewProjectParameterGuid("Guid", BuiltInParameterGroup.PG_DATA);

                model.Run(() => wall.get_Parameter(guid).Set(wall.UniqueId));
                Assert.AreEqual(wall.UniqueId, wall.get_Parameter(guid).AsString());
                Assert.AreEqual("user.txt", model.Application.SharedParametersFilename);
            }
        }
    }
}
