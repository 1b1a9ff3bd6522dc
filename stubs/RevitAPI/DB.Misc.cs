// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementSet : IEnumerable
    {
        private readonly List<Element> _l = new List<Element>();
        public bool Insert(Element e) { if (_l.Contains(e)) return false; _l.Add(e); return true; }
        public bool Contains(Element e) => _l.Contains(e);
        public int Size => _l.Count;
        public bool IsEmpty => _l.Count == 0;
        public IEnumerator GetEnumerator() => _l.GetEnumerator();
    }
    public class Rectangle { public Rectangle(int l, int t, int r, int b) { Left = l; Top = t; Right = r; Bottom = b; } public int Left { get; } public int Top { get; } public int Right { get; } public int Bottom { get; } }
}

namespace Autodesk.Revit.DB
{
    /// <summary>User-visible names of parameters, groups and specs.</summary>
    public static class LabelUtils
    {
        private static string Words(string s) => System.Text.RegularExpressions.Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        private static string Last(ForgeTypeId id) { var t = id?.TypeId ?? ""; int i = Math.Max(t.LastIndexOf(':'), t.LastIndexOf('.')); var n = i >= 0 ? t.Substring(i + 1) : t; return n.Length == 0 ? "" : char.ToUpperInvariant(n[0]) + Words(n.Substring(1)); }
        /// <summary>
        /// Labels are made by title-casing the enum name, for example ALL_MODEL_INSTANCE_COMMENTS
        /// gives "All Model Instance Comments", whereas Revit returns its own user-interface label.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter p)
        {
            if (!Enum.IsDefined(typeof(BuiltInParameter), p)) throw new Exceptions.ArgumentException("Not a built-in parameter.");
            var t = System.Globalization.CultureInfo.InvariantCulture.TextInfo;
            return t.ToTitleCase(p.ToString().ToLowerInvariant().Replace('_', ' '));
        }
        public static string GetLabelForGroup(ForgeTypeId id) => Last(id);
        public static string GetLabelForSpec(ForgeTypeId id) => Last(id);
    }
}

namespace Autodesk.Revit.DB
{
    public static class UnitFormatUtils
    {
        /// <summary>Reads a number typed in the document's units: millimetres for lengths.</summary>
        public static bool TryParse(Units units, ForgeTypeId spec, string text, out double value)
        {
            // The units argument is ignored: only a trailing "mm" is recognised, and lengths are
            // always treated as millimetres and divided by 304.8 into feet, whereas Revit parses
            // with the given Units formatting.
            var t = (text ?? "").Trim();
            bool mm = t.EndsWith("mm", StringComparison.OrdinalIgnoreCase);
            if (mm) t = t.Substring(0, t.Length - 2).Trim();
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) return false;
            if (spec == SpecTypeId.Length) value /= 304.8;
            return true;
        }
    }
}
