using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DRABEBEX
{
    // One row of the cable input table, wired to a grid via INotifyPropertyChanged.
    public class CableTrayRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// _pendQty and _pendStyle hold a quantity or style typed before the row has a body; they
        /// are applied once a body is entered.
        /// </summary>
        private int _no; private string _desc = ""; private int _layer = 1;
        private string _from = ""; private string _to = ""; private string _earthName = "";
        private double _dia; private int _pendQty; private string _pendStyle;
        private double _earth;

        // Notify ONLY the changed column (no Refresh→no flicker), and stay silent when
        // the value is unchanged so typing never echoes back into the grid.
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPC(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

        public int No { get => _no; set { if (_no != value) { _no = value; OnPC(nameof(No)); } } }

        // Desc exposed in three synchronised forms (stored text is "N//body"):
        //   Desc      – whole text
        //   DescBody  – body only
        //   QtyText   – count with its style suffix
        public string Desc
        {
            get => _desc;
            // Every derived column is notified because all of them are computed from the single
            // stored description.
            set { if (_desc != value) { _desc = value ?? ""; OnPC(nameof(Desc)); OnPC(nameof(DescBody)); OnPC(nameof(QtyText)); OnPC(nameof(EarthQtyText)); OnPC(nameof(StyleText)); OnPC(nameof(DiaMissing)); } }
        }
        public string DescBody
        {
            get => CableTrayCalc.StripQty(_desc);
            set
            {
                string r = CableTrayCalc.KeepQty(_desc, value, _pendQty);
                // Once a body exists the quantity lives in the text, so the pending value is
                // cleared to stop it being applied again.
                if (r.Length > 0) _pendQty = 0;   // a body keeps the qty once applied
                Desc = r; OnPC(nameof(DescBody)); OnPC(nameof(QtyText));
            }
        }
        // accepts a bare count or a count followed by "//", "X", "×", "*" or "NO."
        public string QtyText
        {
            get
            {
                int q = CableTrayCalc.SplitQty(_desc, out string body, out string? st);
                if (q > 1) return q.ToString(CultureInfo.InvariantCulture) + CableTrayCalc.StyleSuffix(st);
                return body.Length == 0 && _pendQty > 1 ? _pendQty.ToString(CultureInfo.InvariantCulture) : "";
            }
            set
            {
                string t = (value ?? "").Trim();
                int typed = 1; string? ts = null;
                // Text that is not a count, or a count below 1, is rejected and the column is
                // notified so the grid shows the old value again.
                if (t.Length > 0 && (!CableTrayCalc.TryParseQtyTyped(t, out typed, out ts) || typed < 1))
                { OnPC(nameof(QtyText)); return; }
                CableTrayCalc.SplitQty(_desc, out string body0, out string? st0);
                // Without a body the quantity can't be encoded yet, so it is parked; a count of 1
                // clears the pending value.
                if (body0.Length == 0) { _pendQty = typed > 1 ? typed : 0; OnPC(nameof(QtyText)); return; }
                // A typed style wins over the row's existing style, which wins over a pending one;
                // with none, JoinQty uses the global style.
                Desc = CableTrayCalc.JoinQty(typed, body0, ts ?? st0 ?? _pendStyle);
                OnPC(nameof(QtyText));
            }
        }

        // This row's own qty-string format ("//" / "X" / "NO.") — what you typed.
        public string StyleText
        {
            get { CableTrayCalc.SplitQty(_desc, out _, out string st); return CableTrayCalc.StyleSuffix(st ?? _pendStyle); }
            set
            {
                string st = CableTrayCalc.NormStyle(value) ?? CableTrayCalc.QtyStyleSlash;
                // With no quantity of 2 or more, or no body, there is no prefix to restyle, so the
                // style is kept pending.
                if (CableTrayCalc.SplitQty(_desc, out string b) < 2 || b.Length == 0) { _pendStyle = st; OnPC(nameof(StyleText)); return; }
                SetQtyStyle(st); OnPC(nameof(StyleText));
            }
        }
        /// <summary>Rewrites this row's encoded qty prefix ("3//body" / "3X body" / "3 NO. body")
        /// in the given style, keeping count and body.</summary>
        public void SetQtyStyle(string style)
        {
            string neu = CableTrayCalc.Restyle(_desc, style);
            if (neu != _desc) Desc = neu;
        }

        public int Layer         // expanded rows are ordered by layer
        {
            get => _layer;
            // Layers below 1 are raised to 1, and unparseable LayerText also lands on 1.
            set { if (value < 1) value = 1; if (_layer != value) { _layer = value; OnPC(nameof(Layer)); OnPC(nameof(LayerText)); } }
        }
        public string LayerText
        {
            get => _layer.ToString(CultureInfo.InvariantCulture);
            set { if (!int.TryParse((value ?? "").Trim(), out int l)) l = 1; Layer = l; }
        }

        public string From         // line start
        {
            get => _from;
            set { value ??= ""; if (_from != value) { _from = value; OnPC(nameof(From)); OnPC(nameof(DiaMissing)); } }
        }
        public string To
        {
            get => _to;
            set { value ??= ""; if (_to != value) { _to = value; OnPC(nameof(To)); OnPC(nameof(DiaMissing)); } }
        }

        // earth catalogue entry text
        public string EarthName
        {
            get => _earthName;
            set { value ??= ""; if (_earthName != value) { _earthName = value; OnPC(nameof(EarthName)); } }
        }

        // earth dia (mm)
        public double Earth
        {
            get => _earth;
            set { if (System.Math.Abs(_earth - value) > 1e-9) { _earth = value; OnPC(nameof(Earth)); OnPC(nameof(EarthText)); OnPC(nameof(EarthQtyText)); } }
        }
        // face text — blank when 0 (a 0 cell reads as a user default and clutters the table)
        public string EarthText
        {
            get => Earth > 0 ? Earth.ToString("0.##", CultureInfo.InvariantCulture) : "";
            // Both comma and point are accepted as decimal separator; negative or unparseable
            // input becomes 0, which shows as blank.
            set { if (!double.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double e) || e < 0) e = 0; Earth = e; }
        }
        // earth conductor count, numeric only
        public string EarthQtyText
        {
            // The earth count column stays blank until an earth diameter is set.
            get => Earth > 0 ? CableTrayCalc.EarthQtyShown(_desc) : "";
            set
            {
                if (!int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cq) || cq < 1)
                { OnPC(nameof(EarthQtyText)); return; }
                // The count is only written into the text while an earth diameter exists;
                // otherwise the entry is ignored but the column is refreshed.
                if (Earth > 0) { string nd = CableTrayCalc.SetEarthCount(_desc, cq); if (nd != _desc) Desc = nd; }
                OnPC(nameof(EarthQtyText));
            }
        }

        public double Dia
        {
            get => _dia;
            set { if (System.Math.Abs(_dia - value) > 1e-9) { _dia = value; OnPC(nameof(Dia)); OnPC(nameof(DiaText)); OnPC(nameof(DiaMissing)); } }
        }
        // true while a row holding any text is missing its diameter (never back-filled)
        public bool DiaMissing => _dia <= 0 && (!string.IsNullOrWhiteSpace(_desc) || !string.IsNullOrWhiteSpace(_from) || !string.IsNullOrWhiteSpace(_to));
        // face text — blank when 0 (a 0 cell reads as a user default and clutters the table)
        public string DiaText
        {
            get => Dia > 0 ? Dia.ToString("0.##", CultureInfo.InvariantCulture) : "";
            // Both comma and point are accepted as decimal separator; negative or unparseable
            // input becomes 0, leaving DiaMissing true on a row with text.
            set { if (!double.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || d < 0) d = 0; Dia = d; }
        }
    }

    public static class CableTrayCalc
    {
        public enum CoreKind { Core1, Core3, Core4, Core4Reduced }

        public const double TrayHeightMm = 100.0;

        public const string QtyStyleSlash = "//";
        public const string QtyStyleX = "X";
        public const string QtyStyleNo = "NO";

        private static string? _qtyStyle;

        // ---------- input grid ----------

        public static List<double> ParseWidths(string? s)
        {
            var l = new List<double>();
            if (string.IsNullOrWhiteSpace(s))
                return l;
            foreach (var t in s.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0) l.Add(v);
            // Sorting before Distinct keeps the ascending order Standard depends on while dropping
            // repeated widths.
            l.Sort();
            return l.Distinct().ToList();
        }

        // number of parallel runs a row stands for (at least 1)
        public static int Parallel(string? desc)
        {
            int q = SplitQty(desc, out _);
            return q <= 1 ? 1 : q;
        }

        public static int SplitQty(string? text, out string body) => SplitQty(text, out body, out _);

        // splits "N//body", "NX(body" or "N NO. (body" into count, body and style; 0 when no prefix
        public static int SplitQty(string? text, out string body, out string? style)
        {
            text ??= "";
            style = null;
            var m = _qtyRx.Match(text);
            if (!m.Success) { body = text.Trim(); return 0; }
            body = text.Substring(m.Length).Trim();
            style = NormStyle(m.Groups["s"].Value);
            // A prefix of "1//" parses as 1, which callers treat the same as no prefix; digits too
            // long for an int give 0.
            return int.TryParse(m.Groups[1].Value, out int n) ? n : 0;
        }

        public static string? StyleOf(string? text)
        {
            SplitQty(text, out _, out string? st);
            return st;
        }

        // quantity prefix: "N//", "NX" or "N NO." — the X and NO. forms only before a '('
        static readonly Regex _qtyRx = new Regex(@"^\s*(\d+)\s*(?<s>//|[xX×*](?=\s*\()|[nN][oO]\.?(?=\s*\())\s*", RegexOptions.Compiled);
        // a qty being TYPED: digits + optional qty SYMBOL (// * x X ×) or "NO." — examples 3 3* 3X 3x
        static readonly Regex _qtyTypedRx = new Regex(@"^\s*(\d+)\s*(//|[xX×*]|[nN][oO]\.?)?\s*$", RegexOptions.Compiled);

        // drop-down items for the three styles, in the order //, X, NO.
        public static readonly string[] QtyStyleItems = { "3//(...)", "3X(...)", "3 NO. (...)" };
        // earth count after the '+': "+2//(..." or "+2X(..."
        static readonly Regex _earthQtyRx = new Regex(@"\+\s*(\d+)\s*(?:[xX×*]|//)\s*(?=[\d(])", RegexOptions.Compiled);
        // earth size after the count, with an optional leading "1X"
        static readonly Regex _earthSizeRx = new Regex(@"^\s*\(?\s*(?:1\s*[xX×*]\s*)?(\d+(?:\.\d+)?)", RegexOptions.Compiled);
        // leading count token of the earth text ("2x(4mm²…)" → "2x")
        static readonly Regex _earthCountTokRx = new Regex(@"^\s*\d+\s*(?:[xX×*]|//)\s*(?=[\d(])", RegexOptions.Compiled);
        // global qty style, stored in the user settings
        public static string QtyStyle { get => _qtyStyle ??= NormStyle(DrabebexUserSettings.GetRaw("Qty_Style")) ?? QtyStyleSlash; set { string v = NormStyle(value) ?? QtyStyleSlash; _qtyStyle = v; try { DrabebexUserSettings.SetRaw("Qty_Style", v); } catch { } } }
        public static bool QtyStyleIsX => QtyStyle == QtyStyleX; // rest = // or NO.
        // the drop-down item for a style
        public static string StyleItem(string? style)
        { switch (NormStyle(style)) { case QtyStyleX: return QtyStyleItems[1]; case QtyStyleNo: return QtyStyleItems[2]; default: return QtyStyleItems[0]; } }
        public static string QtyStyleItem => StyleItem(QtyStyle);
        // // → X → NO. → //
        public static void ToggleQtyStyle() => QtyStyle = QtyStyle == QtyStyleSlash ? QtyStyleX : QtyStyle == QtyStyleX ? QtyStyleNo : QtyStyleSlash;
        public static void SetQtyStyleFromItem(string item) => QtyStyle = item == QtyStyleItems[1] ? QtyStyleX : item == QtyStyleItems[2] ? QtyStyleNo : QtyStyleSlash;
        /// <summary>Rewrites only the leading qty+separator cluster of a text into the
        /// current <see cref="QtyStyle"/> — count and body survive unchanged.</summary>
        public static string Restyle(string text) => Restyle(text, null);
        /// <summary>Same as the single-arg overload but with a given style
        /// (<c>//</c>, <c>X</c>, or <c>NO.</c>), falling back to the global one.</summary>
        public static string Restyle(string text, string? style)
        {
            if (SplitQty(text, out string b) < 2 || b.Length == 0) return text;
            string st = NormStyle(style) ?? QtyStyle;
            return JoinQty(SplitQty(text, out _), RestyleEarthQty(b, st), st);
        }
        // the earth count after the '+' takes 'X' only in X mode before a '(', otherwise '//'
        static string RestyleEarthQty(string body, string st)
        {
            int p = body.IndexOf('('); if (p < 0) return body;
            int d2 = 0, m2 = -1;
            for (int i = p; i < body.Length; i++)
                if (body[i] == '(') d2++;
                else if (body[i] == ')' && --d2 == 0) { m2 = i; break; }
            if (m2 < 0) return body;
            string head = body.Substring(0, m2 + 1), rest = body.Substring(m2 + 1);
            bool x = st == QtyStyleX;
            // Only earth counts after the main bracket are rewritten; an earth count keeps X only
            // when followed by '(' in X mode, otherwise it becomes "//".
            string e = _earthQtyRx.Replace(rest, mm => { int k = mm.Index + mm.Length; bool opened = k < rest.Length && rest[k] == '('; return "+" + mm.Groups[1].Value + (x && opened ? "X" : QtyStyleSlash); });
            return head + e;
        }
        public static string NormStyle(string? v)
        {
            // Leading digits and spaces are dropped so a whole drop-down item like "3 NO. (...)"
            // or a typed "3X" normalises too; anything unrecognised yields null, meaning fall back
            // to another style.
            v = (v ?? "").Trim().TrimStart("0123456789 ".ToCharArray());
            if (v.Length == 0) return null!;
            if (v.StartsWith(QtyStyleSlash, System.StringComparison.Ordinal)) return QtyStyleSlash;
            char c = v[0];
            return c == 'n' || c == 'N' ? QtyStyleNo : c == 'x' || c == 'X' || c == '×' || c == '*' ? QtyStyleX : null!;
        }
        public static string StyleSuffix(string? style) => NormStyle(style) == QtyStyleX ? QtyStyleX : NormStyle(style) == QtyStyleNo ? "NO." : QtyStyleSlash;

        /// <summary>Try parse qty typed in the Qty column: plain count, or count + qty symbol.
        /// Returns false when no count leads.</summary>
        public static bool TryParseQtyTyped(string? t, out int n, out string? style)
        { n = 1; style = null; var m = _qtyTypedRx.Match(t ?? ""); if (!m.Success || !int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return false; style = m.Groups[2].Success ? NormStyle(m.Groups[2].Value) : null; return true; }

        public static string StripQty(string? text) { SplitQty(text, out string b); return b; }
        public static string JoinQty(int n, string? body) => JoinQty(n, body, null);
        /// <summary>Join using the given style, falling back to the global QtyStyle.
        /// An earth tail whose count is at least n is first folded into the main bracket
        /// ("(3X95)… + 3//(1X50)…" → "(3X95+50)…").</summary>
        public static string JoinQty(int n, string? body, string? style)
        {
            body = (body ?? "").Trim();
            // A count of 0 or 1, or an empty body, never gets a prefix, so a single run is stored
            // as the bare body.
            if (n <= 1 || body.Length == 0) return body;
            // Example: n = 3 with "(3X95)mm² CU + 3//(1X50)" becomes "(3X95+50)mm² CU", since an
            // earth count not below the run count means one earth per run.
            body = FoldEarthBody(n, body);
            string ns = n.ToString(CultureInfo.InvariantCulture), st = NormStyle(style) ?? QtyStyle;
            if (body.StartsWith("(", System.StringComparison.Ordinal))
                return st == QtyStyleX ? ns + "X" + body : st == QtyStyleNo ? ns + " NO. " + body : ns + QtyStyleSlash + body;
            return ns + QtyStyleSlash + body;
        }

        // applies a typed body: its own qty wins, else the current row's qty/style, else the pending qty
        public static string KeepQty(string? current, string? typed, int pending)
        {
            int tq = SplitQty(typed, out string body, out string? ts);
            // An empty body clears the whole text, dropping any quantity along with it.
            if (body.Length == 0) return "";
            if (tq > 0) return JoinQty(tq, body, ts);
            int cq = SplitQty(current, out _, out string? cs);
            // The pending quantity is used without a style so the global style applies once the
            // first body arrives.
            if (cq < 2) { cq = pending; cs = null; }
            return JoinQty(cq, body, cs);
        }

        // ---------- earth tail ----------

        /// <summary>Earth conductor count written after the '+' (1 when none is written);
        /// -1 when there is no earth tail or its count is not below the run count.</summary>
        public static int EarthCount(string? desc)
        {
            int q = SplitQty(desc, out string body);
            if (q < 2 || string.IsNullOrEmpty(body)) return -1;
            int p = body.IndexOf('('); if (p < 0) return -1;
            int depth = 0, close = -1;
            for (int i = p; i < body.Length; i++)
                if (body[i] == '(') depth++;
                else if (body[i] == ')' && --depth == 0) { close = i; break; }
            if (close < 0) return -1;
            string tail = body.Substring(close + 1);
            if (tail.IndexOf('+') < 0) return -1;
            var m = _earthQtyRx.Match(tail);
            // An earth count equal to or above the run count returns -1 because such an earth
            // belongs inside the main bracket (see FoldEarthBody).
            if (m.Success && int.TryParse(m.Groups[1].Value, out int e) && e >= 1) return e < q ? e : -1;
            // A '+' tail without a written count means one earth conductor.
            return 1;
        }

        static string FoldEarthBody(int n, string body)
        {
            int p = body.IndexOf('('); if (p < 0) return body;
            int depth = 0, close = -1;
            for (int i = p; i < body.Length; i++)
                if (body[i] == '(') depth++;
                else if (body[i] == ')' && --depth == 0) { close = i; break; }
            if (close < 0) return body;
            string tail = body.Substring(close + 1);
            var q = _earthQtyRx.Match(tail);
            if (!q.Success || !int.TryParse(q.Groups[1].Value, out int e) || e < n) return body;
            var s = _earthSizeRx.Match(tail.Substring(q.Index + q.Length));
            if (!s.Success) return body;
            return body.Substring(0, close) + "+" + s.Groups[1].Value + ")" + tail.Substring(0, q.Index).TrimEnd();
        }

        public static string StripEarthQty(string? text) => _earthQtyRx.Replace(text ?? "", "+");

        // earth count shown in the Qty column — the run count when none is written
        public static string EarthQtyShown(string? desc)
        {
            int q = SplitQty(desc, out string body);
            if (q < 2 || string.IsNullOrEmpty(body)) return "";
            int e = EarthCount(desc);
            return (e < 0 ? q : e).ToString(CultureInfo.InvariantCulture);
        }

        // true when an earth follows the main bracket, or sits inside it after a second '+'
        public static bool HasEarthText(string? desc)
        {
            if (SplitQty(desc, out string body) < 2 || string.IsNullOrEmpty(body)) return false;
            int p = body.IndexOf('('); if (p < 0) return false;
            int depth = 0, close = -1;
            for (int i = p; i < body.Length; i++)
                if (body[i] == '(') depth++;
                else if (body[i] == ')' && --depth == 0) { close = i; break; }
            if (close < 0) return false;
            if (body.Substring(close + 1).IndexOf('+') >= 0) return true;
            // With no tail, two '+' inside the bracket count as an earth because one '+' already
            // marks a reduced conductor, e.g. "(3X95+50+25)".
            return body.Substring(0, close).Count(c => c == '+') >= 2;
        }

        public static string EarthQtyOfText(string? desc) => HasEarthText(desc) ? EarthQtyShown(desc) : "";

        // splits "(main)tail + earth" into the main bracket, the text after it and the earth text
        static bool SplitAtEarth(string? desc, out int n, out string? st, out string head, out string mainTail, out string earth)
        {
            n = SplitQty(desc, out string body, out st);
            head = body; mainTail = ""; earth = "";
            if (string.IsNullOrEmpty(body) || body[0] != '(') return false;
            int depth = 0, close = -1;
            for (int i = 0; i < body.Length; i++)
                if (body[i] == '(') depth++;
                else if (body[i] == ')' && --depth == 0) { close = i; break; }
            if (close < 0) return false;
            head = body.Substring(0, close + 1);
            string rest = body.Substring(close + 1);
            int plus = rest.IndexOf('+');
            if (plus < 0) { mainTail = rest.TrimEnd(); return true; }
            mainTail = rest.Substring(0, plus).TrimEnd();
            earth = rest.Substring(plus + 1).Trim();
            return true;
        }

        // the earth text without its count token
        public static string EarthTextOf(string? desc) =>
            SplitAtEarth(desc, out _, out _, out _, out _, out string earth) ? _earthCountTokRx.Replace(earth, "").Trim() : "";

        /// <summary>Replaces the earth text. A bare size becomes a single-core earth in the main
        /// cable's conductor; an earth of the main cable's own spec folds into the main bracket.</summary>
        public static string SetEarthText(string desc, string? v)
        {
            if (!SplitAtEarth(desc, out int n, out string? st, out string head, out string mainTail, out string earth)) return desc;
            v = (v ?? "").Trim();
            string countTok = "";
            var ct = _earthCountTokRx.Match(earth);
            if (ct.Success) countTok = ct.Value.Trim();
            // A bare number such as "16" or "16,5" is expanded into a single-core spec, taking the
            // metal after "mm²" in the main tail or CU when none is written.
            if (v.Length > 0 && Regex.IsMatch(v, @"^\d+(?:[.,]\d+)?$"))
            {
                var mat = Regex.Match(mainTail, @"mm[²2]\s*([A-Za-z]+)");
                string metal = mat.Success ? mat.Groups[1].Value.ToUpperInvariant() : "CU";
                v = "(1X" + v.Replace(',', '.') + ")mm² " + metal + "/PVC";
            }
            string body = head + mainTail;
            bool folded = false;
            // A countless earth of the same insulation spec as the main cable joins the main
            // bracket, e.g. "(3X95)mm² CU/PVC" plus "(1X50)mm² CU/PVC" gives "(3X95+50)mm²
            // CU/PVC".
            if (v.Length > 0 && countTok.Length == 0 && head.EndsWith(")", System.StringComparison.Ordinal))
            {
                var ev = Regex.Match(v, @"^\(\s*1\s*[xX×]\s*(\d+(?:[.,]\d+)?)\s*\)\s*mm[²2]\s*(.+)$");
                var mv = Regex.Match(mainTail, @"^\s*mm[²2]\s*(.+)$");
                if (ev.Success && mv.Success && string.Equals(ev.Groups[2].Value.Trim(), mv.Groups[1].Value.Trim(), System.StringComparison.OrdinalIgnoreCase))
                { body = head.Substring(0, head.Length - 1) + "+" + ev.Groups[1].Value.Replace(',', '.') + ")" + mainTail; folded = true; }
            }
            if (v.Length > 0 && !folded) body = body + " + " + countTok + v;
            if (n < 2) return body;
            string ns = n.ToString(CultureInfo.InvariantCulture), style = NormStyle(st) ?? QtyStyle;
            string lead = ns + QtyStyleSlash;
            if (style == QtyStyleX) lead = ns + "X"; else if (style == QtyStyleNo) lead = ns + " NO. ";
            return lead + body;
        }

        /// <summary>Writes the earth conductor count (capped at the run count) into the earth tail;
        /// an earth inside the main bracket is moved out into a tail first.</summary>
        public static string SetEarthCount(string desc, int count)
        {
            int q = SplitQty(desc, out string body, out string? st);
            if (q < 2 || string.IsNullOrEmpty(body) || count < 1) return desc;
            // The earth count is capped at the run count; one earth per run is the most a row can
            // carry.
            if (count > q) count = q;
            int p = body.IndexOf('('); if (p < 0) return desc;
            int depth = 0, close = -1;
            for (int i = p; i < body.Length; i++)
                if (body[i] == '(') depth++;
                else if (body[i] == ')' && --depth == 0) { close = i; break; }
            if (close < 0) return desc;
            string head = body.Substring(0, close + 1), tail = body.Substring(close + 1);
            if (tail.IndexOf('+') < 0)
            {
                int first = head.IndexOf('+'), last = head.LastIndexOf('+');
                // A single '+' inside the bracket is the reduced conductor, not an earth, so only
                // a second '+' is moved out into a tail.
                if (first < 0 || last <= first) return desc;
                // Takes the text between the last '+' and the closing bracket, e.g. "(3X95+50+25)"
                // yields "25".
                string size = head.Substring(last + 1, head.Length - last - 2).Trim();
                if (size.Length == 0) return desc;
                head = head.Substring(0, last) + ")";
                tail = "+" + size + tail;
            }
            int plus = tail.IndexOf('+');
            string mainTail = tail.Substring(0, plus), earth = tail.Substring(plus + 1);
            string earthBody = earth.TrimStart();
            // Whitespace after the '+' is kept so rewriting the count does not reflow the user's
            // spacing.
            string pad = earth.Substring(0, earth.Length - earthBody.Length);
            earthBody = _earthCountTokRx.Replace(earthBody, "");
            string style = NormStyle(st) ?? QtyStyle;
            string tok = "";
            // A count of 1 is written with no token, matching EarthCount reading a missing count
            // as 1.
            if (count > 1) tok = count.ToString(CultureInfo.InvariantCulture) + (style == QtyStyleX && earthBody.StartsWith("(", System.StringComparison.Ordinal) ? "X" : QtyStyleSlash);
            string nb = head + mainTail + "+" + pad + tok + earthBody;
            string ns = q.ToString(CultureInfo.InvariantCulture), lead = ns + QtyStyleSlash;
            if (nb.StartsWith("(", System.StringComparison.Ordinal))
            { if (style == QtyStyleX) lead = ns + "X"; else if (style == QtyStyleNo) lead = ns + " NO. "; }
            return lead + nb;
        }

        /// <summary>One line per parallel run of every row with a diameter, ordered by layer.</summary>
        public static List<CableTrayRow> Expand(IEnumerable<CableTrayRow> rows)
        {
            var list = new List<CableTrayRow>();
            // Rows without a diameter are left out of the layout entirely; OrderBy is stable, so
            // lines of one row stay adjacent within a layer, as Units needs.
            foreach (var r in rows.Where(q => q.Dia > 0))
                for (int i = 0; i < Parallel(r.Desc); i++) list.Add(r);
            return list.OrderBy(q => q.Layer).ToList();
        }

        // ---------- core kind by spec ----------

        public static CoreKind Kind(string desc)
        {
            // Only the first bracket with a count-x-size form decides the kind; no match at all is
            // treated as four-core, so unparseable text sizes as a multi-core cable rather than a
            // trefoil unit.
            var m = System.Text.RegularExpressions.Regex.Match(desc ?? "", @"\(\s*(\d+)\s*[xX×*]\s*[\d.]+\s*(\+\s*[\d.]+)*\s*\)");   // forgiving: "(3x16 + 2.5)"
            if (!m.Success) return CoreKind.Core4;
            int u = int.Parse(m.Groups[1].Value); bool tail = m.Groups[2].Success;
            if (u == 1) return CoreKind.Core1;
            // A three-core spec with any "+size" inside the bracket, e.g. "(3x95+50)", counts as
            // four-core reduced; "(3x95)" alone is three-core.
            if (u == 3) return tail ? CoreKind.Core4Reduced : CoreKind.Core3;   // 3 cores plus a reduced one
            return CoreKind.Core4;
        }

        // ---------- trefoil unit ----------
        // Three consecutive expanded lines of one single-core row draw as ONE unit:
        // trefoil width = 2 x D, flat width = 3 x D.

        /// <summary>True = trefoil; false = flat, chosen by <see cref="Formation"/>.</summary>
        public static bool IsTrefoil => !string.Equals(Formation, "flat", System.StringComparison.OrdinalIgnoreCase);

        // "trefoil" or "flat"
        public static string Formation = "trefoil";

        /// <summary>Groups an expanded row list into draw UNITS: three consecutive lines of the
        /// same single-core row are ONE 3-line unit; everything else 1-line.</summary>
        public static List<int[]> Units(IList<CableTrayRow> rows)
        {
            var units = new List<int[]>();
            for (int i = 0; i < rows.Count;)
            {
                // Grouping relies on Expand adding the same row object once per run, so three
                // adjacent references to one single-core row form a unit; a fourth or fifth run of
                // that row falls back to one-line units.
                if (i + 2 < rows.Count && Kind(rows[i].Desc) == CoreKind.Core1 &&
                    ReferenceEquals(rows[i], rows[i + 1]) && ReferenceEquals(rows[i], rows[i + 2]))
                { units.Add(new[] { i, i + 1, i + 2 }); i += 3; }
                else { units.Add(new[] { i }); i++; }
            }
            return units;
        }

        /// <summary>Width (mm) one unit claims in the layout; trefoil = 2 x D, flat = 3 x D.</summary>
        public static double UnitWidth(IList<CableTrayRow> rows, int[] u) =>
            rows[u[0]].Dia * (u.Length != 3 ? 1 : (IsTrefoil ? 2 : 3));

        /// <summary>Raw required tray WIDTH (before standard rounding) for the expanded list.</summary>
        public static double RequiredRows(IEnumerable<CableTrayRow> expanded, double gap, double side)
        {
            // Zero-diameter lines are filtered before grouping so unit indices refer to the same
            // filtered list UnitWidth reads.
            var e = expanded.Where(d => d.Dia > 0).ToList();
            return e.Count == 0 ? 0d : Required(Units(e).Select(u => UnitWidth(e, u)), gap, side);
        }

        // ---------- width from diameters ----------

        /// <summary>Cumulative left-to-right positions of the pieces: the first one at the side
        /// margin plus half its diameter, each next one past the previous piece by the larger
        /// of the two diameters plus the gap (never negative).</summary>
        public static double[] Lefts(IList<double> d, double gap, double side)
        {
            var L = new double[d.Count];
            double prev = 0;
            for (int k = 0; k < d.Count; k++)
            {
                // The side margin and gap are clamped at zero, so negative settings can never pull
                // pieces closer than touching.
                if (k == 0) L[0] = System.Math.Max(0, side) + d[0] / 2d;   // left edge margin
                else L[k] = prev + System.Math.Max(d[k - 1], d[k]) + System.Math.Max(0d, gap);
                // Example with d = 20, 30, gap 5, side 10: L0 = 10 + 10 = 20, prev = 40, L1 = 40 +
                // 30 + 5 = 75, prev = 105.
                prev = L[k] + d[k];
            }
            return L;
        }

        /// <summary>Raw required width = position of the last piece + 1.5 x its diameter + margin.</summary>
        public static double Required(IEnumerable<double> dias, double gap, double side)
        {
            var l = dias.Where(d => d > 0).ToList();
            if (l.Count == 0) return 0;
            var L = Lefts(l, gap, side);
            int k = l.Count - 1;
            // Continuing the example: 75 + 30 + 15 + 10 = 130 mm raw width.
            return L[k] + l[k] + l[k] / 2d + System.Math.Max(0, side);
        }

        /// <summary>First standard width >= required (0 if none is wide enough).</summary>
        public static double Standard(double required, List<double> std)
        {
            if (required <= 0) return 0;
            // The list must be sorted ascending, as ParseWidths returns it, for the first match to
            // be the smallest fit; the 1e-9 tolerance lets a width equal to the requirement
            // through despite rounding.
            foreach (var s in std) if (s >= required - 1e-9) return s;
            return 0;   // overflow: no standard width fits
        }
    }
}
