/*
 * Defines serializable catalog entries for cables and conduits, and a catalog that holds a list of
 * each. Cable entries keep every field as a raw string and raise change notifications on each set.
 * They parse diameters to millimetres only when read and build their display labels from the
 * current field values. Conduit entries build a simpler size-and-type label.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using WfButton = System.Windows.Controls.Button;
using WfColor = System.Windows.Media.Color;
using WfBrush = System.Windows.Media.SolidColorBrush;
using WfMedia = System.Windows.Media;
using WfHa = System.Windows.HorizontalAlignment;
using WfVa = System.Windows.VerticalAlignment;
using WfText = System.Windows.Controls.TextBlock;
using WfBorder = System.Windows.Controls.Border;
using WfCombo = System.Windows.Controls.ComboBox;

namespace DRABEBEX
{
    // ---------------- Catalog models (data contracts) ----------------
    [DataContract]
    public class CcCableDef : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Values are stored exactly as entered; numeric meaning is applied only by the read-only
        /// properties below.
        /// </summary>
        private string _cores, _size, _neutral, _earth, _material, _insulation, _overallDia, _earthDia;
        [DataMember] public string Cores { get { return _cores; } set { _cores = value; Changed("Cores"); } }
        [DataMember] public string Size { get { return _size; } set { _size = value; Changed("Size"); } }
        [DataMember] public string Neutral { get { return _neutral; } set { _neutral = value; Changed("Neutral"); } }
        [DataMember] public string Earth { get { return _earth; } set { _earth = value; Changed("Earth"); } }
        [DataMember] public string Material { get { return _material; } set { _material = value; Changed("Material"); } }
        [DataMember] public string Insulation { get { return _insulation; } set { _insulation = value; Changed("Insulation"); } }
        // Cable overall diameter (mm). Optional; 0/blank = unknown.
        [DataMember] public string OverallDia { get { return _overallDia; } set { _overallDia = value; Changed("OverallDia"); } }
        // Earth/CPC conductor OD (mm). Optional; 0/blank = not set.
        [DataMember] public string EarthDia { get { return _earthDia; } set { _earthDia = value; Changed("EarthDia"); } }
        private static double ParseMm(string s)
        {
            double v;
            // A comma is swapped for a dot before the invariant parse, so "4,5" gives 4.5. Null,
            // blank, unparseable, zero or negative input all give 0, which callers treat as
            // unknown.
            return (!double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) || v <= 0) ? 0
                : v;   // accept any positive value, including decimals (e.g. 4.5, 6.7)
        }
        // Runtime-only (not persisted): cable OverallDia as mm, 0 = unknown.
        public double OverallDiaMm { get { return ParseMm(_overallDia); } }
        // EarthDia as mm, 0 = not set.
        public double EarthDiaMm { get { return ParseMm(_earthDia); } }
        // Spec label: cores + size + insulation + Ø and/or E.
        public string DiaLabel
        {
            get
            {
                double d = OverallDiaMm, e = EarthDiaMm;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Example: a diameter of 16 with no earth gives Display + "    Ø 16". No diameter
                // with an earth of 2.5 gives "    Ø - / E 2.5". The "0.##" format drops trailing
                // zeros.
                if (d <= 0 && e <= 0) return Display + "    (Ø not set)";
                return Display + "    Ø " + (d > 0 ? d.ToString("0.##", ci) : "-") +
                                    (e > 0 ? " / E " + e.ToString("0.##", ci) : "");
            }
        }
        /// <summary>
        /// List controls that show the object without a template display the diameter label.
        /// </summary>
        public override string ToString() { return DiaLabel; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each set raises a second notification for "Display", so bindings to the derived label
        /// refresh whenever any field changes.
        /// </summary>
        private void Changed(string n) { var h = PropertyChanged; if (h != null) { h(this, new System.ComponentModel.PropertyChangedEventArgs(n)); h(this, new System.ComponentModel.PropertyChangedEventArgs("Display")); } }
        public string Display
        {
            get
            {
                // Blank Cores counts as single-core.
                string cores = string.IsNullOrWhiteSpace(Cores) ? "1" : Cores.Trim();
                string size = (Size ?? "").Trim();
                // Without a size there is no label at all, whatever the other fields hold.
                if (size.Length == 0) return "";
                string body;
                if (!string.IsNullOrWhiteSpace(Neutral))
                {
                    int n;
                    // With a neutral, the first figure is the core count minus one when the count
                    // parses above 1; otherwise it is 3. Example: Cores "4", Size "95", Neutral
                    // "50", Earth "50" gives "3X95+50+50".
                    int livePairs = (int.TryParse(cores, out n) && n > 1) ? (n - 1) : 3;
                    body = livePairs + "X" + size + "+" + Neutral.Trim();
                    if (!string.IsNullOrWhiteSpace(Earth)) body += "+" + Earth.Trim();
                }
                else
                {
                    body = cores + "X" + size;
                    if (!string.IsNullOrWhiteSpace(Earth)) body += "+" + Earth.Trim();
                }
                string mat = (Material ?? "").Trim().ToUpperInvariant();
                string ins = (Insulation ?? "").Trim().ToUpperInvariant();
                // Material "cu" and Insulation "xlpe" give "CU/XLPE". Insulation alone gives
                // "XLPE" with no slash.
                string tail = mat + (ins.Length > 0 ? ((mat.Length > 0 ? "/" : "") + ins) : "");
                // Example result: "(3X95+50+50)mm² CU/XLPE". The tail and its separating space are
                // omitted when both fields are blank.
                return "(" + body + ")mm²" + (tail.Length > 0 ? " " + tail : "");
            }
        }
    }
    [DataContract]
    public class CcConduitDef
    {
        [DataMember] public string Size { get; set; }
        [DataMember] public string Type { get; set; }
        public string Display
        {
            get
            {
                string s = (Size ?? "").Trim();
                // Blank size yields an empty label. Size "25" with Type "pvc" gives "25 mm PVC".
                if (s.Length == 0) return "";
                string t = (Type ?? "").Trim().ToUpperInvariant();
                return s + " mm" + (t.Length > 0 ? " " + t : "");
            }
        }
    }
    [DataContract]
    public class CcCatalog
    {
        /// <summary>
        /// Neither list has an initializer, so both start null until they are set.
        /// </summary>
        [DataMember] public List<CcCableDef> Cables { get; set; }
        [DataMember] public List<CcConduitDef> Conduits { get; set; }
    }
}
