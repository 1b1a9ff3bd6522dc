/*
 * Sets up two text parameters on cable tray elements, writes values into them, and supplies a tag
 * family that carries the same parameters. EnsureTx writes a shared parameter file, points the
 * application at it for a while, and binds any missing definitions to the cable tray category.
 * Write then stores the label text and section text on the given trays. EnsureFamily loads a tag
 * family, building it from a family template when no cached file exists, and FindTag picks the
 * loaded tag type whose '1-n' name best matches a view's scale. EnsureTx and BuildFamily put the
 * user's shared parameter file path back afterwards, and most failures are swallowed silently.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    [Transaction(TransactionMode.Manual)]
    internal static class CtInfoParam
    {
        /// <summary>
        /// Parameter name that Write looks up on tray elements; it also fills the NAME column in
        /// WriteParamFile, so the file and the lookups always agree.
        /// </summary>
        internal const string Name = "DRABEBEX_CT_INFO";
        /// <summary>
        /// GUID written into the shared parameter file and assigned to the created definition, so
        /// projects and the tag family share one parameter identity.
        /// </summary>
        const string GuidStr = "8d6e3c1a-5b27-4f0e-9a41-2c7f13b6d905";
        internal const string SecName = "DRABEBEX_CT_SECTION";
        const string SecGuidStr = "3b9f7a52-6c18-4d3e-8e0a-5f21c9d47b16";
        /// <summary>
        /// Fixed folder that holds both the generated shared parameter file and the cached tag
        /// family file.
        /// </summary>
        const string SpDir = @"C:\ProgramData\DRABEBEX";

        /// <summary>
        /// Rewrites the tab-separated shared parameter file on every call, replacing any earlier
        /// contents, and returns its path; both parameters point at group ID 1, the single DRABEBEX
        /// group.
        /// </summary>
        static string WriteParamFile()
        {
            // CreateDirectory does not fail when the folder already exists, so repeated calls are
            // fine.
            Directory.CreateDirectory(SpDir);
            string p = Path.Combine(SpDir, "DRABEBEX_CT_Params.txt");
            File.WriteAllText(p,
                "# This is a Revit shared parameter file.\r\n" +
                "*GROUP\tID\tNAME\r\n" +
                "Group\t1\tDRABEBEX\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\r\n" +
                "Param\t" + GuidStr + "\t" + Name + "\tTEXT\t\t1\t1\tText of the Cable Tray section label (cables, size, bottom level)\t1\r\n" +
                "Param\t" + SecGuidStr + "\t" + SecName + "\tTEXT\t\t1\t1\tSection number of the Cable Tray (SECTION n-n)\t1\r\n");
            return p;
        }

        /// <summary>
        /// Binds both text parameters to the cable tray category as instance parameters unless both
        /// names are already bound. Each binding runs in its own transaction, so the caller must
        /// not have one open on doc; after an exception, earlier bindings stay committed and the
        /// exception is swallowed.
        /// </summary>
        internal static void EnsureTx(Document doc)
        {
            try
            {
                HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    // A key that throws when read is skipped rather than ending the scan.
                    try { if (it.Key != null) have.Add(it.Key.Name); } catch { }
                }
                // Matching is by name, ignoring case, so any bound parameter with these names
                // counts, whatever its GUID.
                if (have.Contains(Name) && have.Contains(SecName)) return;
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_CableTray);
                if (cat == null) return;
                CategorySet cs = app.Create.NewCategorySet();
                cs.Insert(cat);
                string spf = WriteParamFile();
                string orig = null;
                // The user's current path is saved so the finally block can put it back; if
                // reading it fails, orig stays null and no restore happens.
                try { orig = app.SharedParametersFilename; } catch { }
                try
                {
                    app.SharedParametersFilename = spf;
                    DefinitionFile df = app.OpenSharedParameterFile();
                    // Returning here still runs the finally block, so the original path is
                    // restored.
                    if (df == null) return;
                    DefinitionGroup grp = df.Groups["DRABEBEX"] ?? df.Groups.Create("DRABEBEX");
                    string[][] defs = new string[][] { new string[] { Name, GuidStr }, new string[] { SecName, SecGuidStr } };
                    for (int k = 0; k < defs.Length; k++)
                    {
                        string nm = defs[k][0];
                        // Only names missing from the bindings are added, so a project that
                        // already has one of the two gets just the other.
                        if (have.Contains(nm)) continue;
                        ExternalDefinition ed = null;
                        try { ed = grp.Definitions[nm] as ExternalDefinition; } catch { }
                        if (ed == null)
                        {
                            ExternalDefinitionCreationOptions opt = DrabebexDefOptions.Text(nm);
                            // A GUID parse failure is ignored and the options are used as they
                            // are.
                            try { opt.GUID = new Guid(defs[k][1]); } catch { }
                            ed = grp.Definitions.Create(opt) as ExternalDefinition;
                        }
                        if (ed == null) continue;
                        InstanceBinding ib = app.Create.NewInstanceBinding(cs);
                        using (Transaction t = new Transaction(doc, "DRABEBEX - Cable Tray info parameter"))
                        {
                            t.Start();
                            // An instance binding over the one-category set puts the parameter on
                            // every cable tray instance, grouped under Text.
                            doc.ParameterBindings.Insert(ed, ib, GroupTypeId.Text);
                            t.Commit();
                        }
                    }
                }
                finally
                {
                    try { if (orig != null) app.SharedParametersFilename = orig; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets both parameters on each listed tray that has them and allows writing; a null
        /// section is stored as an empty string. Missing elements and elements that throw are
        /// skipped one at a time. No transaction is opened here, so the caller must run this inside
        /// one.
        /// </summary>
        internal static void Write(Document doc, IEnumerable<ElementId> trays, string text, string section)
        {
            if (trays == null) return;
            foreach (ElementId e in trays)
            {
                try
                {
                    Element el = doc.GetElement(e);
                    if (el == null) continue;
                    Parameter p = el.LookupParameter(Name);
                    if (p != null && !p.IsReadOnly) p.Set(text);
                    Parameter s = el.LookupParameter(SecName);
                    if (s != null && !s.IsReadOnly) s.Set(section ?? "");
                }
                catch { }
            }
        }

        /// <summary>
        /// Only tag symbols in the cable tray or multi-category tag categories whose family name
        /// contains DRABEBEX, ignoring case, are considered.
        /// </summary>
        static List<FamilySymbol> FindSymbols(Document doc)
        {
            List<FamilySymbol> r = new List<FamilySymbol>();
            try
            {
                foreach (FamilySymbol fs in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>())
                {
                    if (fs.Category == null) continue;
                    // Category ids are compared as numbers against the two tag categories.
                    long cv = Util.EidVal(fs.Category.Id);
                    if (cv != (long)BuiltInCategory.OST_CableTrayTags && cv != (long)BuiltInCategory.OST_MultiCategoryTags) continue;
                    // A null family name counts as empty and so never matches.
                    if ((fs.FamilyName ?? "").IndexOf("DRABEBEX", StringComparison.OrdinalIgnoreCase) >= 0) r.Add(fs);
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Scales for which the generated family gets a type named '1-n'; FindTag reads that suffix
        /// back to choose a type.
        /// </summary>
        static readonly int[] TagScales = new[] { 20, 50, 100, 200, 500 };

        internal static FamilySymbol FindTag(Document doc, View v)
        {
            List<FamilySymbol> syms = FindSymbols(doc);
            if (syms.Count == 0) return null;
            // Falls back to 100 when there is no view, its scale is not positive, or reading it
            // throws.
            int sc = 100;
            try { if (v != null && v.Scale > 0) sc = v.Scale; } catch { }
            FamilySymbol best = null;
            double bestd = double.MaxValue;
            foreach (FamilySymbol fs in syms)
            {
                string nm = fs.Name ?? "";
                int dash = nm.LastIndexOf('-');
                int want;
                // A type is skipped when its name has no '-' or the text after the last '-' is not
                // a positive integer.
                if (dash < 0 || !int.TryParse(nm.Substring(dash + 1).Trim(), out want) || want <= 0) continue;
                // Distance is the absolute log of the ratio, so 1:50 and 1:200 sit equally far
                // from 1:100. At scale 75, '1-50' scores about 0.405 and '1-100' about 0.288, so
                // '1-100' wins; on a tie the earlier type is kept.
                double d = Math.Abs(Math.Log((double)want / sc));
                if (d < bestd) { bestd = d; best = fs; }
            }
            // When no type name parses, the first matching symbol is returned.
            return best ?? syms[0];
        }

        /// <summary>
        /// Loads the tag family only when the document has no matching tag symbol. The .rfa in
        /// SpDir is built once and then reused for any document, so an existing file is loaded as
        /// is; all exceptions are swallowed.
        /// </summary>
        internal static void EnsureFamily(Document doc)
        {
            try
            {
                if (FindSymbols(doc).Count > 0) return;
                string rfa = Path.Combine(SpDir, "DRABEBEX-CT-INFO-TAG.rfa");
                if (!File.Exists(rfa)) BuildFamily(doc.Application, rfa);
                if (File.Exists(rfa))
                {
                    Family f;
                    doc.LoadFamily(rfa, out f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Searches the template folder and its subfolders. Generic Tag templates are tried before
        /// Multi-Category Tag ones; within one pattern, file names starting with Metric come first,
        /// then the shortest full path. Returns null if the folder is unset or missing, or if
        /// nothing matches.
        /// </summary>
        static string FindTemplate(Autodesk.Revit.ApplicationServices.Application app)
        {
            string dir = null;
            try { dir = app.FamilyTemplatePath; } catch { }
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            string[] pats = new[] { "*Generic Tag*.rft", "*Multi-Category Tag*.rft" };
            for (int i = 0; i < pats.Length; i++)
            {
                try
                {
                    string f = Directory.GetFiles(dir, pats[i], SearchOption.AllDirectories)
                        .OrderByDescending(fp => Path.GetFileName(fp).StartsWith("Metric", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(fp => fp.Length)
                        .FirstOrDefault();
                    if (f != null) return f;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Builds the group argument for whichever AddParameter overload is being tried: an enum
        /// type gets its PG_TEXT member, and any other type gets the static GroupTypeId.Text value
        /// read by reflection.
        /// </summary>
        static object GrpArg(Type t)
        {
            if (t.IsEnum) return Enum.Parse(t, "PG_TEXT");
            return typeof(Document).Assembly.GetType("Autodesk.Revit.DB.GroupTypeId").GetProperty("Text").GetValue(null, null);
        }
        /// <summary>
        /// Builds the data type argument the same way: an enum is parsed by kind; otherwise the
        /// property named kind is read from the nested SpecTypeId class, Boolean for YesNo and Int
        /// for anything else, e.g. Integer reads SpecTypeId.Int.Integer.
        /// </summary>
        static object SpecArg(Type t, string kind)
        {
            if (t.IsEnum) return Enum.Parse(t, kind);
            return typeof(Document).Assembly.GetType(kind == "YesNo" ? "Autodesk.Revit.DB.SpecTypeId+Boolean" : "Autodesk.Revit.DB.SpecTypeId+Int")
                .GetProperty(kind).GetValue(null, null);
        }

        /// <summary>
        /// Tries, by reflection, each FamilyManager.AddParameter overload that takes a name, a
        /// group, a type and a bool, and returns the first result, or null. The false bool makes
        /// type parameters, which lets each family type in BuildFamily hold its own values.
        /// </summary>
        static FamilyParameter AddFamilyParam(FamilyManager fm, string name, string kind)
        {
            MethodInfo[] ms = typeof(FamilyManager).GetMethods();
            for (int i = 0; i < ms.Length; i++)
            {
                MethodInfo m = ms[i];
                if (m.Name != "AddParameter") continue;
                ParameterInfo[] pa = m.GetParameters();
                if (pa.Length != 4 || pa[0].ParameterType != typeof(string) || pa[3].ParameterType != typeof(bool)) continue;
                try
                {
                    FamilyParameter fp = m.Invoke(fm, new object[] { name, GrpArg(pa[1].ParameterType), SpecArg(pa[2].ParameterType, kind), false }) as FamilyParameter;
                    if (fp != null) return fp;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Adds a shared definition as a type parameter through the first three-argument
        /// AddParameter overload that returns a result; if none succeeds, the parameter is silently
        /// left out.
        /// </summary>
        static void AddSharedParam(FamilyManager fm, ExternalDefinition def)
        {
            MethodInfo[] ms = typeof(FamilyManager).GetMethods();
            for (int i = 0; i < ms.Length; i++)
            {
                MethodInfo m = ms[i];
                if (m.Name != "AddParameter") continue;
                ParameterInfo[] pa = m.GetParameters();
                if (pa.Length != 3 || pa[0].ParameterType != typeof(ExternalDefinition) || pa[2].ParameterType != typeof(bool)) continue;
                try
                {
                    object r = m.Invoke(fm, new object[] { def, GrpArg(pa[1].ParameterType), false });
                    if (r != null) break;
                }
                catch { }
            }
        }

        /// <summary>
        /// Creates the tag family from a template and saves it to path. It needs the DRABEBEX group
        /// in the shared parameter file, which the WriteParamFile call just before provides. The
        /// family document is closed and the shared parameter path restored even when a step fails.
        /// </summary>
        static void BuildFamily(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            string tpl = FindTemplate(app);
            if (tpl == null) return;
            string spf = WriteParamFile();
            string orig = null;
            try { orig = app.SharedParametersFilename; } catch { }
            Document fd = null;
            try
            {
                app.SharedParametersFilename = spf;
                DefinitionFile df = app.OpenSharedParameterFile();
                DefinitionGroup grp = df.Groups["DRABEBEX"];
                fd = app.NewFamilyDocument(tpl);
                using (Transaction t = new Transaction(fd, "DRABEBEX - tag family"))
                {
                    t.Start();
                    // The category is switched to cable tray tags; a failure here is ignored.
                    try { fd.OwnerFamily.FamilyCategory = fd.Settings.Categories.get_Item(BuiltInCategory.OST_CableTrayTags); } catch { }
                    // Removes the template's text notes; ToList collects the ids before any are
                    // deleted.
                    try { foreach (ElementId eid in new FilteredElementCollector(fd).OfClass(typeof(TextNote)).ToElementIds().ToList()) fd.Delete(eid); } catch { }
                    FamilyManager fm = fd.FamilyManager;
                    // The family gets the same shared definitions, by GUID, that EnsureTx binds in
                    // projects.
                    foreach (string pn in new[] { Name, SecName })
                    {
                        ExternalDefinition def = grp.Definitions[pn] as ExternalDefinition;
                        if (def != null) AddSharedParam(fm, def);
                    }
                    FamilyParameter pScale = AddFamilyParam(fm, "DRABEBEX_SCALE", "Integer");
                    Dictionary<int, FamilyParameter> pVis = new Dictionary<int, FamilyParameter>();
                    // One Yes/No parameter per scale, e.g. DRABEBEX_SHOW_1_50.
                    for (int i = 0; i < TagScales.Length; i++) pVis[TagScales[i]] = AddFamilyParam(fm, "DRABEBEX_SHOW_1_" + TagScales[i], "YesNo");
                    // Each scale gets its own type. For example, type '1-50' sets DRABEBEX_SCALE
                    // to 50, DRABEBEX_SHOW_1_50 to 1 and the other four show flags to 0.
                    // Parameters whose creation returned null are skipped.
                    for (int i = 0; i < TagScales.Length; i++)
                    {
                        FamilyType ft = fm.NewType("1-" + TagScales[i]);
                        fm.CurrentType = ft;
                        if (pScale != null) fm.Set(pScale, TagScales[i]);
                        for (int j = 0; j < TagScales.Length; j++) if (pVis[TagScales[j]] != null) fm.Set(pVis[TagScales[j]], TagScales[j] == TagScales[i] ? 1 : 0);
                    }
                    t.Commit();
                }
                SaveAsOptions o = new SaveAsOptions { OverwriteExistingFile = true };
                // Overwrites any existing file at path.
                fd.SaveAs(path, o);
            }
            finally
            {
                try { if (fd != null) fd.Close(false); } catch { }
                try { if (orig != null) app.SharedParametersFilename = orig; } catch { }
            }
        }
    }
}
