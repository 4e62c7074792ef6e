// Does Revit's part and no more: reads the .addin manifest, lays the built Loader out with the
// App in App/ beside it, calls OnStartup with the stand-in's UIControlledApplication, prints the
// ribbon and the manifest's commands it got and, given a button id or a command's class name,
// presses that button or runs that command.
// usage: dotnet run --project examples/RevitHost -- [buttonId | commandClassName]
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var baseDir = AppContext.BaseDirectory;
var root = baseDir;
while (!File.Exists(Path.Combine(root, "Obtalix.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
// bin/<Configuration>/<tfm>/ of this example names the build the parts came from
var tfmDir = new DirectoryInfo(baseDir.TrimEnd('/', '\\'));
var config = tfmDir.Parent!.Name;
string Built(string folder) => Path.Combine(root, folder, "bin", config, "net10.0-windows");

// Revit's add-in folder: the manifest, the Loader and App/ beside it.
var addins = Path.Combine(baseDir, "Addins");
var loaderDir = Path.Combine(addins, "OBTALIX");
if (Directory.Exists(addins)) Directory.Delete(addins, recursive: true);
Directory.CreateDirectory(loaderDir);
File.Copy(Path.Combine(Built("006_ObtalixRevitLoader"), "Obtalix.addin"), Path.Combine(addins, "Obtalix.addin"));
foreach (var file in Directory.GetFiles(Built("006_ObtalixRevitLoader"), "Obtalix.Revit.Loader.*"))
    File.Copy(file, Path.Combine(loaderDir, Path.GetFileName(file)));
var appBuilt = Built("007_ObtalixRevitApp");
if (File.Exists(Path.Combine(appBuilt, "Obtalix.Revit.App.dll")))
    CopyTree(appBuilt, Path.Combine(loaderDir, "App"));
else
    Console.WriteLine("(the App is not built: App/ stays empty)");

// Read the manifest as Revit does and create the application it names.
var manifest = XDocument.Load(Path.Combine(addins, "Obtalix.addin")).Descendants("AddIn").ToList();
var addIn = manifest.First(a => (string?)a.Attribute("Type") == "Application");
var assembly = Assembly.LoadFrom(Path.Combine(loaderDir, addIn.Element("Assembly")!.Value));
var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName")!.Value, true)!)!;

var ui = new UIControlledApplication();
var result = app.OnStartup(ui);
Console.WriteLine($"OnStartup: {result}");
foreach (var tab in ui.Tabs)
{
    Console.WriteLine($"Tab {tab}");
    foreach (var panel in ui.GetRibbonPanels(tab))
    {
        Console.WriteLine($"  Panel {panel.Name}");
        foreach (var item in panel.GetItems())
        {
            if (item is PushButton push) Console.WriteLine($"    {push.Name} · {push.ItemText.Replace('\n', ' ')} → {push.ClassName}");
            if (item is not PulldownButton pull) continue;
            Console.WriteLine($"    [{pull.Name} · {pull.ItemText}]");
            foreach (var sub in pull.GetItems()) Console.WriteLine($"      {sub.Name} · {sub.ItemText.Replace('\n', ' ')} → {sub.ClassName}");
        }
    }
}

// The manifest's own commands, which Revit lists under External Tools.
var commands = manifest.Where(a => (string?)a.Attribute("Type") == "Command").Select(a => (
    Text: a.Element("Text")?.Value, Assembly: Path.Combine(loaderDir, a.Element("Assembly")!.Value), ClassName: a.Element("FullClassName")!.Value)).ToList();
Console.WriteLine("External Tools");
foreach (var tool in commands) Console.WriteLine($"  {tool.Text} → {tool.ClassName}");

if (args.Length > 0)
{
    var button = ui.Tabs.SelectMany(ui.GetRibbonPanels).SelectMany(p => p.GetItems())
        .SelectMany(i => i is PulldownButton p ? p.GetItems().Cast<RibbonItem>() : new[] { i })
        .OfType<PushButton>().FirstOrDefault(b => b.Name == args[0]);
    var tool = commands.FirstOrDefault(c => c.ClassName == args[0] || c.ClassName.EndsWith("." + args[0], StringComparison.Ordinal));
    var (assemblyPath, className) = button is not null ? (button.AssemblyName, button.ClassName) : (tool.Assembly, tool.ClassName);
    if (className is null)
    {
        Console.WriteLine($"No button {args[0]} on the ribbon and no such command in the manifest.");
    }
    else
    {
        var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true)!)!;
        var message = string.Empty;
        try
        {
            var pressed = command.Execute(new ExternalCommandData(), ref message, new ElementSet());
            Console.WriteLine($"{args[0]}: {pressed}{(message.Length > 0 ? " — " + message : string.Empty)}");
        }
        catch (Exception ex) // Revit catches what an external command throws, reports it and goes on
        {
            Console.WriteLine($"{args[0]} threw {ex.GetType().Name}: {ex.Message}");
        }
    }
}
Console.WriteLine($"OnShutdown: {app.OnShutdown(ui)}");

static void CopyTree(string from, string to)
{
    Directory.CreateDirectory(to);
    foreach (var file in Directory.GetFiles(from))
        if (!Path.GetFileName(file).StartsWith("RevitAPI", StringComparison.Ordinal)) // the host's, never the add-in's
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
    foreach (var dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
}
