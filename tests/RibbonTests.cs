/*
 * Builds the add-in's ribbon through Tools.BuildUI from the assembly that holds NormsUpdater. It
 * checks the tab, the order of its panels, the number of buttons registered under the tab and two
 * specific command ids. It then creates the availability class named on one button and checks that
 * its answer follows CommandAvailabilityLocker, first while locked and then after unlocking.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using NUnit.Framework;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Tests
{
    public class RibbonTests
    {
        [Test]
        public void BuildUIGivesTabPanelsAndAButtonPerCommand()
        {
            using (var model = new TestModel())
            {
                var application = new UIControlledApplication(model.Application);
                var assembly = typeof(NormsUpdater).Assembly;
                try
                {
                    Tools.BuildUI(application, assembly, typeof(NormsUpdater));
                }
                catch (TypeLoadException ex) when (ex.Message.Contains("ExternalApplication"))
                {
                    // Mono has no WPF, so ExternalApplication, whose fields name WPF types, cannot
                    // load there: the ribbon is built, only handing it on fails.
                }

                // Single throws unless exactly one tab has this Id, so building the ribbon must
                // add the tab exactly once.
                RibbonTab tab = ComponentManager.Ribbon.Tabs.Single(t => t.Id == "Сметная информация");
                CollectionAssert.AreEqual(new[] { "Сметные нормы", "Предупреждения", "Режим просмотра" }, tab.Panels.Select(p => p.Source.Title));
                int commandCount = 27;
                // Keys have the form "CustomCtrl_%CustomCtrl_%tab%panel%command", and counting
                // only those with this tab's prefix leaves out buttons registered under any other
                // tab.
                Assert.AreEqual(commandCount, PushButton.ByCommandId.Keys.Count(k => k.StartsWith("CustomCtrl_%CustomCtrl_%Сметная информация%")));
                Assert.IsNotNull(RevitCommandId.LookupCommandId("CustomCtrl_%CustomCtrl_%Сметная информация%Сметные нормы%NormsSetCommand"));
                Assert.IsNotNull(RevitCommandId.LookupCommandId("CustomCtrl_%CustomCtrl_%Сметная информация%Режим просмотра%ExitModeViewCommand"));

                // The host asks each button's availability class; a locked add-in answers "not available".
                PushButton button = PushButton.ByCommandId["CustomCtrl_%CustomCtrl_%Сметная информация%Сметные нормы%NormsSetCommand"];
                // Passing true to GetType makes a wrong class name on the button throw here rather
                // than give null.
                var availability = (IExternalCommandAvailability)Activator.CreateInstance(assembly.GetType(button.AvailabilityClassName, true));
                CommandAvailabilityLocker.Lock();
                // The finally block unlocks even when the assertion fails, so the checks that
                // follow never meet an add-in left locked.
                try
                {
                    Assert.IsFalse(availability.IsCommandAvailable(model.UIApplication, new CategorySet()));
                }
                finally
                {
                    CommandAvailabilityLocker.UnLock();
                }
                // The same instance answers differently once unlocked, so the lock is read on each
                // call and not when the class is created.
                Assert.IsTrue(availability.IsCommandAvailable(model.UIApplication, new CategorySet()));
            }
        }
    }
}
