/*
 * Builds small models on the host stand-in for the tests, points the registry keys that
 * RegistryTools reads at the estimate program stand-in beside the tests, and joins the norms
 * updater to the host the way ExternalApplication does when the host has initialized.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using NUnit.Framework;

namespace Valbevel.RalraVia.Tests
{
    [SetUpFixture]
    public class TestEnvironment
    {
        public static string ProgramPath => Path.Combine(TestContext.CurrentContext.TestDirectory, "bsm.exe");

        [OneTimeSetUp]
        public void PointRegistryAtStandIn()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valbevel\5D Смета"))
                key.SetValue("Plugin", ProgramPath);
            Directory.CreateDirectory(Path.Combine(TestContext.CurrentContext.TestDirectory, "Data"));
            Directory.CreateDirectory(Path.Combine(TestContext.CurrentContext.TestDirectory, "Temp"));
        }
    }

    public class TestModel : IDisposable
    {
        public Application Application { get; } = new Application();
        public Document Document { get; }
        public UIDocument UIDocument { get; }
        public UIApplication UIApplication { get; }
        public Material Concrete { get; }
        public NormsUpdater Updater { get; private set; }

        public TestModel()
        {
            Document = new Document(Application, "/models/test.rvt");
            Application.Documents.Add(Document);
            Document.Settings.Categories.Add(new Category(BuiltInCategory.OST_Walls, "Стены") { CanAddSubcategory = true, HasMaterialQuantities = true });
            Document.Settings.Categories.Add(new Category(BuiltInCategory.OST_Floors, "Перекрытия") { CanAddSubcategory = true, HasMaterialQuantities = true });
            Concrete = Document.AddElement(new Material(Document) { Name = "Бетон" });
            UIApplication = new UIApplication(Application);
            UIDocument = new UIDocument(Document);
            UIApplication.ActiveUIDocument = UIDocument;
        }

        /// <summary>
        /// A wall of the given length in metres, with the concrete of the given volume in cubic
        /// metres when withMaterial.
        /// </summary>
        public Wall AddWall(double lengthMetres, double volumeCubicMetres = 0, bool withMaterial = true)
        {
            var wall = new Wall(Document) { Name = "Стена", Category = Document.Settings.Categories.get_Item(BuiltInCategory.OST_Walls) };
            Document.AddElement(wall);
            Parameter length = wall.AddParameter("Длина", StorageType.Double, ParameterType.Length);
            double internalLength = UnitUtils.ConvertToInternalUnits(lengthMetres, DisplayUnitType.DUT_METERS);
            if (Document.IsModifiable)
                length.Set(internalLength);
            else
                Run(() => length.Set(internalLength));
            if (withMaterial)
                wall.MaterialQuantities[Concrete.Id] = new[] { 0.0, UnitUtils.ConvertToInternalUnits(volumeCubicMetres, DisplayUnitType.DUT_CUBIC_METERS) };
            return wall;
        }

        /// <summary>
        /// Registers the norms updater with the triggers that ExternalApplication gives it.
        /// </summary>
        public NormsUpdater JoinUpdater()
        {
            Updater = new NormsUpdater(Application.ActiveAddInId);
            UpdaterRegistry.RegisterUpdater(Updater, true);
            var normsFilter = new ExtensibleStorageFilter(Model.NormsElement.GetOrCreateSchema().GUID);
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), normsFilter, Element.GetChangeTypeAny());
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), normsFilter, Element.GetChangeTypeElementDeletion());
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), normsFilter, Element.GetChangeTypeElementAddition());
            UpdaterRegistry.AddTrigger(Updater.GetUpdaterId(), new ElementClassFilter(typeof(HostObject)), Element.GetChangeTypeElementAddition());
            return Updater;
        }

        public void Run(Action action)
        {
            using (var transaction = new Transaction(Document, "test"))
            {
                transaction.Start();
                action();
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs a command of the add-in by its class name, as the host does for a ribbon button.
        /// </summary>
        public Result RunCommand(string className)
        {
            Type type = typeof(NormsUpdater).Assembly.GetType("Valbevel.RalraVia." + className, true);
            var command = (IExternalCommand)Activator.CreateInstance(type, true);
            string message = string.Empty;
            return command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
        }

        public void Dispose()
        {
            if (Updater != null)
                UpdaterRegistry.UnregisterUpdater(Updater.GetUpdaterId());
        }
    }
}
