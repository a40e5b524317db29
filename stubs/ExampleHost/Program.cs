// Example host: plays the host program's part for the add-in (not the real product). It builds a
// document from model.txt on the host stand-in, points the registry keys the add-in reads at the
// estimate program stand-in beside it, loads the add-in's ExternalApplication by class name and
// calls OnStartup, raises ApplicationInitialized and DocumentOpened, prints the ribbon, runs the
// commands named on the command line through IExternalCommand.Execute, printing each Result and
// what changed, and calls OnShutdown. Where Mono cannot load WPF, a step prints its exception and
// the host goes on with the next one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Microsoft.Win32;

static class Program
{
    const string AddInAssembly = "Valbevel.RalraVia";

    static int Main(string[] commands)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valbevel\5D Смета"))
            key.SetValue("Plugin", Path.Combine(here, "bsm.exe"));
        Directory.CreateDirectory(Path.Combine(here, "Data"));

        var application = new Application();
        Document document = LoadModel(application, Path.Combine(here, "model.txt"));
        var uiApplication = new UIApplication(application) { ActiveUIDocument = new UIDocument(document) };
        var controlled = new UIControlledApplication(application);
        // Revit finds an add-in through its manifest file, but here the assembly is loaded by its
        // name alone.
        Assembly addIn = Assembly.Load(AddInAssembly);

        IExternalApplication externalApplication = null;
        Step("OnStartup", () =>
        {
            externalApplication = (IExternalApplication)Activator.CreateInstance(addIn.GetType(AddInAssembly + ".ExternalApplication", true), true);
            return externalApplication.OnStartup(controlled);
        });
        Step("ApplicationInitialized", () => { application.RaiseApplicationInitialized(); return null; });
        Step("DocumentOpened", () => { application.RaiseDocumentOpened(document); return null; });
        PrintRibbon();

        foreach (string name in commands)
        {
            Dictionary<ElementId, string> before = Snapshot(document);
            ICollection<ElementId> selectionBefore = uiApplication.ActiveUIDocument.Selection.GetElementIds();
            string[] filesBefore = Directory.GetFiles(here, "*", SearchOption.AllDirectories);
            Step(name, () =>
            {
                var command = (IExternalCommand)Activator.CreateInstance(addIn.GetType(AddInAssembly + "." + name, true), true);
                string message = string.Empty;
                // The message a command writes is dropped here, whereas Revit shows it to the user
                // when the command returns Failed.
                return command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            });
            PrintChanges(document, before, Snapshot(document), selectionBefore, uiApplication.ActiveUIDocument.Selection.GetElementIds(),
                Directory.GetFiles(here, "*", SearchOption.AllDirectories).Except(filesBefore));
        }

        if (externalApplication != null)
            Step("OnShutdown", () => externalApplication.OnShutdown(controlled));
        return 0;
    }

    static Document LoadModel(Application application, string path)
    {
        var document = new Document(application, Path.Combine(Path.GetTempPath(), "example.rvt"));
        application.Documents.Add(document);
        var walls = new Category(BuiltInCategory.OST_Walls, "Стены") { CanAddSubcategory = true, HasMaterialQuantities = true };
        var floors = new Category(BuiltInCategory.OST_Floors, "Перекрытия") { CanAddSubcategory = true, HasMaterialQuantities = true };
        document.Settings.Categories.Add(walls);
        document.Settings.Categories.Add(floors);
        var materials = new Dictionary<string, Material>();
        using (var transaction = new Transaction(document, "Load model"))
        {
            transaction.Start();
            foreach (string[] cells in File.ReadLines(path).Where(l => !l.StartsWith("#") && l.Trim() != string.Empty).Select(l => l.Split('\t')))
            {
                Element element = cells[0] == "Floor" ? (Element)new Floor(document) { Category = floors } : new Wall(document) { Category = walls };
                element.Name = cells[1];
                document.AddElement(element);
                element.AddParameter("Длина", StorageType.Double, ParameterType.Length)
                    .Set(UnitUtils.ConvertToInternalUnits(double.Parse(cells[2], CultureInfo.InvariantCulture), DisplayUnitType.DUT_METERS));
                if (cells[3] == "-")
                    continue;
                if (!materials.TryGetValue(cells[3], out Material material))
                    materials[cells[3]] = material = document.AddElement(new Material(document) { Name = cells[3] });
                element.MaterialQuantities[material.Id] = new[] { 0.0,
                    UnitUtils.ConvertToInternalUnits(double.Parse(cells[4], CultureInfo.InvariantCulture), DisplayUnitType.DUT_CUBIC_METERS) };
            }
            transaction.Commit();
        }
        Console.WriteLine($"Model: {document.Elements.Count(e => e is HostObject)} elements from {Path.GetFileName(path)}");
        return document;
    }

    static void Step(string name, Func<object> step)
    {
        try
        {
            object result = step();
            Console.WriteLine(result == null ? $"{name}: done" : $"{name}: {result}");
        }
        catch (Exception ex)
        {
            Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            Console.WriteLine($"{name}: {inner.GetType().Name}: {inner.Message}");
        }
    }

    static void PrintRibbon()
    {
        Console.WriteLine($"Ribbon: {ComponentManager.Ribbon.Tabs.Count} tab(s)");
        foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                Console.WriteLine($"  {tab.Title} / {panel.Source.Title}");
        foreach (string id in PushButton.ByCommandId.Keys.OrderBy(k => k))
            Console.WriteLine($"  button {id}");
    }

    /// <summary>Each element's parameters and the entities stored on it, as text.</summary>
    static Dictionary<ElementId, string> Snapshot(Document document) => document.Elements.ToDictionary(e => e.Id, e =>
        string.Join("; ", e.Parameters.Cast<Parameter>().Select(p => $"{p.Definition.Name}={p.AsValueString()}"))
        + " | storage: " + string.Join(",", e.GetEntitySchemaGuids().Select(g => Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(g)?.SchemaName)));

    static void PrintChanges(Document document, Dictionary<ElementId, string> before, Dictionary<ElementId, string> after,
        ICollection<ElementId> selectionBefore, ICollection<ElementId> selectionAfter, IEnumerable<string> newFiles)
    {
        foreach (var pair in after.Where(p => !before.TryGetValue(p.Key, out string old) || old != p.Value))
            Console.WriteLine($"  changed {document.GetElement(pair.Key)?.Name} ({pair.Key}): {pair.Value}");
        if (!selectionBefore.SequenceEqual(selectionAfter))
            Console.WriteLine($"  selection: [{string.Join(", ", selectionAfter.Select(id => document.GetElement(id)?.Name))}]");
        foreach (string file in newFiles)
            Console.WriteLine($"  file written: {file}");
    }
}
