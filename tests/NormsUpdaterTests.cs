/*
 * Exercises the reaction to model changes once model.JoinUpdater has been called: recalculating
 * norm values from element parameters, and setting the IsUpdated, IsChanged and IsNewlyAdded flags
 * on stored entries. It also checks the document-level re-export flag, the changed and added
 * element lists from SelectionModel, and the warning groups that WarningWindowViewModel builds in
 * each mode. Most tests store a LengthNorm entry, whose single formula doubles the element's
 * "Длина" value, so each expected number can be traced from the length given to the wall. The
 * order of AddWall, JoinUpdater and model.Run in each test decides which steps happen while the
 * updater is joined.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using NUnit.Framework;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Tests
{
    public class NormsUpdaterTests
    {
        /// <summary>
        /// The lists are empty rather than null. The exported flag picks IsExported, which the
        /// re-export tests depend on.
        /// </summary>
        private static NormsElement LengthNorm(Element element, bool exported) => new NormsElement
        {
            ParentElementId = element.UniqueId,
            IsExported = exported,
            Norms = new List<NormModel> { new NormModel { Number = 1, Name = "Кладка", Code = "01", NormType = "ГЭСН", NormUnit = "м", Formula = "{Длина}*2" } },
            Params = new List<NormsParameter>(),
            Layers = new List<NormsElementLayer>(),
            StringParams = new List<NormsStringParameter>()
        };

        [Test]
        public void ChangedLengthRecalculatesNormAndFlagsReExport()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                model.JoinUpdater();
                model.Run(() => wall.SetEntity(LengthNorm(wall, exported: true).CreateExtensibleStorage()));
                // Value is never set in LengthNorm, yet it reads back as 10 (length 5 times 2), so
                // it was worked out while storing with the updater already joined.
                Assert.AreEqual(10, wall.GetNormsElement().Norms[0].Value, 1e-9);

                // The new length is passed in feet, since 7 m is about 22.97 ft internally. The
                // formula still sees 7, so it works in metres and gives 7 * 2 = 14.
                model.Run(() => wall.LookupParameter("Длина").Set(UnitUtils.ConvertToInternalUnits(7, DisplayUnitType.DUT_METERS)));

                NormsElement normsElement = wall.GetNormsElement();
                Assert.AreEqual(14, normsElement.Norms[0].Value, 1e-9);
                // The entry was stored as exported, so the change raises both flags, sets the
                // document's re-export flag and puts the wall in the changed list.
                Assert.IsTrue(normsElement.IsUpdated && normsElement.IsChanged);
                Assert.IsTrue(model.Document.IsNeedReExport());
                CollectionAssert.AreEqual(new[] { wall.Id }, SelectionModel.GetChangedElementIds(model.Document));
            }
        }

        [Test]
        public void AddedWallGetsEmptyEntryAndCountsAsAdded()
        {
            using (var model = new TestModel())
            {
                model.JoinUpdater();
                Wall wall = null;
                // The wall is created inside model.Run after joining, so the updater sees it as an
                // addition. It gets an empty entry and no re-export is needed, since nothing had
                // been exported.
                model.Run(() => wall = model.AddWall(3));

                NormsElement normsElement = wall.GetNormsElement();
                Assert.IsTrue(normsElement.IsNewlyAdded && !normsElement.HasNorms);
                CollectionAssert.AreEqual(new[] { wall.Id }, SelectionModel.GetAddedElementIds(model.Document));
                Assert.IsFalse(model.Document.IsNeedReExport());
            }
        }

        [Test]
        public void ReportsListChangedAndAddedWallsByMode()
        {
            using (var model = new TestModel())
            {
                Wall changed = model.AddWall(5);
                model.JoinUpdater();
                model.Run(() => changed.SetEntity(LengthNorm(changed, exported: true).CreateExtensibleStorage()));
                model.Run(() => changed.LookupParameter("Длина").Set(UnitUtils.ConvertToInternalUnits(7, DisplayUnitType.DUT_METERS)));
                model.Run(() => model.AddWall(3));

                // Each call builds a fresh view model for the given mode and flattens each group
                // to "name: count", so both the order of the groups and their sizes can be
                // compared as strings.
                string[] Groups(bool isReexport) => new ViewModels.WarningWindowViewModel(model.Document, isReexport)
                    .Warnings.Select(w => $"{w.WarningName}: {w.Elements.Count}").ToArray();

                // Without re-export, the length change counts as a changed element and the wall
                // added in the last run counts as added. Each group name carries its own count in
                // parentheses.
                CollectionAssert.AreEqual(new[] { "Изменены параметры (1): 1", "Добавлены элементы (1): 1" }, Groups(false));
                // The changed wall waits for its norms to be reset before it is listed for re-export.
                CollectionAssert.AreEqual(new[] { "Элементы со сметными нормами были удалены: 0" }, Groups(true));

                // This wall is added outside model.Run, and the updater is suspended before its
                // entry is stored. The entry then keeps the values set by hand: not exported,
                // IsChanged set and Value 4, which is length 2 times 2.
                Wall added = model.AddWall(2);
                NormsElement addedNorms = LengthNorm(added, exported: false);
                addedNorms.IsChanged = true;
                addedNorms.Norms[0].Value = 4;
                model.Updater.Suspend();
                model.Run(() => added.SetEntity(addedNorms.CreateExtensibleStorage()));
                CollectionAssert.AreEqual(new[] { "Добавлены элементы со сметными нормами (1): 1" }, Groups(true));
            }
        }

        [Test]
        public void ChangedNestedInstanceMarksItsParentWithNormsToo()
        {
            using (var model = new TestModel())
            {
                // Parent and child are linked both ways: SuperComponent on the child and the
                // child's id in the parent's SubComponentIds.
                var parent = model.Document.AddElement(new FamilyInstance(model.Document) { Name = "Окно" });
                var nested = model.Document.AddElement(new FamilyInstance(model.Document) { Name = "Створка", SuperComponent = parent });
                parent.SubComponentIds.Add(nested.Id);
                // Only the nested instance has a "Длина" parameter, so any flag that appears on
                // the parent comes from its child's change.
                Parameter width = nested.AddParameter("Длина", StorageType.Double, ParameterType.Length);
                model.Run(() =>
                {
                    parent.SetEntity(LengthNorm(parent, exported: true).CreateExtensibleStorage());
                    nested.SetEntity(LengthNorm(nested, exported: true).CreateExtensibleStorage());
                });
                // The updater is joined only after both entries are stored, so the only change it
                // sees is the width set below.
                model.JoinUpdater();

                model.Run(() => width.Set(UnitUtils.ConvertToInternalUnits(1, DisplayUnitType.DUT_METERS)));

                // 1 m times 2 gives 2 on the child, and the parent is expected to be marked
                // IsUpdated even though none of its own values changed.
                Assert.AreEqual(2, nested.GetNormsElement().Norms[0].Value, 1e-9);
                Assert.IsTrue(parent.GetNormsElement().IsUpdated);
            }
        }

        [Test]
        public void FormulaFaultsAreReportedOnTheNormAndUnitsConverted()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                NormsElement normsElement = LengthNorm(wall, exported: false);
                // The formula lacks its closing brace.
                normsElement.Norms[0].Formula = "2*{Длина";
                normsElement.Norms.Add(new NormModel { Number = 2, Formula = "{Кирпич.Объем_материала}" });
                normsElement.Norms.Add(new NormModel { Number = 3, Formula = "{Толщина}" });
                // The third norm reads this parameter. The expected 0.2 shows the 20 cm is turned
                // into metres before the formula uses it.
                normsElement.Params.Add(new NormsParameter { Name = "Толщина", Value = 20, NormUnit = "см" });

                // The values are recalculated directly, with no transaction and no updater.
                normsElement.UpdateNormsValues(model.Document);

                // No closing brace, and a material that neither the element nor its (absent) geometry has.
                Assert.IsFalse(normsElement.Norms[0].IsValidValue || normsElement.Norms[1].IsValidValue);
                Assert.AreEqual(0.2, normsElement.Norms[2].Value, 1e-9);

                // The test expects false here: neither the null element list nor the IsChanged
                // flag on a layer's parameter makes HaveChangedParams true.
                normsElement.Params = null;
                normsElement.Layers.Add(new NormsElementLayer { LayerId = 1, Params = new List<NormsParameter> { new NormsParameter { Name = "Толщина", IsChanged = true } } });
                Assert.IsFalse(normsElement.HaveChangedParams);
            }
        }

        [Test]
        public void DeletingAnElementFlagsReExport()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(3);
                model.JoinUpdater();
                model.Run(() => wall.SetEntity(LengthNorm(wall, exported: false).CreateExtensibleStorage()));
                // The stored entry was never exported, yet deleting its element still sets the
                // document's re-export flag.
                model.Run(() => model.Document.Delete(wall.Id));

                Assert.IsTrue(model.Document.IsNeedReExport());
            }
        }
    }
}
