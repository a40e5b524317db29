/*
 * Tests the selection helpers of SelectionModel, the delete and filter dialog view models, a
 * same-type pick filter and the selection watcher on small models built by TestModel. Each test
 * adds walls with AddWall and writes norms entities inside TestModel.Run, because SetEntity
 * changes the document and needs a transaction. It then calls the code under test and compares the
 * element ids that come back, or the ids left in the UI selection or a view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using NUnit.Framework;
using Valbevel.RalraVia.Model;

namespace Valbevel.RalraVia.Tests
{
    public class SelectionTests
    {
        [Test]
        public void SelectsElementsWithAndWithoutNormsThenClears()
        {
            using (var model = new TestModel())
            {
                Wall withNorms = model.AddWall(5);
                Wall withoutNorms = model.AddWall(4);
                // FullNormsElement from NormsStorageTests builds the norms data that makes the
                // first wall the one with norms; the second wall gets nothing.
                model.Run(() => withNorms.SetEntity(NormsStorageTests.FullNormsElement(withNorms).CreateExtensibleStorage()));

                // With true, SelectElementsNorms returns the walls that carry norms and also
                // places them in the UI selection, which the next assertion reads back; with false
                // it returns the wall without norms.
                CollectionAssert.AreEqual(new[] { withNorms.Id }, SelectionModel.SelectElementsNorms(model.UIDocument, true, false));
                CollectionAssert.AreEqual(new[] { withNorms.Id }, model.UIDocument.Selection.GetElementIds());
                CollectionAssert.AreEqual(new[] { withoutNorms.Id }, SelectionModel.SelectElementsNorms(model.UIDocument, false, false));
                // The same false flag that picked the wall without norms must also make
                // HaveElementsNorms report true.
                Assert.IsTrue(SelectionModel.HaveElementsNorms(model.Document, false));

                // RunCommand finds the class Valbevel.RalraVia.SelectionClearCommand by reflection
                // and executes it as a ribbon button would; afterwards the UI selection must be
                // empty.
                Assert.AreEqual(Result.Succeeded, model.RunCommand("SelectionClearCommand"));
                CollectionAssert.IsEmpty(model.UIDocument.Selection.GetElementIds());
            }
        }

        [Test]
        public void DeleteDialogQuickChoiceTakesTheElementsWithNorms()
        {
            using (var model = new TestModel())
            {
                Wall first = model.AddWall(5);
                Wall second = model.AddWall(4);
                model.AddWall(3);
                model.Run(() =>
                {
                    first.SetEntity(NormsStorageTests.FullNormsElement(first).CreateExtensibleStorage());
                    second.SetEntity(NormsStorageTests.FullNormsElement(second).CreateExtensibleStorage());
                });

                // The view model is built from the document alone, and before a selection type is
                // chosen it must not be valid.
                var viewModel = new ViewModels.NormsDeleteWindowViewModel(model.Document);
                Assert.IsFalse(viewModel.IsValid, "no filter applied yet");

                // Choosing QuickAccess must fill ElementIds with the two walls that got norms and
                // leave out the third; AreEquivalent ignores their order.
                viewModel.SelectedSelectionType = Enumerations.SelectionType.QuickAccess;
                CollectionAssert.AreEquivalent(new[] { first.Id, second.Id }, viewModel.ElementIds);
                Assert.IsTrue(viewModel.IsValid);
            }
        }

        [Test]
        public void FilterDialogMatchesTheEstimateNumberAndTakesAnEmptySet()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                model.AddWall(4);
                model.Run(() => wall.SetEntity(NormsStorageTests.FullNormsElement(wall).CreateExtensibleStorage()));

                // The filter view model is built on the UIDocument and must offer at least one
                // filter entry.
                var viewModel = new ViewModels.FilterSelectionWindowViewModel(model.UIDocument);
                Assert.IsNotEmpty(viewModel.FilterCollection);
                viewModel.SelectedSelectionMode = Enumerations.SelectionMode.SelectWith;
                // The expected single match rests on the norms that FullNormsElement writes
                // matching the estimate number "12", while the wall without norms never matches.
                viewModel.EstimationFilter = "12";
                viewModel.EstimationNoFilterEnabled = true;
                CollectionAssert.AreEqual(new[] { wall.Id }, viewModel.ElementIds);

                // No element was added, so the estimate number has nothing to narrow.
                viewModel.SelectedSelectionMode = Enumerations.SelectionMode.SelectAdded;
                CollectionAssert.IsEmpty(viewModel.ElementIds);
            }
        }

        [Test]
        public void IgnoredElementIsNeitherChangedNorToReset()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                // The record is flagged IsChanged, yet once SetAsIgnoredElement is applied only
                // SelectIgnoredElements may return the wall, and neither the changed list nor the
                // reset list may contain it.
                var normsElement = new NormsElement { ParentElementId = wall.UniqueId, IsChanged = true };
                normsElement.SetAsIgnoredElement();
                model.Run(() => wall.SetEntity(normsElement.CreateExtensibleStorage()));

                CollectionAssert.AreEqual(new[] { wall.Id }, SelectionModel.SelectIgnoredElements(model.UIDocument));
                CollectionAssert.IsEmpty(SelectionModel.GetChangedElementIds(model.Document));
                CollectionAssert.IsEmpty(SelectionModel.GetNeededToResetNormsElementIds(model.Document));
            }
        }

        [Test]
        public void IsolationCoversActiveViewOrAllViewsAndIsCancelled()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                // Two views and a sheet are added so that isolating in all views runs over more
                // than the active view; the sheet's own isolation is not asserted.
                View active = model.Document.AddElement(new View(model.Document));
                View other = model.Document.AddElement(new View(model.Document));
                model.Document.AddElement(new ViewSheet(model.Document));
                model.Document.ActiveView = active;

                // With true the wall is isolated in the active view only, so the other view stays
                // empty; with false the other view gets it too.
                SelectionModel.SetIsolateElements(model.Document, new[] { wall.Id }, true);
                CollectionAssert.AreEqual(new[] { wall.Id }, active.IsolatedElementIds);
                CollectionAssert.IsEmpty(other.IsolatedElementIds);

                SelectionModel.SetIsolateElements(model.Document, new[] { wall.Id }, false);
                CollectionAssert.AreEqual(new[] { wall.Id }, other.IsolatedElementIds);

                // After cancelling, only the active view is checked for an emptied isolation.
                SelectionModel.CancelIsolateElements(model.Document);
                CollectionAssert.IsEmpty(active.IsolatedElementIds);
            }
        }

        [Test]
        public void MepSystemGivesWhatItServesAndWhatConnectsIt()
        {
            using (var model = new TestModel())
            {
                Document doc = model.Document;
                // The fitting and the pipe are inserted into the piping network of one piping
                // system, so asking for Piping returns both, and asking for Mechanical returns
                // nothing because no such system exists.
                var fitting = doc.AddElement(new FamilyInstance(doc) { Category = new Category(BuiltInCategory.OST_PipeFitting, "Соединительные детали трубопроводов") });
                var pipe = doc.AddElement(new Autodesk.Revit.DB.Plumbing.Pipe(doc) { Category = new Category(BuiltInCategory.OST_PipeCurves, "Трубы") });
                var system = doc.AddElement(new Autodesk.Revit.DB.Plumbing.PipingSystem(doc));
                system.PipingNetwork.Insert(pipe);
                system.PipingNetwork.Insert(fitting);

                CollectionAssert.AreEquivalent(new Element[] { pipe, fitting }, SelectionModel.SelectMepSystems(doc, Enumerations.MepSystems.Piping));
                CollectionAssert.IsEmpty(SelectionModel.SelectMepSystems(doc, Enumerations.MepSystems.Mechanical));
            }
        }

        [Test]
        public void ManualCopyPickLeavesOutTheSourceByItsId()
        {
            using (var model = new TestModel())
            {
                Wall source = model.AddWall(5);
                Wall other = model.AddWall(3);
                var filter = new SelectionFilters.SameElementTypeSelectionFilter(source);
                // The host hands a new object for the same element each time it is picked.
                var sourceAgain = new Wall(model.Document) { Id = source.Id, Name = source.Name, Category = source.Category };

                // A different object with the source's Id must be refused, so the filter compares
                // by Id rather than by object reference, while another wall is allowed.
                Assert.IsFalse(filter.AllowElement(sourceAgain));
                Assert.IsTrue(filter.AllowElement(other));
            }
        }

        [Test]
        public void WatcherRaisesOnceForEachNewSelection()
        {
            using (var model = new TestModel())
            {
                Wall wall = model.AddWall(5);
                // The watcher hooks the application's idling; the selection is set once and idling
                // is raised twice, and a count of one shows that an unchanged selection on the
                // second idling raises nothing.
                var watcher = new SelectionChangedWatcher(new UIControlledApplication(model.Application));
                int raised = 0;
                watcher.SelectionChanged += (sender, args) => raised++;

                model.UIDocument.Selection.SetElementIds(new[] { wall.Id });
                UIControlledApplication.RaiseIdling(model.UIApplication);
                UIControlledApplication.RaiseIdling(model.UIApplication);

                Assert.AreEqual(1, raised);
                CollectionAssert.AreEqual(new[] { wall.Id }, watcher.Selection);
            }
        }
    }
}
