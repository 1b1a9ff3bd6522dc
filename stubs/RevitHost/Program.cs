// Stand-in for the part of Revit that starts an add-in, and no more: it reads the manifest
// DRABEBEX.addin, loads the assembly it names, creates the application class, calls OnStartup
// with the stand-in UIControlledApplication, prints the result (or the exception, as Revit reports
// a failed add-in) and the ribbon that was built, then calls OnShutdown.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string manifest = Path.Combine(AppContext.BaseDirectory, "DRABEBEX.addin");
XElement addIn = XDocument.Load(manifest).Root!.Elements("AddIn").First(a => (string?)a.Attribute("Type") == "Application");
string assembly = Path.Combine(AppContext.BaseDirectory, (string)addIn.Element("Assembly")!);
string className = (string)addIn.Element("FullClassName")!;
var app = new UIControlledApplication(new AddInId(Guid.Parse((string)addIn.Element("AddInId")!)));
Console.WriteLine($"Add-in {(string?)addIn.Element("Name")}: {className} from {assembly}");

var ext = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assembly).GetType(className, true)!)!;
try { Console.WriteLine("OnStartup: " + ext.OnStartup(app)); }
catch (Exception ex) { Console.WriteLine($"OnStartup failed, the add-in is not loaded: {ex.GetType().Name}: {ex.Message}"); }

foreach (var (tab, panels) in app.Tabs)
{
    Console.WriteLine("Tab " + tab);
    foreach (RibbonPanel panel in panels)
    {
        Console.WriteLine($"  Panel {panel.Name} ({panel.Items.Count} items)");
        foreach (RibbonItem item in panel.Items) Print(item, "    ");
    }
}
if (app.Tabs.Count == 0) Console.WriteLine("No ribbon was built.");

try { Console.WriteLine("OnShutdown: " + ext.OnShutdown(app)); }
catch (Exception ex) { Console.WriteLine($"OnShutdown failed: {ex.GetType().Name}: {ex.Message}"); }
return 0;

static void Print(RibbonItem item, string indent)
{
    string text = (item.ItemText ?? "").Replace("\n", " ");
    if (item is PushButton b) Console.WriteLine($"{indent}{text} -> {b.ClassName}");
    else if (item is SplitButton s)
    {
        Console.WriteLine($"{indent}[{text}]");
        foreach (PushButton sb in s.Buttons) Print(sb, indent + "  ");
    }
}
