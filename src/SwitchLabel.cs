using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DRABEBEX;

// ════════════════════════════════════════════════════════════════════════════
//  DRABEBEX — Switch Label (Lighting fine-tune)
//
//  Workflow:
//   1. A small WPF window shows the current label.
//   2. The current label is ALWAYS the text being written.
//   3. User clicks a Lighting Fixture (or Device) in Revit.
//   4. The label is written into the DRABEBEX - SWITCH LABEL parameter.
//   5. PickObject loops -- each click writes, no need to restart command.
// ════════════════════════════════════════════════════════════════════════════

public class SwitchLabelHandler : IExternalEventHandler
{
    /// <summary>
    /// Default name used when no other parameter has been chosen; PARAM_NAME may be changed at run
    /// time to a user-picked parameter.
    /// </summary>
    internal const string PARAM_NAME_DEFAULT = "DRABEBEX - SWITCH LABEL";
    internal static string PARAM_NAME        = PARAM_NAME_DEFAULT;
    // Stable GUID for the shared parameter — MUST be identical on every PC so
    // parent/family schedules keep resolving regardless of which machine's
    // shared-param file the binding references.
    internal const string PARAM_GUID_STR = "b2c3d4e5-f6a7-8901-bcde-f12345678901";
    /// <summary>
    /// These fields are read and written from both the Revit API thread and the window's UI thread.
    /// </summary>
    public string LabelToWrite = "";
    public bool   Active       = true;
    public string LastWrittenTo = "";
    /// <summary>True while Execute() is inside its blocking PickObject loop.</summary>
    internal volatile bool LoopRunning;

    /// <summary>Last operation result: true = saved, false = failed (read-only, locked, etc.)</summary>
    public bool LastSucceeded = false;

    /// <summary>Exception message if the pick loop died with an unexpected error.</summary>
    internal string LoopError;

