// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Schedules: a category's elements as rows, the chosen parameters as columns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        internal ScheduleFieldId(int v) { IntegerValue = v; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ScheduleFieldId);
        public override int GetHashCode() => IntegerValue;
    }

    /// <summary>A column a schedule can show: a parameter by name, or Family / Type / Level / Count.</summary>
    public class SchedulableField
    {
        internal SchedulableField(string name, ElementId pid) { Name = name; ParameterId = pid; }
        internal readonly string Name;
        public ElementId ParameterId { get; }
        public string GetName(Document doc) => Name;
        public override bool Equals(object obj) => obj is SchedulableField f && f.Name == Name;
        public override int GetHashCode() => Name.GetHashCode();
    }

    public class ScheduleField
    {
        internal ScheduleField(SchedulableField f, ScheduleFieldId id) { Source = f; FieldId = id; ColumnHeading = f.Name; }
        internal readonly SchedulableField Source;
        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId => Source.ParameterId;
        public string ColumnHeading { get; set; }
        public bool IsHidden { get; set; }
        public double GridColumnWidth { get; set; } = 0.1;
        public string GetName() => Source.Name;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId id) { FieldId = id; }
        public ScheduleFieldId FieldId { get; }
        public bool ShowHeader { get; set; }
    }

    public class ScheduleDefinition
    {
        private readonly ViewSchedule _vs;
        internal readonly List<ScheduleField> Fields = new List<ScheduleField>();
        internal readonly List<ScheduleSortGroupField> Sorts = new List<ScheduleSortGroupField>();
        private int _nextField;
        internal ScheduleDefinition(ViewSchedule vs, ElementId cat) { _vs = vs; CategoryId = cat; }
        public ElementId CategoryId { get; }
        public bool IsItemized { get; set; } = true;
        public bool ShowGrandTotal { get; set; }
        public bool ShowGrandTotalTitle { get; set; }
        public bool ShowGrandTotalCount { get; set; }
        public string GrandTotalTitle { get; set; } = "Grand total";
        public int GetFieldCount() => Fields.Count;
        public ScheduleField GetField(int i) => Fields[i];
        public ScheduleField GetField(ScheduleFieldId id) => Fields.FirstOrDefault(f => f.FieldId.Equals(id));
        public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();
        public ScheduleField AddField(SchedulableField f)
        {
            _vs.Document.CheckModifiable();
            var sf = new ScheduleField(f, new ScheduleFieldId(_nextField++));
            Fields.Add(sf);
            return sf;
        }
        public void AddSortGroupField(ScheduleSortGroupField f) { _vs.Document.CheckModifiable(); Sorts.Add(f); }
        public IList<SchedulableField> GetSchedulableFields()
        {
            var l = new List<SchedulableField> { new SchedulableField("Family", ElementId.InvalidElementId), new SchedulableField("Type", ElementId.InvalidElementId),
                new SchedulableField("Family and Type", ElementId.InvalidElementId), new SchedulableField("Level", ElementId.InvalidElementId),
                new SchedulableField("Count", ElementId.InvalidElementId) };
            // Revit lists the fields of the schedule's category even when no element exists, but
            // this stub offers only the five fixed fields plus parameters found on elements
            // already in the rows.
            foreach (var p in _vs.Rows().SelectMany(e => e.Params))
                if (!l.Any(x => x.Name == p.Definition.Name)) l.Add(new SchedulableField(p.Definition.Name, p.Id));
            return l;
        }
    }

    public class ViewScheduleExportOptions
    {
        public string FieldDelimiter { get; set; } = "\t";
        public bool Title { get; set; } = true;
        public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
        public bool HeadersFootersBlanks { get; set; } = true;
    }
    public enum ExportTextQualifier { None, Quote, DoubleQuote }

    public class ViewSchedule : TableView
    {
        public ViewSchedule(Document d) : base(d) { }
        public ScheduleDefinition Definition { get; private set; }
        public bool IsTitleblockRevisionSchedule { get; internal set; }
        public static ViewSchedule CreateSchedule(Document doc, ElementId categoryId)
        {
            doc.CheckModifiable();
            var c = Category.GetCategory(doc, categoryId);
            var v = new ViewSchedule(doc);
            v.Definition = new ScheduleDefinition(v, categoryId);
            string n = (c?.Name ?? "Multi-Category") + " Schedule";
            string name = n; int i = 2;
            while (doc.AllElements.OfType<ViewSchedule>().Any(x => x != v && x.Name == name)) name = n + " " + i++;
            v.InitName(name);
            return v;
        }
        internal override bool Shows(Element e) => Definition != null && Rows().Contains(e);
        internal IEnumerable<Element> Rows() =>
            Document.AllElements.Where(e => !(e is ElementType) && !(e is View) && e.Category != null && (Definition.CategoryId == ElementId.InvalidElementId || e.Category.Id == Definition.CategoryId));
        private static string Cell(Document doc, Element e, ScheduleField f)
        {
            var t = doc.GetElement(e.GetTypeId()) as ElementType;
            switch (f.Source.Name)
            {
                case "Family": return t?.FamilyName ?? "";
                case "Type": return t?.Name ?? "";
                case "Family and Type": return t == null ? "" : t.FamilyName + ": " + t.Name;
                case "Level": return doc.GetElement(e.LevelId)?.Name ?? "";
                case "Count": return "1";
            }
            var p = e.LookupParameter(f.Source.Name);
            return p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }
        /// <summary>The heading row and the data rows of the visible columns.</summary>
        internal List<List<string>> Table()
        {
            var fields = Definition.Fields.Where(f => !f.IsHidden).ToList();
            var all = Definition.Fields;
            var rows = Rows().Select(e => all.Select(f => Cell(Document, e, f)).ToList()).ToList();
            if (!Definition.IsItemized)
            {
                var keys = Definition.Sorts.Select(s => all.FindIndex(f => f.FieldId.Equals(s.FieldId))).Where(i => i >= 0).ToList();
                rows = rows.GroupBy(r => string.Join("\u0001", keys.Select(k => r[k])))
                    .Select(g => all.Select((f, i) => f.Source.Name == "Count" ? g.Count().ToString() : g.Select(r => r[i]).Distinct().Count() == 1 ? g.First()[i] : "").ToList())
                    .ToList();
            }
            var sortKeys = Definition.Sorts.Select(s => all.FindIndex(f => f.FieldId.Equals(s.FieldId))).Where(i => i >= 0).ToList();
            // Every cell is sorted as text, so "10" comes before "9", whereas Revit orders numeric
            // fields by value; ShowGrandTotal and its related settings never add a total row here
            // either.
            foreach (var k in Enumerable.Reverse(sortKeys)) rows = rows.OrderBy(r => r[k], StringComparer.OrdinalIgnoreCase).ToList();
            var vis = fields.Select(f => all.IndexOf(f)).ToList();
            var table = new List<List<string>> { fields.Select(f => f.ColumnHeading).ToList() };
            table.AddRange(rows.Select(r => vis.Select(i => r[i]).ToList()));
            return table;
        }
        public TableData GetTableData() => new TableData(t =>
        {
            var d = new TableSectionData();
            if (t == SectionType.Header) { d.Resize(1, 1); d.SetCellText(0, 0, Name); }
            else if (t == SectionType.Body)
            {
                var tab = Table();
                d.Resize(tab.Count, tab[0].Count);
                for (int r = 0; r < tab.Count; r++) for (int c = 0; c < tab[r].Count; c++) d.SetCellText(r, c, tab[r][c]);
            }
            return d;
        });
        public void Export(string folder, string name, ViewScheduleExportOptions o)
        {
            string q = o.TextQualifier == ExportTextQualifier.DoubleQuote ? "\"" : o.TextQualifier == ExportTextQualifier.Quote ? "'" : "";
            var lines = new List<string>();
            if (o.Title) lines.Add(q + Name + q);
            // HeadersFootersBlanks is read nowhere, so header, footer and blank rows are never
            // written whatever the option says, unlike Revit's export.
            lines.AddRange(Table().Select(r => string.Join(o.FieldDelimiter, r.Select(c => q + c + q))));
            File.WriteAllLines(Path.Combine(folder, name), lines, System.Text.Encoding.UTF8);
        }
    }
}
