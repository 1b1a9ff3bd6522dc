/*
 * Lists model elements that can be attached to a host, either in the active view or across the
 * whole project, along with the host each one resolves to. The command first asks for the scope in
 * a modal dialog. CollectRows then narrows elements by category and CanHaveHost, and ResolveHost
 * turns each survivor into a row. The rows go to a modeless ElementHostsDialog owned by Revit's
 * main window, with live updating enabled before it is shown. ElementHostsLiveHandler, as an
 * external event handler, calls the dialog's LiveRefresh inside Revit's API context.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfButton   = System.Windows.Controls.Button;
using WpfTextBox  = System.Windows.Controls.TextBox;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace DRABEBEX;

public class ElementHostsLiveHandler : IExternalEventHandler
{
    private readonly ElementHostsDialog _dlg;
    public ElementHostsLiveHandler(ElementHostsDialog dlg) { _dlg = dlg; }
    /// <summary>
    /// Any exception from LiveRefresh is caught and dropped, so the handler always returns normally
    /// to Revit.
    /// </summary>
    public void Execute(UIApplication app) { try { _dlg.LiveRefresh(); } catch { } }
    public string GetName() => "DRABEBEX Element Hosts live refresh";
}

[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
public class ShowElementHostsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // A user cancellation from Revit becomes Result.Cancelled; any other exception goes to
        // DrabebexSafe.Fail, whose result is returned.
        try { return ExecuteCore(commandData, ref message, elements); }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
    }

    private Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        UIDocument    uiDoc = uiApp.ActiveUIDocument;
        Document      doc   = uiDoc.Document;
        View          view  = uiDoc.ActiveView;

        var scopeDlg = new ShowHostsScopeDialog();
        IntPtr hrScope = uiApp.MainWindowHandle;
        // The owner is set only when Revit reports a main window handle; a zero handle leaves the
        // dialog unowned.
        if (hrScope != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(scopeDlg).Owner = hrScope;
        // ShowDialog returns a nullable bool, so a closed or cancelled dialog (false or null) ends
        // the command before any collection runs.
        if (scopeDlg.ShowDialog() != true) return Result.Cancelled;
        bool wholeProject = scopeDlg.WholeProject;

        var rows = CollectRows(doc, view, wholeProject);
        // When nothing qualifies, a message names the chosen scope and the hosts dialog is never
        // created.
        if (rows.Count == 0)
        {
            DrabebexMsg.Task("DRABEBEX - Show Element Hosts",
                wholeProject
                    ? "No elements that can have a host were found in the project."
                    : "No elements that can have a host were found in the active view.");
            return Result.Cancelled;
        }

        var dlg = new ElementHostsDialog(rows, uiDoc, wholeProject);

        // Modeless, parented to Revit's main window.
        IntPtr hr = uiApp.MainWindowHandle;
        if (hr != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(dlg).Owner = hr;

        // Live update receives the same document, view id and scope used for the first collection,
        // and it is wired up before Show.
        dlg.EnableLiveUpdate(uiApp, doc, view.Id, wholeProject);
        dlg.Show();
        return Result.Succeeded;
    }

    /// <summary>Host audit for every element that can have one.</summary>
    internal static List<ElementHostRow> CollectRows(Document doc, View view, bool wholeProject)
    {
        // The view-scoped collector returns only elements visible in that view; the project-wide
        // one returns every non-type element in the document.
        var all = (wholeProject
                ? new FilteredElementCollector(doc)
                : new FilteredElementCollector(doc, view.Id))
            .WhereElementIsNotElementType()
            .ToElements();

        // Cheap tests run first: null categories and element types are dropped, then non-model
        // categories, then the fixed id list below. This leaves CanHaveHost to run only on the
        // elements that remain.
        var elements = all.Where(e => e?.Category != null
                && !(e is ElementType)
                && e.Category.CategoryType == CategoryType.Model
                // Built-in category ids that can never have a host - they just slow the pass down.
                && (int)Util.EidVal(e.Category.Id) switch
                {
                    -2009618 or -2009612 or -2009611 or -2009610 or -2009609 or
                    -2008161 or -2008160 or -2008043 or -2008037 or -2008015 or
                    -2006114 or -2006112 or -2003101 or -2001352 or -2000924 or
                    -2000923 or -2000700 or -2000500 or -2000301 or -2000240 or
                    -2000220 or -2000051 or -2000045
                        => false,
                    _ => true,
                })
            .Where(CanHaveHost)
            .ToList();

        if (elements.Count == 0) return new List<ElementHostRow>();

        var rows = new List<ElementHostRow>();
        foreach (var e in elements)
        {
            // ResolveHost does not throw, so every element that passed the filter produces exactly
            // one row.
            ResolveHost(doc, e, out var hostName, out var hasHost, out var hostId);
            rows.Add(new ElementHostRow
            {
                Id           = e.Id,
                ElementName  = SafeName(e),
                CategoryName = e.Category?.Name ?? "(none)",
                HostName     = hostName,
                HasHost      = hasHost,
                HostId       = hostId,
            });
        }

        // Rows sort by category name, then element name. For example, all "Doors" rows come before
        // "Windows" rows, and each group is alphabetical by name.
        return rows.OrderBy(r => r.CategoryName).ThenBy(r => r.ElementName).ToList();
    }

    /// <summary>Collector shortlist filter: hosted or level/work-plane placed
    /// family instances, openings, rebar, insulation/lining and anything that
    /// carries a host parameter pass.</summary>
    internal static bool CanHaveHost(Element e)
    {
        try
        {
            if (e is FamilyInstance fi)
            {
                // An instance that currently has a host or host face qualifies; otherwise its
                // family placement type decides, so an unhosted work-plane-based instance still
                // qualifies.
                if (fi.Host != null || fi.HostFace != null) return true;
                var fp = fi.Symbol?.Family?.FamilyPlacementType;
                if (fp == FamilyPlacementType.OneLevelBasedHosted || fp == FamilyPlacementType.WorkPlaneBased) return true;
            }
            if (e is Opening || e is Autodesk.Revit.DB.Structure.Rebar || e is InsulationLiningBase) return true;
            // Fallback test: any element that exposes HOST_ID_PARAM passes, whatever value the
            // parameter holds.
            if (e.get_Parameter(BuiltInParameter.HOST_ID_PARAM) != null) return true;
        }
        catch { }
        // Reached when no test matches or one of them throws.
        return false;
    }

    /// <summary>Resolve what an element is attached to. Any failure collapses
    /// to "No Host" - one odd element must never sink the whole listing.</summary>
    private static void ResolveHost(Document doc, Element e,
        out string hostName, out bool hasHost, out ElementId hostId)
    {
        hostName = "No Host";
        hasHost  = false;
        hostId   = ElementId.InvalidElementId;

        try
        {
            Element host = null;
            Element linked = null;

            if (e is FamilyInstance fi)
            {
                host = fi.Host;
                var hf = fi.HostFace;
                // For a face-hosted instance without a Host, the element referenced by the host
                // face becomes the host.
                if (host == null && hf != null) host = doc.GetElement(hf.ElementId);
                // When that host is a link instance and the face points into the link, the linked
                // element is fetched from the link document and reported, with the link named as a
                // suffix.
                if (hf != null && host is RevitLinkInstance rli && hf.LinkedElementId != ElementId.InvalidElementId)
                    linked = rli.GetLinkDocument()?.GetElement(hf.LinkedElementId);
            }
            else if (e is Opening op)          host = op.Host;
            else if (e is Autodesk.Revit.DB.Structure.Rebar rb) host = doc.GetElement(rb.GetHostId());
            else if (e is InsulationLiningBase il) host = doc.GetElement(il.HostElementId);

            if (host == null)
            {
                var hp = e.get_Parameter(BuiltInParameter.HOST_ID_PARAM);
                if (hp != null && hp.HasValue)
                {
                    // A parameter that resolves to an element gives a full host. Otherwise its
                    // display string, or failing that its raw string, becomes the host name, and
                    // hostId stays invalid.
                    if (hp.StorageType == StorageType.ElementId) host = doc.GetElement(hp.AsElementId());
                    if (host == null)
                    {
                        var s = hp.AsValueString();
                        if (string.IsNullOrWhiteSpace(s)) s = hp.AsString();
                        // Returns early so the text-only host name is not overwritten by the block
                        // below.
                        if (!string.IsNullOrWhiteSpace(s)) { hostName = s; hasHost = true; return; }
                    }
                }
            }

            if (host != null)
            {
                // Example: a door hosted by wall "Generic 200" with id 345 gives "Generic 200
                // (Walls, 345)".
                string tail = linked != null
                    ? $"{SafeName(linked)} ({linked.Category?.Name ?? "Element"}, {linked.Id}) [Link: {SafeName(host)}]"
                    : $"{SafeName(host)} ({host.Category?.Name ?? "Element"}, {host.Id})";
                hostName = tail;
                hasHost = true;
                // For linked hosts, this is the link instance's id, not the linked element's id.
                hostId = host.Id;
            }
        }
        catch { hostName = "No Host"; hasHost = false; hostId = ElementId.InvalidElementId; }
    }

    /// <summary>Name resolution that survives a corrupt element.</summary>
    private static string SafeName(Element e)
    {
        try
        {
            // A blank name falls back to the category and id, for example "(Walls 345)"; if
            // reading Name throws, the result is "(Element 345)".
            var n = e.Name;
            return !string.IsNullOrWhiteSpace(n) ? n : $"({e.Category?.Name ?? "Element"} {e.Id})";
        }
        catch { return $"(Element {e.Id})"; }
    }
}