    // ── Debug log shared across calls ─────────────────────────────────────
    private static readonly object _logLock = new object();
    /// <summary>
    /// Appends a timestamped line to the debug log; the lock serialises writers and any I/O error
    /// is swallowed so logging can never break a pick.
    /// </summary>
    internal static void Log(string msg)
    {
        try
        {
            lock (_logLock)
            {
                Directory.CreateDirectory(@"C:\ProgramData\DRABEBEX");
                File.AppendAllText(@"C:\ProgramData\DRABEBEX\switchlabel_debug.log",
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
            }
        }
        catch { }
    }

    // ── Target BuiltInCategories ──────────────────────────────────────────
    private static readonly BuiltInCategory[] TargetBics =
    {
        BuiltInCategory.OST_LightingFixtures,
        BuiltInCategory.OST_LightingDevices,
    };

    /// <summary>
    /// Only categories that allow bound parameters are returned; a category that is missing or
    /// throws is skipped, so the list may be empty.
    /// </summary>
    internal static List<Category> GetTargetCategories(Document doc)
    {
        var cats = new List<Category>();
        foreach (BuiltInCategory bic in TargetBics)
            try { var c = doc.Settings.Categories.get_Item(bic); if (c != null && c.AllowsBoundParameters) cats.Add(c); }
            catch { }
        return cats;
    }

    /// <summary>Last PARAM_NAME for which EnsureSharedParameter was run — lets Execute
    /// skip the entire one-time block when the param is already bound in this doc.</summary>
    private static string _ensuredForParam = null;
    /// <summary>Document in which EnsureSharedParameter was last run for _ensuredForParam.</summary>
    private static Document _ensuredForDoc = null;

    public string GetName() => "DRABEBEX Switch Label";

    public void Execute(UIApplication app)
    {
        // ① Soft-pause: if user already clicked "Stop", the raised event is
        //    acknowledged but does nothing — exits the API context cleanly.
        if (!Active) return;

        // ② Re-entrancy guard: PickObject is INSIDE this method. If a click
        //    raised a new event while this frame is still open, running the loop
        //    again would nest API contexts and stall Revit. If another pick loop
        //    is already running, this raise is redundant — drop it.
        if (LoopRunning) return;

        var uidoc = app.ActiveUIDocument;
        // With no active document the loop cannot run, so it is marked inactive and the window is
        // told to show Start again.
        if (uidoc == null) { Active = false; NotifyLoopEnded(); return; }

        var doc    = uidoc.Document;
        var filter = new LightingElementFilter();

        // Timing instrumentation
        var totalSw = Stopwatch.StartNew();
        var stepSw  = Stopwatch.StartNew();

        // LoopRunning is set before the try so the finally always clears it, even when the pick is
        // cancelled on the first pass.
        LoopRunning = true;
        LoopError   = null;
        try
        {
            while (Active)
            {
                Reference pickedRef;
                try
                {
                    pickedRef = uidoc.Selection.PickObject(
                        ObjectType.Element, filter,
                        "DRABEBEX Switch Label — click a Lighting Fixture / Device  (Esc = pause)");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { Active = false; return; }
                catch (Exception pickEx) { Active = false; LoopError = "Pick failed: " + pickEx.Message;
                                           Log("Execute: PickObject failed — " + pickEx.Message); return; }

                // The window's Stop button may have cleared Active while PickObject was waiting,
                // so the picked element is ignored.
                if (!Active) return;
                totalSw.Restart(); stepSw.Restart();

                var el = doc.GetElement(pickedRef.ElementId);
                // The element may have been deleted between the click and this lookup; the loop
                // simply waits for the next click.
                if (el == null) continue;

                // Read label off the UI thread (Dispatcher.Invoke)
                string label = SwitchLabelCommand.ActiveHud != null
                    ? SwitchLabelCommand.ActiveHud.Dispatcher.Invoke(
                          () => SwitchLabelCommand.ActiveHud.CurrentLabelPublic)
                    : LabelToWrite;
                Log($"Execute: read label from HUD (Dispatcher.Invoke) took {stepSw.ElapsedMilliseconds}ms");
                stepSw.Restart();

                using (var tx = new Transaction(doc, "DRABEBEX - Write Switch Label"))
                {
                    tx.Start();
                    Log($"Execute: tx.Start() took {stepSw.ElapsedMilliseconds}ms");
                    stepSw.Restart();

                    try
                    {
                        // The binding check walks every parameter binding, so it runs only the
                        // first time per parameter name rather than on every click.
                        bool ranEIF = _ensuredForParam != PARAM_NAME || !doc.Equals(_ensuredForDoc);
                        if (ranEIF) { EnsureSharedParameter(doc); _ensuredForParam = PARAM_NAME; _ensuredForDoc = doc; }
                        Log($"Execute: EnsureSharedParameter (ran={ranEIF}) took {stepSw.ElapsedMilliseconds}ms");
                        stepSw.Restart();

                        var p = el.LookupParameter(PARAM_NAME);
                        Log($"Execute: LookupParameter took {stepSw.ElapsedMilliseconds}ms");
                        stepSw.Restart();

                        // Only writable text parameters are set; anything else still commits an
                        // empty transaction and reports a failure to the window.
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                        {
                            p.Set(label);
                            LastWrittenTo = el.Name;
                            LastSucceeded = true;
                        }
                        else
                        {
                            LastSucceeded = false;
                            LastWrittenTo = "Parameter not found/read-only";
                        }
                        Log($"Execute: p.Set()+el.Name took {stepSw.ElapsedMilliseconds}ms");
                        stepSw.Restart();

                        tx.Commit();
                        Log($"Execute: tx.Commit() took {stepSw.ElapsedMilliseconds}ms");
                        stepSw.Restart();
                    }
                    catch (Exception ex) { tx.RollBack(); LastSucceeded = false; LastWrittenTo = ex.Message; }
                }

                // Keeps the last label written so it is the fallback if the window closes
                // mid-loop.
                LabelToWrite = label;
                if (SwitchLabelCommand.ActiveHud != null)
                    SwitchLabelCommand.ActiveHud.Dispatcher.Invoke(
                        () => SwitchLabelCommand.ActiveHud.OnLabelWrittenSuccessfully());

                Log($"Execute: HUD Dispatcher.Invoke took {stepSw.ElapsedMilliseconds}ms — TOTAL {totalSw.ElapsedMilliseconds}ms");

                // Loop continues — next PickObject waits for next click
            }
        }
        finally
        {
            LoopRunning = false;
            NotifyLoopEnded();   // always hand the button back to "Start" on UI thread
        }
    }

    /// <summary>Tell the HUD the loop ended on its OWN (e.g. Esc / lost Revit focus),
    /// so it flips back to "Start Label Switch" — otherwise Stop stays green forever.</summary>
    private static void NotifyLoopEnded()
    {
        var hud = SwitchLabelCommand.ActiveHud;
        if (hud == null) return;
        // BeginInvoke does not wait, so the API thread is not held up by the UI; errors from a
        // closing dispatcher are ignored.
        try { hud.Dispatcher.BeginInvoke(new Action(hud.OnPickLoopEnded)); } catch { }
    }

    // ── One-time shared parameter setup ──────────────────────────────────
    internal static void EnsureSharedParameter(Document doc)
    {
        // Already bound? Skip file I/O.
        var bm = doc.ParameterBindings;
        // A binding with the current name already exists, so the file and binding work is skipped;
        // the match is by name only, not by GUID.
        var it = bm.ForwardIterator();
        while (it.MoveNext())
            if (it.Key?.Name == PARAM_NAME) return;

        string spDir    = @"C:\ProgramData\DRABEBEX";
        Directory.CreateDirectory(spDir);
        string spFile   = Path.Combine(spDir, "DRABEBEX_SwitchLabel_SP.txt");

        // Rewrite SP file with STABLE hardcoded GUID so the Parameter is the
        // same on every PC.
        string spContent =
            "# This is a Revit shared parameter file.\r\n" +
            "*GROUP\tID\tNAME\r\n" +
            "Group\t1\tDRABEBEX\r\n" +
            "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n" +
            $"Param\t{PARAM_GUID_STR}\t{PARAM_NAME}\tTEXT\t\t1\t1\tDRABEBEX Switch Label\t1\r\n";
        // The file is rewritten on every unbound run so it always holds the fixed GUID and the
        // current PARAM_NAME.
        File.WriteAllText(spFile, spContent);

        var app = doc.Application;
        // The user's shared-parameter file path is saved so the finally can restore it after this
        // method has pointed Revit at its own file.
        string orig = null;
        try { orig = app.SharedParametersFilename; } catch { }

        try
        {
            app.SharedParametersFilename = spFile;
            var defFile = app.OpenSharedParameterFile();
            // A null result means Revit could not read the file; the method then leaves the
            // document unbound.
            if (defFile == null) return;

            var defGrp = defFile.Groups.get_Item("DRABEBEX")
                      ?? defFile.Groups.Create("DRABEBEX");

            ExternalDefinition eDef = null;
            try { eDef = defGrp.Definitions.get_Item(PARAM_NAME) as ExternalDefinition; } catch { }
            if (eDef == null)
            {
                var opts = DrabebexDefOptions.Text(PARAM_NAME);
                try { opts.GUID = new Guid(PARAM_GUID_STR); } catch { }   // keep GUID stable
                eDef = defGrp.Definitions.Create(opts) as ExternalDefinition;
            }
            if (eDef == null) return;

            var catSet = app.Create.NewCategorySet();
            foreach (var cat in GetTargetCategories(doc))
                catSet.Insert(cat);

            var binding = app.Create.NewInstanceBinding(catSet);
            // The binding is made inside the caller's open transaction; all failures here are
            // swallowed, so callers see no error when binding fails.
            doc.ParameterBindings.Insert(eDef, binding, GroupTypeId.Data);
        }
        catch { }
        finally
        {
            // Restored even after an early return or exception; a null original path is left as
            // the plugin file.
            try { if (orig != null) app.SharedParametersFilename = orig; } catch { }
        }
    }
}

// ════════════════════════════════════════════════════════════════════════════
//  Handler: Change Parameter
// ════════════════════════════════════════════════════════════════════════════
internal class SwitchLabelParamEventHandler : IExternalEventHandler
{
    internal SwitchLabelHud Hud;   // set by the HUD before Raise()

    public string GetName() => "DRABEBEX Switch Label - Change Parameter";

    public void Execute(UIApplication app)
    {
        var hud = Hud;
        var doc = app.ActiveUIDocument?.Document; if (doc == null) return;
        string old = SwitchLabelHandler.PARAM_NAME;
        string msg; bool ok = true;

        bool topWas = false;
        try
        {
            // Topmost is dropped so the parameter chooser is not hidden behind the window, then
            // restored in the finally.
            if (hud != null) { topWas = hud.Topmost; hud.Topmost = false; }   // let the chooser open above the HUD
            // The stored choice is cleared first so ResolveParameterName prompts again instead of
            // returning the saved name.
            DrabebexParamSettings.ClearStored(doc, "SwitchLabelParam");
            string chosen = DrabebexParamSettings.ResolveParameterName(
                doc, "SwitchLabelParam", SwitchLabelHandler.PARAM_NAME_DEFAULT,
                () => {
                    using (var t = new Transaction(doc, "DRABEBEX - Bind SwitchLabel Param"))
                    { t.Start();
                        SwitchLabelHandler.PARAM_NAME = SwitchLabelHandler.PARAM_NAME_DEFAULT;
                        SwitchLabelHandler.EnsureSharedParameter(doc);
                        t.Commit(); }
                },
                SwitchLabelHandler.GetTargetCategories(doc),
                "Switch Label");
            if (chosen == null)
            {
                // On cancel the previous name is written back to storage, because ClearStored
                // already removed it.
                SwitchLabelHandler.PARAM_NAME = old;
                DrabebexParamSettings.SetStored(doc, "SwitchLabelParam", old);
                msg = "Parameter unchanged:  " + old;
            }
            else
            {
                SwitchLabelHandler.PARAM_NAME = chosen;
                msg = "✔  Parameter → " + chosen;
            }
        }
        catch (Exception ex)
        {
            SwitchLabelHandler.PARAM_NAME = old; ok = false;
            msg = "Change Parameter failed: " + ex.Message;
        }
        finally { if (hud != null) hud.Topmost = topWas; }   // restore the HUD's Topmost

        // Locals are copied before BeginInvoke so the queued UI update sees the final values.
        if (hud != null) { bool okF = ok; string msgF = msg;
            hud.Dispatcher.BeginInvoke(new Action(() => hud.OnParamChanged(okF, msgF))); }
    }
}

// ════════════════════════════════════════════════════════════════════════════
//  SELECTION FILTERS
// ════════════════════════════════════════════════════════════════════════════

public class LightingElementFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        if (elem?.Category == null) return false;
        // The category id is cast to a built-in category value so it can be compared directly with
        // the two lighting categories.
        var bic = (BuiltInCategory)(int)Util.EidVal(elem.Category.Id);
        return bic == BuiltInCategory.OST_LightingFixtures
            || bic == BuiltInCategory.OST_LightingDevices;
    }
    /// <summary>
    /// Only whole elements may be picked; references such as faces or edges are always refused.
    /// </summary>
    public bool AllowReference(Reference r, XYZ pt) => false;
}

/// <summary>Filters for DetailLine only.</summary>
public class DetailLineFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        return elem is Autodesk.Revit.DB.DetailLine;
    }
    public bool AllowReference(Reference r, XYZ pt) => false;
}

/// <summary>Filters for DetailLine or DetailArc (good for curved elements).</summary>
public class DetailLineOrArcFilter : ISelectionFilter
{
    public bool AllowElement(Element elem)
    {
        return elem is Autodesk.Revit.DB.DetailLine ||
               elem is Autodesk.Revit.DB.DetailArc;
    }
    public bool AllowReference(Reference r, XYZ pt) => false;
}
