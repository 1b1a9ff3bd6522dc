/*
 * Plain data carriers between the export dialog and the command: naming tokens, the user's export
 * choices and a running tally of outcomes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    // ──────────────────────────────────────────────────────────────────────────────
    // Single naming-order item — plain value object
    // ──────────────────────────────────────────────────────────────────────────────
    internal class DrabebexNamingToken
    {
        /// <summary>
        /// When true, Value is emitted verbatim. Otherwise Value is a parameter name that
        /// BuildFileName resolves against the sheet or the project.
        /// </summary>
        public bool IsLiteral;
        public string Value;

        public static DrabebexNamingToken Param(string n) => new DrabebexNamingToken { IsLiteral = false, Value = n };
        public static DrabebexNamingToken Literal(string v) => new DrabebexNamingToken { IsLiteral = true, Value = v };
    }

    // ──────────────────────────────────────────────────────────────────────────────
    // Result returned from dialog to the command
    // ──────────────────────────────────────────────────────────────────────────────
    internal class DrabebexExporterResult
    {
        public List<ViewSheet> Sheets;
        public List<View> Views;           // non-sheet views (plans, elevations, sections, 3D...)
        public bool ExportPdf;
        public bool ExportDwg;
        public string OutputFolder;
        public bool SubFolders;
        /// <summary>
        /// Placed between non-empty name parts; "-" unless the dialog sets another.
        /// </summary>
        public string Separator = "-";
        public List<DrabebexNamingToken> NamingTokens;
        /// <summary>
        /// A null setup makes the workers start from default DWG options.
        /// </summary>
        public ExportDWGSettings DwgSetup;   // null = use defaults
        public Element PdfSetup;              // ExportPDFSettings, null = use defaults
    }

    // ──────────────────────────────────────────────────────────────────────────────
    // Simple export log
    // ──────────────────────────────────────────────────────────────────────────────
    internal class DrabebexExporterLog
    {
        /// <summary>
        /// Ok only increments OkCount and discards the name, so Errors holds only skip and failure
        /// lines.
        /// </summary>
        public int OkCount, SkipCount, FailCount;
        public List<string> Errors = new List<string>();
        public void Ok(string n) => OkCount++;
        public void Skip(string n, string why) { SkipCount++; Errors.Add("[SKIP] " + n + ": " + why); }
        public void Fail(string n, string why) { FailCount++; Errors.Add("[FAIL] " + n + ": " + why); }
    }
}
