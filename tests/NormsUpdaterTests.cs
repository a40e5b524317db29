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
                Assert.AreEqual(10, wall.GetNormsElement().Norms[0].Value, 1e-9);

                model.Run(() => wall.LookupParameter("Длина").Set(UnitUtils.ConvertToInternalUnits(7, DisplayUnitType.DUT_METERS)));

                NormsElement normsElement = wall.GetNormsElement();
                Assert.AreEqual(14, normsElement.Norms[0].Value, 1e-9);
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

                string[] Groups(bool isReexport) => new ViewModels.WarningWindowViewModel(model.Document, isReexport)
                    .Warnings.Select(w => $"{w.WarningName}: {w.Elements.Count}").ToArray();

                CollectionAssert.AreEqual(new[] { "Изменены параметры (1): 1", "Добавлены элементы (1): 1" }, Groups(false));
                // The changed wall waits for its norms to be reset before it is listed for re-export.
                CollectionAssert.AreEqual(new[] { "Элементы со сметными нормами были удалены: 0" }, Groups(true));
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
                model.Run(() => model.Document.Delete(wall.Id));

                Assert.IsTrue(model.Document.IsNeedReExport());
            }
        }
    }
}
