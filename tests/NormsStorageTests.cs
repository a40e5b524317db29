/*
 * Checks that norms data written to an element's extensible storage comes back equal to what was
 * written, and how the stored objects compare with each other. Each test opens its own TestModel
 * in a using block, so nothing is left behind for the next one. FullNormsElement builds one fully
 * filled element that two tests share: the round-trip test writes and reads it, and the equality
 * test builds two separate copies of it. Other tests cover a new document given the settings
 * upgrade and then a small entry, readers given an entity of the wrong schema, and the logger
 * writing to its file.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using NUnit.Framework;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.RevitExtensions;

namespace Valbevel.RalraVia.Tests
{
    public class NormsStorageTests
    {
        /// <summary>
        /// Every nested list gets at least one item, so a round trip exercises each kind: a norm
        /// with a correction, a formula parameter and a resource, a second norm tied to layer 1,
        /// that layer with its own parameter, and one numeric and one string element parameter.
        /// </summary>
        internal static NormsElement FullNormsElement(Element element) => new NormsElement
        {
            ParentElementId = element.UniqueId,
            EstimateNo = "12",
            Norms = new List<NormModel>
            {
                new NormModel
                {
                    Number = 1, Code = "01-01-001", Name = "Кладка", NormType = "ГЭСН", NormUnit = "м3", Formula = "{Длина}*2",
                    Price = 150.5, SectionNum = "1.1",
                    Corrections = new List<NormCorrection> { new NormCorrection(1.15) },
                    FormulaParams = new List<NormFormulaParameter> { new NormFormulaParameter { Name = "Длина", MinValue = 1, MaxValue = 10 } },
                    Resources = new List<NormResource>
                    {
                        new NormResource { Code = "R1", BaseCode = "B1", Name = "Раствор", ResourceUnit = "м3", ResourceNorm = "0.25", Formula = "{Длина}", FNorm = 3, ResourceType = "Material", Price = 7, NoCorrect = 1 }
                    }
                },
                new NormModel { Number = 2, Code = "01-02", Name = "Отделка", NormType = "ГЭСН", NormUnit = "м2", Formula = "3", LayerId = 1 }
            },
            Params = new List<NormsParameter> { new NormsParameter { Name = "Высота", Value = 3, NormUnit = "м" } },
            StringParams = new List<NormsStringParameter> { new NormsStringParameter { Name = "Марка", Value = "М200" } },
            Layers = new List<NormsElementLayer>
            {
                new NormsElementLayer { LayerId = 1, MaterialName = "Штукатурка", Params = new List<NormsParameter> { new NormsParameter { Name = "Толщина", Value = 0.02, NormUnit = "м" } } }
            }
        };

        [Test]
        public void NormsElementSavedOnElementReadsBackEqual()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                NormsElement saved = FullNormsElement(wall);
                // The write goes through model.Run, while the read on the next step is called
                // directly.
                model.Run(() => wall.SetEntity(saved.CreateExtensibleStorage()));

                NormsElement read = wall.GetNormsElement();

                // NormCorrection has no Equals of its own, so its values are compared apart.
                Assert.AreEqual(1.15, read.Norms[0].Corrections[0].Salary);
                // After Salary is checked, the read list is swapped for the saved one. The
                // AreEqual below then finds the same correction objects on both sides, and every
                // other field is still compared by value.
                read.Norms[0].Corrections = saved.Norms[0].Corrections;
                Assert.AreEqual(saved, read);
                NormResource resource = read.Norms[0].Resources[0];
                // The value tuple checks four resource fields in one assertion. The literal 7.0
                // makes the expected third item a double, and tuple equality also needs the item
                // types to match.
                Assert.AreEqual(("B1", "Material", 7.0, 1), (resource.BaseCode, resource.ResourceType, resource.Price, resource.NoCorrect));
                // Layer parameters sit two lists deep, so this confirms that nested lists survive
                // storage as well.
                Assert.AreEqual("Толщина", read.Layers[0].Params[0].Name);
            }
        }

        [Test]
        public void NewDocumentUpgradedAsOnOpenTakesNorms()
        {
            using (var model = new TestModel())
            {
                // NormsUpgrader shows WPF message boxes, which Mono cannot load, so its settings step
                // for a document with no add-in data is taken here; the norms step that follows must
                // still read "no norms version" and only stamp the current one.
                model.Document.UpgradeSettings();
                Assert.AreEqual(-1, model.Document.GetNormsVersion());

                Wall wall = model.AddWall(5);
                // Only ParentElementId and EstimateNo are set, so every list keeps its default.
                // Storing and reading such a sparse entry must still give back the estimate
                // number.
                model.Run(() => wall.SetEntity(new NormsElement { ParentElementId = wall.UniqueId, EstimateNo = "7" }.CreateExtensibleStorage()));

                Assert.AreEqual("7", wall.GetNormsElement().EstimateNo);
            }
        }

        [Test]
        public void EntityOfUnknownSchemaIsRefused()
        {
            using (var model = new TestModel())
            {
                // An entity made by NormsParameter is handed to the readers of two other types,
                // which refuse it in different ways: NormResource's reader returns false, and
                // NormsStringParameter's constructor throws.
                var parameterEntity = new NormsParameter { Name = "x" }.CreateExtensibleStorage();
                Assert.IsFalse(new NormResource().UpdateFromExtensibleStorage(parameterEntity));
                // NUnit's Assert.Throws<T> passes only for exactly that type, so the constructor
                // must throw a plain System.Exception and not a subclass.
                Assert.Throws<System.Exception>(() => new NormsStringParameter(parameterEntity));
            }
        }

        [Test]
        public void EqualityIgnoresStateFlagsButCountsRepeats()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                // Two copies built separately from the same wall are equal by value but are
                // distinct objects.
                NormsElement stored = FullNormsElement(wall), exported = FullNormsElement(wall);
                exported.Norms[0].Corrections = stored.Norms[0].Corrections;
                // IsExported is set on one copy only. Both the equality and the hash-code
                // assertions pass only if the flag is left out of Equals and GetHashCode alike.
                exported.IsExported = true;
                Assert.AreEqual(stored, exported);
                // Equal objects must give equal hash codes, so the flag has to be skipped in
                // GetHashCode as well.
                Assert.AreEqual(stored.GetHashCode(), exported.GetHashCode());

                NormsParameter x = new NormsParameter { Name = "x", NormUnit = "м" }, y = new NormsParameter { Name = "y", NormUnit = "м" };
                // The lists {x, x, y} and {x, y, y} have the same length and the same distinct
                // items, so a set comparison would call them equal. The test expects them to
                // differ, so the comparison must count how often each parameter appears.
                stored.Params = new List<NormsParameter> { x, x, y };
                exported.Params = new List<NormsParameter> { x, y, y };
                Assert.AreNotEqual(stored, exported);
            }
        }

        [Test]
        public void LoggedErrorsGoToTheNamedLogFile()
        {
            // The test reads the whole log file right after the call, so it expects the message to
            // be on disk as soon as Logger.Error returns.
            Logger.Error("NormsStorageTests", "запись в журнал");
            StringAssert.Contains("запись в журнал", System.IO.File.ReadAllText(Logger.LogFile));
        }
    }
}
