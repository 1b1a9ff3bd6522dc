/*
 * Keeps named lists of 2D points as a small hand-written JSON text, and holds the floating
 * window's inputs and option choices. BuildJson writes a dictionary to JSON with one key per line
 * and numbers formatted with four decimals in the invariant culture. ParseJson reads that
 * line-per-key layout back and keeps at most four points per key. The window turns its text boxes,
 * line-style combo and radio buttons into numbers and integer codes. SaveValues copies those into
 * saved fields, and RestoreValues writes them back into the controls.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel : System.Windows.Controls.UserControl
    {
        // ----------------------------------------------------------
        // PERSISTENT STORE: %AppData%/DRABEBEX/WiringProConnections.json
        // Keys = element type names, values = list of [x,y] pairs
        // ----------------------------------------------------------

        internal static partial class CustomPointsStore
        {
            /// <summary>
            /// Resolves to a file under the user's roaming application-data folder.
            /// </summary>
            static readonly string StorePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DRABEBEX", "WiringProConnections.json");

            /// <summary>
            /// Keys are compared ignoring case, so "Outlet" and "outlet" share one entry.
            /// </summary>
            static System.Collections.Generic.Dictionary<string, List<double[]>>
                _data = new System.Collections.Generic.Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);

            static bool _loaded = false;

            // ---- JSON helpers (no external dependency) ----

            static string BuildJson(System.Collections.Generic.Dictionary<string, List<double[]>> d)
            {
                // The invariant culture always writes '.' as the decimal separator; a comma
                // separator would collide with the commas that ParseJson splits each pair on.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("{");
                int i = 0;
                foreach (var kv in d)
                {
                    // The post-increment gives every entry a trailing comma except the last; with
                    // three keys, i is 0 and 1 for the first two, which get commas, and 2 for the
                    // last, which gets none.
                    string comma = (i++ < d.Count - 1) ? "," : "";
                    // Backslashes are escaped before quotes so the backslashes added for quotes
                    // are not doubled again; a"b is written as a\"b.
                    string key = kv.Key.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    sb.Append($"  \"{key}\": [");
                    for (int j = 0; j < kv.Value.Count; j++)
                    {
                        var p = kv.Value[j];
                        // Only the first two elements of each array are written, rounded to four
                        // decimals, so 1.23456 becomes 1.2346.
                        sb.Append($"[{p[0].ToString("F4", ci)}, {p[1].ToString("F4", ci)}]");
                        if (j < kv.Value.Count - 1) sb.Append(", ");
                    }
                    // A key and all of its points share one line, which ParseJson needs because it
                    // splits the text on newlines.
                    sb.AppendLine("]" + comma);
                }
                sb.Append("}");
                return sb.ToString();
            }

            /// <summary>
            /// Reads only the layout that BuildJson writes, one key per line, rather than general
            /// JSON; null or blank input gives an empty dictionary, and lines it cannot read are
            /// skipped.
            /// </summary>
            static System.Collections.Generic.Dictionary<string, List<double[]>> ParseJson(string json)
            {
                var result = new System.Collections.Generic.Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                if (string.IsNullOrWhiteSpace(json)) return result;
                json = json.Trim();
                // Strips at most one leading and one trailing brace, so the key lines are left
                // behind.
                if (json.StartsWith("{")) json = json.Substring(1);
                if (json.EndsWith("}")) json = json.Substring(0, json.Length - 1);
                foreach (var rawLine in json.Split('\n'))
                {
                    // Dropping the trailing comma leaves the line ending on the array's closing
                    // bracket.
                    string line = rawLine.Trim().TrimEnd(',');
                    if (!line.StartsWith("\"")) continue;
                    // Escaped backslashes and quotes in keys are unescaped here, so a key written
                    // by BuildJson ends at the first unescaped quote and is read back whole.
                    int keyEnd = 1;
                    var keySb = new System.Text.StringBuilder();
                    while (keyEnd < line.Length && line[keyEnd] != '"')
                    {
                        // A backslash is dropped and the character after it is kept as is, so a\"b
                        // reads back as a"b.
                        if (line[keyEnd] == '\\' && keyEnd + 1 < line.Length) keyEnd++;
                        keySb.Append(line[keyEnd++]);
                    }
                    // A key with no closing quote leaves the index at the line end, and the line
                    // is ignored.
                    if (keyEnd >= line.Length) continue;
                    string key = keySb.ToString();
                    int arrStart = line.IndexOf('[', keyEnd);
                    if (arrStart < 0) continue;
                    // The last ']' on the line closes the outer array, so inner pair brackets stay
                    // inside arrStr.
                    int arrEnd = line.LastIndexOf(']');
                    if (arrEnd <= arrStart) continue;
                    string arrStr = line.Substring(arrStart + 1, arrEnd - arrStart - 1).Trim();
                    var pts = new List<double[]>();
                    if (arrStr.StartsWith("["))
                    {
                        // Array of arrays: [[x,y],[x,y]]
                        int idx = 0;
                        // Reading stops after four points, so any further pairs on the line are
                        // dropped.
                        while (idx < arrStr.Length && pts.Count < 4)
                        {
                            int ps = arrStr.IndexOf('[', idx);
                            // If no '[' is left, ps is -1, the search starts from 0, and the check
                            // below ends the loop.
                            int pe = arrStr.IndexOf(']', ps > 0 ? ps : 0);
                            if (ps < 0 || pe < 0) break;
                            // Only the first two comma-separated parts inside the brackets are
                            // used; a pair that fails to parse is skipped, but the loop goes on.
                            string[] parts = arrStr.Substring(ps + 1, pe - ps - 1).Split(',');
                            if (parts.Length >= 2
                                && double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, ci, out double x)
                                && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, ci, out double y))
                                pts.Add(new double[] { x, y });
                            // The scan resumes just past this pair's closing bracket.
                            idx = pe + 1;
                        }
                    }
                    else
                    {
                        // Single pair: [x, y]
                        string[] parts = arrStr.Split(',');
                        // A flat [x, y] array is read as a single point.
                        if (parts.Length >= 2
                            && double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, ci, out double x2)
                            && double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, ci, out double y2))
                            pts.Add(new double[] { x2, y2 });
                    }
                    // Keys with no readable points are left out; if a key appears twice, the later
                    // line wins.
                    if (pts.Count > 0) result[key] = pts;
                }
                return result;
            }
        } // end CustomPointsStore

        internal partial class WiringProFloatingWindow : System.Windows.Window
        {
            readonly System.Windows.Controls.TextBox _radiusBox;
            readonly System.Windows.Controls.TextBox _diagBox;
            readonly System.Windows.Controls.TextBlock _statusText;
        System.Windows.Shapes.Ellipse _statusDot;
            readonly ConnectByBoundaryPanel _panel;
            readonly System.Windows.Controls.ComboBox _styleCombo;
            // Connection mode
            System.Windows.Controls.RadioButton _radioBoundary;
            System.Windows.Controls.RadioButton _radioCenter;
            System.Windows.Controls.RadioButton _radioCustom;
            System.Windows.Controls.RadioButton _radioElemElem;
            System.Windows.Controls.RadioButton _radioElemPt;
            System.Windows.Controls.RadioButton _radioPtPt;
            System.Windows.Controls.StackPanel _customPanel;
            System.Windows.Controls.TextBlock _typeCountLabel;
            System.Windows.Controls.RadioButton _radioShapeAuto;
            System.Windows.Controls.RadioButton _radioShapeSAuto;
            System.Windows.Controls.Border _sautoPanel;
            System.Windows.Controls.RadioButton _radioSAuto1;
            System.Windows.Controls.RadioButton _radioSAuto2;
            System.Windows.Controls.RadioButton _radioShapeLShape;
            System.Windows.Controls.RadioButton _radioShapeDiagP1;
            System.Windows.Controls.RadioButton _radioShapeDiagP2;
            System.Windows.Controls.RadioButton _radioShapeDiagBoth;
            System.Windows.Controls.TextBlock _ucsLabel;

            /// <summary>
            /// Combo index 0 is "(default)", so index n maps to _styleIds[n - 1]; "(default)" or an
            /// index past the list gives InvalidElementId.
            /// </summary>
            public Autodesk.Revit.DB.ElementId SelectedLineStyleId =>
                (_styleCombo.SelectedIndex > 0 && _styleCombo.SelectedIndex - 1 < _styleIds.Count)
                ? _styleIds[_styleCombo.SelectedIndex - 1]
                : Autodesk.Revit.DB.ElementId.InvalidElementId;

            /// <summary>
            /// Rebuilds the style list and selects the saved style name first, or else the current
            /// selection, matching by name; if that name is no longer listed, "(default)" is
            /// selected.
            /// </summary>
            public void SetLineStyles(
                System.Collections.Generic.IEnumerable<(string Name, Autodesk.Revit.DB.ElementId Id)> styles)
            {
                string prev = _savedStyleName
                            ?? (_styleCombo.SelectedIndex > 0 ? _styleCombo.SelectedItem as string : null);
                _styleIds.Clear();
                _styleCombo.Items.Clear();
                _styleCombo.Items.Add("(default)");
                // Items and _styleIds stay parallel, with Items shifted by one for the "(default)"
                // entry.
                foreach (var (n, id) in styles) { _styleCombo.Items.Add(n); _styleIds.Add(id); }
                int idx = prev != null ? _styleCombo.Items.IndexOf(prev) : -1;
                _styleCombo.SelectedIndex = (idx > 0) ? idx : 0;
            }

            /// <summary>
            /// Radius1Mm and Radius2Mm both return this same radius value.
            /// </summary>
            public double RadiusMm => TryParse(_radiusBox.Text);
            public double Radius1Mm => RadiusMm;
            public double DiagMm => TryParse(_diagBox.Text);
            public double Radius2Mm => RadiusMm;
            /// <summary>
            /// Codes: 0 boundary (also when nothing is checked), 1 center, 2 custom; custom is
            /// tested first and wins.
            /// </summary>
            public int ConnectionMode => (_radioCustom?.IsChecked == true) ? 2
                                       : (_radioCenter?.IsChecked == true) ? 1 : 0;
            /// <summary>
            /// Codes: 0 element-to-element (also the fallback), 1 element-to-point, 2
            /// point-to-point.
            /// </summary>
            public int ConnectionType => (_radioElemPt?.IsChecked == true) ? 1
                                       : (_radioPtPt?.IsChecked == true) ? 2 : 0;
            /// <summary>
            /// Codes: 0 auto, 1 L-shape, 2 diagonal P1, 3 diagonal P2, 4 diagonal both, 5 S-auto;
            /// S-auto is tested first.
            /// </summary>
            public int ShapeMode => (_radioShapeSAuto?.IsChecked == true) ? 5
                                    : (_radioShapeLShape?.IsChecked == true) ? 1
                                    : (_radioShapeDiagP1?.IsChecked == true) ? 2
                                    : (_radioShapeDiagP2?.IsChecked == true) ? 3
                                    : (_radioShapeDiagBoth?.IsChecked == true) ? 4 : 0;
            /// <summary>
            /// Gives 2 only when the second S-auto option is checked, otherwise 1.
            /// </summary>
            public int SAutoPoints => (_radioSAuto2?.IsChecked == true) ? 2 : 1;

            /// <summary>
            /// Parses in the current culture; text that does not parse or is negative gives 0, so
            /// "-5" and "abc" both give 0.
            /// </summary>
            static double TryParse(string s)
            { double v; return double.TryParse(s, out v) && v >= 0 ? v : 0; }

            /// <summary>
            /// The line style is stored by name rather than id, so SetLineStyles can find it again
            /// after rebuilding the list.
            /// </summary>
            public void SaveValues()
            {
                _savedRadiusMm = TryParse(_radiusBox.Text);
                _savedDiagMm = TryParse(_diagBox.Text);
                _savedStyleName = (_styleCombo.SelectedIndex > 0) ? _styleCombo.SelectedItem as string : null;
                _savedMode = ConnectionMode;
                _savedType = ConnectionType;
                _savedShape = this.ShapeMode;
                _savedSAutoPts = this.SAutoPoints;
            }

            /// <summary>
            /// Each group is skipped when its controls are null; the connection type is set before
            /// the mode block so UpdateModeRowEnabled sees the restored point-to-point state.
            /// </summary>
            void RestoreValues()
            {
                // ToString uses the current culture, the same culture TryParse reads it back with.
                _radiusBox.Text = _savedRadiusMm.ToString();
                _diagBox.Text = _savedDiagMm.ToString();
                if (_radioElemElem != null)
                {
                    _radioElemElem.IsChecked = _savedType == 0;
                    _radioElemPt.IsChecked = _savedType == 1;
                    _radioPtPt.IsChecked = _savedType == 2;
                }
                if (_radioBoundary != null)
                {
                    _radioBoundary.IsChecked = _savedMode == 0;
                    _radioCenter.IsChecked = _savedMode == 1;
                    _radioCustom.IsChecked = _savedMode == 2;
                    UpdateModeRowEnabled();
                    // Only show custom panel at restore when mode=Custom and type!=PtPt
                    if (_customPanel != null)
                        _customPanel.Visibility = (_savedMode == 2 && _savedType != 2)
                            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }
                if (_radioShapeAuto != null)
                {
                    _radioShapeAuto.IsChecked = _savedShape == 0;
                    if (_radioShapeSAuto != null) _radioShapeSAuto.IsChecked = _savedShape == 5;
                    // The first S-auto option is checked for any saved count other than 2.
                    if (_radioSAuto1 != null) _radioSAuto1.IsChecked = _savedSAutoPts != 2;
                    if (_radioSAuto2 != null) _radioSAuto2.IsChecked = _savedSAutoPts == 2;
                    if (_sautoPanel != null)
                        _sautoPanel.Visibility = (_savedShape == 5)
                            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    _radioShapeLShape.IsChecked = _savedShape == 1;
                    _radioShapeDiagP1.IsChecked = _savedShape == 2;
                    _radioShapeDiagP2.IsChecked = _savedShape == 3;
                    _radioShapeDiagBoth.IsChecked = _savedShape == 4;
                }
            }

            /// <summary>
            /// Point-to-point turns off the three mode radios and hides the custom panel; otherwise
            /// the panel is shown when custom is checked, and this method never hides it in that
            /// branch.
            /// </summary>
            void UpdateModeRowEnabled()
            {
                bool ptpt = _radioPtPt?.IsChecked == true;
                // Mode row: disable when PtPt
                if (_radioBoundary != null) _radioBoundary.IsEnabled = !ptpt;
                if (_radioCenter != null) _radioCenter.IsEnabled = !ptpt;
                if (_radioCustom != null) _radioCustom.IsEnabled = !ptpt;
                if (_customPanel != null && ptpt)
                    _customPanel.Visibility = System.Windows.Visibility.Collapsed;
                else if (_customPanel != null && _radioCustom?.IsChecked == true)
                    _customPanel.Visibility = System.Windows.Visibility.Visible;
            }

            /// <summary>
            /// The label shows the entry count reported by CustomPointsStore.Count.
            /// </summary>
            public void RefreshTypeCount()
            {
                if (_typeCountLabel != null)
                    _typeCountLabel.Text = $"Types defined: {CustomPointsStore.Count}";
            }

            public void UpdateUcsLabel()
            {
                if (_ucsLabel == null) return;
                // With no UCS active, the label reads "World" in the subdued colour.
                if (!ConnectByBoundaryPanel.UcsActive)
                {
                    _ucsLabel.Text = "World";
                    _ucsLabel.Foreground = DkSubtext;
                    return;
                }
                var ucsX = ConnectByBoundaryPanel.GetUcsX();
                // Angle of the UCS X axis from world X in degrees via Atan2(y, x); an axis of (1,
                // 1) gives 45.0° and (0, 1) gives 90.0°.
                double ang = System.Math.Atan2(ucsX.Y, ucsX.X) * 180.0 / System.Math.PI;
                _ucsLabel.Text = $"X' = {ang:F1}°";
                _ucsLabel.Foreground = DkAccent;
            }
        } // end WiringProFloatingWindow
    } // end ConnectByBoundaryPanel
} // end namespace
