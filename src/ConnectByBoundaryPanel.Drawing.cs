using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    public partial class ConnectByBoundaryPanel : UserControl
    {
        // ═══════════════════════════════════════════════════════════
        // 유틸
        // ═══════════════════════════════════════════════════════════

        /// <summary>XY 평면 2D 거리 (Z 무시).</summary>
        private static double Dist2D(XYZ a, XYZ b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>배선 결선 진단 로그를 @"C:\ProgramData\DRABEBEX\wiring_diag.log"에 기록합니다.</summary>
        private static void WiringDiagLog(string msg)
        {
            try
            {
                // Any failure to create the folder or to write the file is swallowed, so logging
                // can never break drawing.
                Directory.CreateDirectory(@"C:\ProgramData\DRABEBEX");
                File.AppendAllText(WiringDiagLogPath,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}");
            }
            catch { }
        }

        // ═══════════════════════════════════════════════════════════
        // DrawLShapeLine — 꺾임점에서 반경 fR 호로 연결
        // ═══════════════════════════════════════════════════════════
        private void DrawLShapeLine(Document doc, View view, XYZ p1, XYZ p2,
                                    XYZ bend, double radiusFeet, GraphicsStyle lineStyle = null)
        {
            if (bend == null)
            {
                if (ToWorld(p1).DistanceTo(ToWorld(p2)) > MinCurveFt)
                    ApplyStyle(DrawLineW(doc, view, p1, p2), lineStyle);
                return;
            }
            if (radiusFeet < 1e-9)
            {
                if (ToWorld(p1).DistanceTo(ToWorld(bend)) > MinCurveFt)
                    ApplyStyle(DrawLineW(doc, view, p1, bend), lineStyle);
                if (ToWorld(bend).DistanceTo(ToWorld(p2)) > MinCurveFt)
                    ApplyStyle(DrawLineW(doc, view, bend, p2), lineStyle);
                return;
            }

            double lenIn  = p1.DistanceTo(bend);
            double lenOut = bend.DistanceTo(p2);
            // Each tangent point is pulled back at most 45% of the shorter leg. With legs of 2 ft
            // and 10 ft and a 3 ft radius, fR becomes 0.9 ft, which keeps straight stubs on both
            // legs.
            double maxTan = Math.Min(lenIn, lenOut) * 0.45;
            double fR     = Math.Min(radiusFeet, maxTan);

            // 더 짧은 다리에 맞춰 반경을 줄여 짧은 다리가 호 안에 삼켜지지 않도록 함
            if (fR < MinCurveFt)
            {
                if (lenIn > MinCurveFt)  ApplyStyle(DrawLineW(doc, view, p1, bend), lineStyle);
                if (lenOut > MinCurveFt) ApplyStyle(DrawLineW(doc, view, bend, p2), lineStyle);
                return;
            }

            // Here p1, bend and p2 are distinct. A zero-length leg would have been caught by the
            // fR check above, because fR would be 0.
            XYZ dirIn  = (bend - p1).Normalize();
            XYZ dirOut = (p2   - bend).Normalize();

            XYZ t1   = bend - dirIn  * fR;   // 입력 다리 접점
            XYZ t2   = bend + dirOut * fR;   // 출력 다리 접점

            // 두 수직 방향 후보 중 출력 접점에 더 가까운 쪽을 Arc 중심으로 선택
            XYZ perp     = new XYZ(-dirIn.Y, dirIn.X, 0);
            // The arc center lies fR along one of the two perpendiculars from t1; the candidate
            // nearer t2 is on the inside of the turn. For a 90° bend it sits exactly fR from t2,
            // while the other candidate sits fR·√5 away.
            XYZ cCand1   = t1 + perp * fR;
            XYZ cCand2   = t1 - perp * fR;
            XYZ center   = cCand1.DistanceTo(t2) < cCand2.DistanceTo(t2) ? cCand1 : cCand2;

            // 중간점: 각도 이등분선(중심→꼭짓점 방향) 위에 배치
            XYZ outward = (bend - center).Normalize();
            XYZ mid     = center + outward * fR;

            if (p1.DistanceTo(t1) > MinCurveFt)
                ApplyStyle(DrawLineW(doc, view, p1, t1), lineStyle);
            if (t1.DistanceTo(t2) > MinCurveFt)
                ApplyStyle(DrawArcW(doc, view, t1, t2, mid), lineStyle);
            if (t2.DistanceTo(p2) > MinCurveFt)
                ApplyStyle(DrawLineW(doc, view, t2, p2), lineStyle);
        }


        // ═══════════════════════════════════════════════════════════
        // 뷰 로컬(UCS) 좌표 → 모델 월드 좌표 변환
        // ═══════════════════════════════════════════════════════════
        // DetailCurve 를 만드는 헬퍼에 넘어오는 점은 UCS 좌표이고, doc.Create.NewDetailCurve 는
        // 모델 월드 좌표를 기대하므로 먼저 UCS→월드로 바꿔 줘야 한다.
        private static XYZ sautoB2World(XYZ ucsPt) => ToWorld(ucsPt);

        // ═══════════════════════════════════════════════════════════
        // SAutoCorner — 두 대각선 꼭짓점 중 마우스 픽에 가까운 쪽 선택
        // ─────────────────────────────────────────────────────────
        // 대각선 P~Q 의 두 꼭짓점 (Q.X,P.Y,P.Z) / (P.X,Q.Y,P.Z) 중
        // 실제 픽 위치에 XY 평면상 더 가까운 쪽을 선택한다 (같으면 첫 번째).
        private static XYZ SAutoCorner(XYZ P, XYZ Q, XYZ pick)
        {
            var c1 = new XYZ(Q.X, P.Y, P.Z);
            var c2 = new XYZ(P.X, Q.Y, P.Z);
            // Ties choose c1, the corner that keeps P's Y.
            return Dist2D(pick, c1) <= Dist2D(pick, c2) ? c1 : c2;
        }

        // ═══════════════════════════════════════════════════════════
        // DrawPolylineFillet — 여러 점을 DetailLine 으로 이어 붙이고
        //                      각 내부 꼭짓점에 반경 fR 필릿(Arc) 삽입
        // fR ≤ 0 이면 직선만 연결
        // ═══════════════════════════════════════════════════════════
        private void DrawPolylineFillet(Document doc, View view,
                                        List<XYZ> pts, double radiusFeet, GraphicsStyle lineStyle = null)
        {
            // 중복 연속 점 제거
            var clean = new List<XYZ>();
            // Points closer than MinCurveFt in XY are dropped so that every leg has a usable
            // length before the per-corner normalisation below. Z is ignored in this test.
            foreach (var p in pts)
                if (clean.Count == 0 || Dist2D(clean[clean.Count - 1], p) > MinCurveFt)
                    clean.Add(p);
            if (clean.Count < 2) return;

            XYZ start = clean[0];

            for (int i = 1; i < clean.Count - 1; i++)
            {
                XYZ bend  = clean[i];
                XYZ d1raw = bend - clean[i - 1];
                double len1 = d1raw.GetLength();
                XYZ d2raw = clean[i + 1] - bend;
                double len2 = d2raw.GetLength();
                XYZ d1 = d1raw.Divide(len1);
                XYZ d2 = d2raw.Divide(len2);

                // The variable named dot holds the turning angle in radians, not a dot product.
                // The dot product is clamped to [-1, 1] first so that rounding cannot push Acos
                // out of its domain and return NaN.
                double dot = Math.Acos(Math.Max(-1.0, Math.Min(1.0, d1.DotProduct(d2))));

                // 거의 일직선이면 필릿 생략
                if (dot < 0.001) continue;

                double tanHalf = Math.Tan(dot / 2.0);

                // Angles near π are U-turns, where tan(θ/2) blows up and the tangent distance
                // becomes huge. Such corners are drawn sharp instead.
                if (radiusFeet < 1e-9 || dot < 0.001 || dot > Math.PI - 0.001 || tanHalf < 1e-9)
                {
                    // 반경 0이거나 거의 U턴이거나 tanHalf가 0에 가까우면
                    // 필릿 없이 직선만 연결
                    if (start.DistanceTo(bend) > MinCurveFt)
                        ApplyStyle(DrawLineW(doc, view, start, bend), lineStyle);
                    start = bend;
                    continue;
                }

                // The tangent length for a fillet of radius r at turning angle θ is r·tan(θ/2).
                // For a 90° corner with r = 1 ft, t is 1 ft.
                double t      = radiusFeet * tanHalf;
                double maxLen = Math.Min(len1, len2) * 0.45;
                double fR2    = radiusFeet;
                // When t is capped, the radius is shrunk so that r·tan(θ/2) still equals t and the
                // arc stays tangent to both legs. For a 90° corner with t capped to 0.45 ft, fR2
                // is 0.45 ft.
                if (t > maxLen) { t = maxLen; fR2 = t / tanHalf; }

                // 줄어든 필릿 반경이 너무 작으면 호 없이 직선으로 연결
                if (fR2 < MinCurveFt)
                {
                    if (start.DistanceTo(bend) > MinCurveFt)
                        ApplyStyle(DrawLineW(doc, view, start, bend), lineStyle);
                    start = bend;
                    continue;
                }

                XYZ p1   = bend - d1 * t;   // 진입 접점
                XYZ p2   = bend + d2 * t;   // 탈출 접점

                // 호 중점: 꼭짓점에서 이등분선 방향으로 중심까지 간 뒤 반경만큼 되돌아온 점
                XYZ bisect  = (d2 - d1).Normalize();
                XYZ cCand1  = bend + bisect * (fR2 / Math.Cos(dot / 2.0));
                XYZ mid     = cCand1 - bisect * fR2;

                if (start.DistanceTo(p1) > MinCurveFt)
                    ApplyStyle(DrawLineW(doc, view, start, p1), lineStyle);
                if (p1.DistanceTo(p2) > MinCurveFt)
                    ApplyStyle(DrawArcW(doc, view, p1, p2, mid), lineStyle);

                // The next straight piece starts at the exit tangent point, so lines and arcs join
                // end to end without overlapping.
                start = p2;
            }

            // 마지막 선분
            XYZ last = clean[clean.Count - 1];
            if (start.DistanceTo(last) > MinCurveFt)
                ApplyStyle(DrawLineW(doc, view, start, last), lineStyle);
        }

        // ─────────────────────────────────────────────────────────
        // DrawLineW — UCS 두 점을 월드 좌표로 바꿔 DetailLine 생성
        // 생성된 DetailLine 은 병합 추적 목록(WiringPairLines)에 등록
        // ─────────────────────────────────────────────────────────
        private static DetailCurve DrawLineW(Document doc, View view, XYZ a, XYZ b)
        {
            XYZ wa = ToWorld(a), wb = ToWorld(b);
            WiringDiagLog($"  DrawLineW | UCS in: a=({a.X:F6},{a.Y:F6}) b=({b.X:F6},{b.Y:F6})");
            WiringDiagLog($"  DrawLineW | world:  wa=({wa.X:F6},{wa.Y:F6}) wb=({wb.X:F6},{wb.Y:F6})");
            // Segments shorter than MinCurveFt are not created, so callers must accept a null
            // return. ApplyStyle already ignores null.
            if (wa.DistanceTo(wb) < MinCurveFt) return null;

            DetailCurve dc = doc.Create.NewDetailCurve(view, Autodesk.Revit.DB.Line.CreateBound(wa, wb));
            // Only straight detail lines are tracked for merging. Arcs from DrawArcW never enter
            // WiringPairLines unless they fall back to a line.
            if (dc is DetailLine)
                WiringPairLines.Add(dc);
            return dc;
        }

        // ═══════════════════════════════════════════
        // 배선 결선 — 등록된 DetailLine 중 공선 분리선 병합
        // ───────────────────────────────────────────
        // DrawLineW 가 WiringPairLines 에 등록한 DetailLine 들 중, 끝점 하나를 공유하고(거리 < 1e-5 ft)
        // 같은 방향으로 거의 평행한(접선 외적 ≤ 1e-3 rad, 내적 > 0) 두 선을 바깥 끝점끼리 잇는 단일 DetailLine 으로
        // 교체하고 원본 2개를 삭제한다. 새 선에는 첫 번째 원본의 선 스타일을 적용한다.
        // 병합이 일어나면 처음부터 다시 검사하며, 끝나면 목록을 비운다.
        private static void MergeCollinearPairLines(Document doc, View view)
        {
            bool again = true;
            while (again)
            {
                again = false;

                for (int i = 0; i < WiringPairLines.Count && !again; i++)
                {
                    for (int j = i + 1; j < WiringPairLines.Count && !again; j++)
                    {
                        DetailCurve dc1 = WiringPairLines[i];
                        DetailCurve dc2 = WiringPairLines[j];
                        if (dc1 == null || dc2 == null || !dc1.IsValidObject || !dc2.IsValidObject)
                            continue;

                        Autodesk.Revit.DB.Line l1 = dc1.GeometryCurve as Autodesk.Revit.DB.Line;
                        Autodesk.Revit.DB.Line l2 = dc2.GeometryCurve as Autodesk.Revit.DB.Line;
                        if (l1 == null || l2 == null) continue;

                        XYZ a1 = l1.GetEndPoint(0), b1 = l1.GetEndPoint(1);
                        XYZ a2 = l2.GetEndPoint(0), b2 = l2.GetEndPoint(1);

                        // 첫 선의 바깥 끝점(na), 공유 끝점(nb), 둘째 선의 바깥 끝점(nc) 식별
                        XYZ na, nb, nc;
                        // The four cases try every pairing of endpoints so that merging works
                        // whatever direction each line was drawn in. na→nb→nc always runs through
                        // the shared point.
                        if (b1.DistanceTo(a2) < 1e-5) { na = a1; nb = b1; nc = b2; }
                        else if (b1.DistanceTo(b2) < 1e-5) { na = a1; nb = b1; nc = a2; }
                        else if (a1.DistanceTo(a2) < 1e-5) { na = b1; nb = a1; nc = b2; }
                        else if (a1.DistanceTo(b2) < 1e-5) { na = b1; nb = a1; nc = a2; }
                        else continue;

                        XYZ v1 = new XYZ(nb.X - na.X, nb.Y - na.Y, nb.Z - na.Z);
                        XYZ v2 = new XYZ(nc.X - nb.X, nc.Y - nb.Y, nc.Z - nb.Z);
                        double len1 = v1.GetLength();
                        double len2 = v2.GetLength();
                        if (len1 < 1e-9 || len2 < 1e-9) continue;

                        // These are the XY cross and dot products of the unit directions, so Z
                        // differences are ignored. A cross value of at most 1e-3 means the lines
                        // are parallel within about 0.057°.
                        double cross = Math.Abs(v1.X * v2.Y - v1.Y * v2.X) / (len1 * len2);
                        double dot = (v1.X * v2.X + v1.Y * v2.Y) / (len1 * len2);
                        if (cross > 1e-3)   continue;   // 평행/공선 아님 (0.057° 미만만 병합 — 큰 각도는 결선 정합성 보존)
                        // A positive dot product means both pieces head the same way. An
                        // antiparallel pair would fold back over itself, so it is skipped.
                        if (dot <= 0.0)     continue;   // 마주보며 꺾이는 쪽으로 평행 (U턴) — 공선 아님

                        // 새 선에는 첫 번째 원본의 선 스타일을 그대로 적용한다
                        GraphicsStyle gs = dc1.LineStyle as GraphicsStyle;
                        ElementId id1 = dc1.Id, id2 = dc2.Id;

                        DetailCurve merged = doc.Create.NewDetailCurve(
                            view, Autodesk.Revit.DB.Line.CreateBound(na, nc));

                        if (gs != null)
                            merged.LineStyle = gs;

                        // The originals are deleted by their saved ids only after the merged line
                        // exists, so the route is never left with a gap in the middle.
                        doc.Delete(id1);
                        doc.Delete(id2);

                        // j is removed before i. Because j > i, removing j first leaves index i
                        // unchanged.
                        WiringPairLines.RemoveAt(j);
                        WiringPairLines.RemoveAt(i);
                        WiringPairLines.Add(merged);
                        // The list changed, so the scan restarts from the beginning. Each merge
                        // removes one entry in net, which guarantees that the loop ends.
                        again = true;   // 병합으로 배열이 바뀌었으니 처음부터 다시 검사
                    }
                }
            }

            // The tracking list is emptied afterward, so only lines drawn since the last merge are
            // ever considered.
            WiringPairLines.Clear();
        }

        private static DetailCurve DrawArcW(Document doc, View view, XYZ a, XYZ b, XYZ mid)
        {
            XYZ wa = ToWorld(a), wb = ToWorld(b), wm = ToWorld(mid);
            // If Arc.Create or NewDetailCurve throws (for example, on collinear or coincident
            // points), a straight chord is drawn instead.
            try { return doc.Create.NewDetailCurve(view, Arc.Create(wa, wb, wm)); }
            catch { return DrawLineW(doc, view, a, b); }
        }

        // ─────────────────────────────────────────────────────────
        // 생성된 DetailCurve 에 선 스타일을 적용합니다 (둘 중 하나라도 null 이면 무시).
        // ─────────────────────────────────────────────────────────
        private static void ApplyStyle(DetailCurve dc, GraphicsStyle gs)
        {
            if (dc != null && gs != null) dc.LineStyle = gs;
        }

        // ═══════════════════════════════════════════════════════════
        // DrawLegDiagonal — 대각선 한쪽 다리를 DetailLine으로 생성
        // ═══════════════════════════════════════════════════════════
        // p1 → 대각선 끝(diagLenFeet 이동), 대각선 끝 → p2 를 수직/수평 두 선분으로 연결합니다.
        // sx / sy : 해당 다리의 대각선 방향 부호 (±1)
        // forceVerticalFinal : true = 마지막 다리 수직, false = 수평, null = 이동 거리가 긴 축 기준
        private void DrawLegDiagonal(
            Document doc, View view,
            XYZ p1, XYZ p2,
            double sx, double sy, double diagLenFeet,
            double radius2Feet,
            GraphicsStyle lineStyle = null,
            bool? forceVerticalFinal = null)
        {
            // 0 부호 보정
            if (Math.Abs(sx) < 0.5) sx = (p2.X >= p1.X) ? 1.0 : -1.0;
            if (Math.Abs(sy) < 0.5) sy = (p2.Y >= p1.Y) ? 1.0 : -1.0;

            XYZ dir   = new XYZ(sx, sy, 0).Normalize();

            // 모든 Z 좌표를 시작점 Z와 정확히 일치시킴
            double Z = p1.Z;
            p1 = new XYZ(p1.X, p1.Y, Z);
            p2 = new XYZ(p2.X, p2.Y, Z);

            // 대각선 끝
            XYZ diagEnd = new XYZ(p1.X + dir.X * diagLenFeet,
                                  p1.Y + dir.Y * diagLenFeet, Z);

            XYZ midCorner = null;

            // diagEnd와 p2가 수직선이나 수평선 상에 있지 않다면 꺾임(midCorner)이 필요함
            bool needsMidCorner = (Math.Abs(diagEnd.X - p2.X) > 1e-9 && Math.Abs(diagEnd.Y - p2.Y) > 1e-9);

            if (needsMidCorner)
            {
                // 강제 방향 또는 진행 방향에 따른 직교 꺾임 지정
                if (forceVerticalFinal.HasValue)
                {
                    // 꺾임점 = (p2.X, diagEnd.Y) = 수평 이동 후 수직으로 끝남
                    // 꺾임점 = (diagEnd.X, p2.Y) = 수직 이동 후 수평으로 끝남
                    midCorner = forceVerticalFinal.Value
                        ? new XYZ(p2.X, diagEnd.Y, Z)
                        : new XYZ(diagEnd.X, p2.Y, Z);
                }
                else
                {
                    double dx = Math.Abs(p2.X - diagEnd.X);
                    double dy = Math.Abs(p2.Y - diagEnd.Y);
                    // X축 이동이 더 길면 수평 먼저 -> (p2.X, diagEnd.Y)
                    // Y축 이동이 더 길면 수직 먼저 -> (diagEnd.X, p2.Y)
                    midCorner = dx >= dy ? new XYZ(p2.X, diagEnd.Y, Z) : new XYZ(diagEnd.X, p2.Y, Z);
                }
            }

            // 생성된 DetailLine을 리스트로 수집하여 나중에 연결 (Fillet) 처리
            var segs = new List<DetailLine>();

            // 1) 시작점 → 대각선 끝
            if (p1.DistanceTo(diagEnd) > MinCurveFt)
            {
                var dl = DrawLineW(doc, view, p1, diagEnd) as DetailLine;
                if (dl != null) { ApplyStyle(dl, lineStyle); segs.Add(dl); }
            }

            // When the diagonal end already lies within MinCurveFt of the bend, the bend is
            // skipped and the else branch joins diagEnd straight to p2.
            if (midCorner != null && diagEnd.DistanceTo(midCorner) > MinCurveFt)
            {
                // 2) 대각선 끝 → 꺾임점
                {
                    var dl = DrawLineW(doc, view, diagEnd, midCorner) as DetailLine;
                    if (dl != null) { ApplyStyle(dl, lineStyle); segs.Add(dl); }
                }
                // 3) 꺾임점 → 끝점
                if (midCorner.DistanceTo(p2) > MinCurveFt)
                {
                    var dl = DrawLineW(doc, view, midCorner, p2) as DetailLine;
                    if (dl != null) { ApplyStyle(dl, lineStyle); segs.Add(dl); }
                }
            }
            else
            {
                // 4) 대각선 끝 → 끝점
                if (diagEnd.DistanceTo(p2) > MinCurveFt)
                {
                    var dl = DrawLineW(doc, view, diagEnd, p2) as DetailLine;
                    if (dl != null) { ApplyStyle(dl, lineStyle); segs.Add(dl); }
                }
            }

            // 수집된 선분들을 하나의 체인으로 묶어 모서리 필릿 처리
            if (radius2Feet > MinCurveFt && segs.Count >= 2)
            {
                HRUtil.FilletChainCorners(doc, view, segs, radius2Feet, lineStyle);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // DrawBothLegsDiagonal — 양쪽 끝점 모두에서 대각선 다리
        // ═══════════════════════════════════════════════════════════
        private void DrawBothLegsDiagonal(
            Document doc, View view,
            XYZ lp1, XYZ lp2,
            double sxH, double syH, double dFt,
            double radius2Feet,
            GraphicsStyle lineStyle = null,
            bool? forceHFirst = null)
        {
            // 데이터 Z를 로컬 시작점과 정확히 일치시킴
            double Z = lp1.Z;
            lp1 = new XYZ(lp1.X, lp1.Y, Z);
            lp2 = new XYZ(lp2.X, lp2.Y, Z);

            // 두 끝점의 X 또는 Y 차이가 1mm 미만이면 수직/수평 레그
            bool isVertical   = Math.Abs(lp2.X - lp1.X) < MmToFeet; // 좌우변 레그
            bool isHorizontal = Math.Abs(lp2.Y - lp1.Y) < MmToFeet; // 상하변 레그

            // Leg A 의 방향은 무조건 (sxH, syH)를 유지.
            // Leg B 는 원본과 마주보도록 방향 부호를 반전
            XYZ dirA = new XYZ(sxH, syH, 0).Normalize();
            XYZ dirB;
            
            // Leg B's diagonal mirrors leg A's across the leg's own axis, so the two diagonals
            // face each other. At a corner, both signs are flipped.
            if (isVertical)
                // 동/서변 레그: 둘 다 수직이므로 대각선 방향만 반대로
                dirB = new XYZ(sxH, -syH, 0).Normalize();
            else if (isHorizontal)
                // 남/북변 레그: 둘 다 수평이므로 대각선 방향만 반대로
                dirB = new XYZ(-sxH, syH, 0).Normalize();
            else
                // 모서리(ㄴ): Leg B 는 항상 원본과 마주보도록 (-sxH, -syH) 방향
                dirB = new XYZ(-sxH, -syH, 0).Normalize();

            // 대각선 끝 (Leg A, Leg B)
            XYZ diagA = new XYZ(lp1.X + dirA.X * dFt, lp1.Y + dirA.Y * dFt, Z);
            XYZ diagB = new XYZ(lp2.X + dirB.X * dFt, lp2.Y + dirB.Y * dFt, Z);

            // 수직/수평 레그는 꺾임점 없이 바로 연결
            if (isVertical || isHorizontal)
            {
                var segsA = new List<DetailLine>();
                Action<XYZ, XYZ> drawOfA = (a, b) => {
                    if (a.DistanceTo(b) <= MinCurveFt) return;
                    var dl = DrawLineW(doc, view, a, b) as DetailLine;
                    if (dl != null) { ApplyStyle(dl, lineStyle); segsA.Add(dl); }
                };

                // 시작점 ➔ A ➔ B ➔ 끝점
                drawOfA(lp1, diagA);
                drawOfA(diagA, diagB);
                drawOfA(diagB, lp2);
                
                // 수집된 레그 체인을 연속된 폴리라인으로 묶어 코너 fillet 생성
                if (radius2Feet > MinCurveFt && segsA.Count >= 2)
                    HRUtil.FilletChainCorners(doc, view, segsA, radius2Feet, lineStyle);
            }
            else
            {
                double dxAB = Math.Abs(diagB.X - diagA.X);
                double dyAB = Math.Abs(diagB.Y - diagA.Y);

                XYZ corner = null;

                if (dxAB > 1e-9 && dyAB > 1e-9)
                {
                    if (forceHFirst.HasValue)
                    {
                        // true = 가로 먼저(X 이동), false = 세로 먼저(Y 이동)
                        corner = forceHFirst.Value
                            ? new XYZ(diagB.X, diagA.Y, Z)
                            : new XYZ(diagA.X, diagB.Y, Z);
                    }
                    else
                    {
                        corner = dxAB >= dyAB ? new XYZ(diagB.X, diagA.Y, Z) : new XYZ(diagA.X, diagB.Y, Z);
                    }
                }
                else if (dxAB < 1e-9 && dyAB > 1e-9)
                {
                    // A, B 가 수직선 상: 중앙에서 X 방향으로 대각선 길이의 절반만큼 밀어 꺾음
                    corner = new XYZ((diagA.X + diagB.X) / 2.0 + dFt * 0.5, (diagA.Y + diagB.Y) / 2.0, Z);
                }
                else if (dyAB < 1e-9 && dxAB > 1e-9)
                {
                    // A, B 가 수평선 상: 중앙에서 Y 방향으로 대각선 길이의 절반만큼 밀어 꺾음
                    corner = new XYZ((diagA.X + diagB.X) / 2.0, (diagA.Y + diagB.Y) / 2.0 + dFt * 0.5, Z);
                }

                // 시작점 ➔ A ➔ C ➔ B ➔ 끝점
                var ptsH = new List<XYZ> { lp1, diagA };
                if (corner != null) ptsH.Add(corner);
                ptsH.Add(diagB);
                ptsH.Add(lp2);

                // 경로 선분 간 교차 검사
                for (int i = 0; i < ptsH.Count - 1; i++)
                {
                    for (int j = i + 2; j < ptsH.Count - 1; j++)
                    {
                        // The result of this check is not used, so it has no effect on what is
                        // drawn.
                        SegmentsIntersect2D(ptsH[i], ptsH[i+1], ptsH[j], ptsH[j+1]);
                    }
                }

                var segs = new List<DetailLine>();
                Action<XYZ, XYZ> drawOf = (a, b) => {
                    if (a.DistanceTo(b) <= MinCurveFt) return;
                    var dl = DrawLineW(doc, view, a, b) as DetailLine;
                    if (dl != null) { ApplyStyle(dl, lineStyle); segs.Add(dl); }
                };

                // 시작점 ➔ A
                drawOf(lp1, diagA);
                if (corner != null)
                {
                    // A ➔ C ➔ B
                    drawOf(diagA, corner);
                    drawOf(corner, diagB);
                }
                else
                {
                    // A ➔ B
                    drawOf(diagA, diagB);
                }
                // B ➔ 끝점
                drawOf(diagB, lp2);

                // 수집된 선분들을 하나의 폴리라인 체인으로 연결하여 꺾임부 Fillet 완성
                if (radius2Feet > MinCurveFt && segs.Count >= 2)
                    HRUtil.FilletChainCorners(doc, view, segs, radius2Feet, lineStyle);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // DrawDiagonalLine — 끝점에서 대각선 → L자 마무리
        // ═══════════════════════════════════════════════════════════
        private void DrawDiagonalLine(
            Document doc, View view,
            XYZ p1, XYZ p2,
            double sx, double sy, double diagLenFeet,
            double radius2Feet,
            GraphicsStyle lineStyle = null,
            XYZ origP1 = null, XYZ origP2 = null)
        {
            XYZ dir = new XYZ(sx, sy, 0).Normalize();

            if (radius2Feet < 1e-9)
            {
                // 반지름 0: 직각 L자 직접 연결
                XYZ bend = p1 + dir * diagLenFeet;
                // When both original endpoints are given, the bend turns the opposite way from the
                // original L. Otherwise the default L bend is used.
                Func<XYZ, XYZ> legBend = from => origP1 != null && origP2 != null
                    ? GetOppositeLShapeBendPoint(from, p2, origP1, origP2)
                    : GetLShapeBendPoint(from, p2);
                if (p1.DistanceTo(bend) > MinCurveFt)
                    ApplyStyle(DrawLineW(doc, view, p1, bend), lineStyle);
                DrawLShapeLine(doc, view, bend, p2, legBend(bend), 0, lineStyle);
                return;
            }

            // fR > 0: 대각선 끝에서 빗겨난 L자 구조
            double fR = Math.Min(radius2Feet, diagLenFeet * 0.45);
            XYZ diagEnd = p1 + dir * (diagLenFeet + fR);

            double dxLeg2 = p2.X - diagEnd.X;
            double dyLeg2 = p2.Y - diagEnd.Y;
            // The second leg leaves along the dominant axis toward p2. Math.Sign gives 0 when p2
            // is directly ahead, which would make T2 equal diagEnd.
            XYZ perpDir = Math.Abs(dxLeg2) >= Math.Abs(dyLeg2)
                ? new XYZ(Math.Sign(dxLeg2), 0, 0)
                : new XYZ(0, Math.Sign(dyLeg2), 0);
            Func<XYZ, XYZ> legBend2 = from => origP1 != null && origP2 != null
                ? GetOppositeLShapeBendPoint(from, p2, origP1, origP2)
                : GetLShapeBendPoint(from, p2);

            double d1 = p1.DistanceTo(diagEnd);
            double r1 = fR;

            if (r1 < MinCurveFt)
            {
                if (d1 > MinCurveFt)
                    ApplyStyle(DrawLineW(doc, view, p1, diagEnd), lineStyle);
                DrawLShapeLine(doc, view, diagEnd, p2, legBend2(diagEnd), radius2Feet, lineStyle);
                return;
            }

            // 첫 번째 호(Arc)
            XYZ T1  = diagEnd - dir * r1;
            XYZ T2  = diagEnd + perpDir * r1;
            XYZ perp = new XYZ(-dir.Y, dir.X, 0);
            XYZ cCand1 = T1 + perp * r1;
            XYZ cCand2 = T1 - perp * r1;
            XYZ C1  = cCand1.DistanceTo(T2) < cCand2.DistanceTo(T2) ? cCand1 : cCand2;
            XYZ outward1 = (diagEnd - C1).Normalize();
            XYZ mid1 = C1 + outward1 * r1;

            if (p1.DistanceTo(T1) > MinCurveFt)
                ApplyStyle(DrawLineW(doc, view, p1, T1), lineStyle);
            if (T1.DistanceTo(T2) > MinCurveFt)
                ApplyStyle(DrawArcW(doc, view, T1, T2, mid1), lineStyle);

            DrawLShapeLine(doc, view, T2, p2, legBend2(T2), radius2Feet, lineStyle);
        }

        // ═══════════════════════════════════════════════════════════
        // GetOppositeLShapeBendPoint — DrawDiagonalLine 전용
        // ═══════════════════════════════════════════════════════════
        // ㄱ 모양에서 원본 L과 반대로 꺾이는 꺾임점을 origP1/origP2 기반으로 계산합니다.
        private XYZ GetOppositeLShapeBendPoint(XYZ from, XYZ to, XYZ origP1, XYZ origP2)
        {
            // If the two points share an X or a Y, they already lie on one axis line, so no bend
            // point is returned.
            if (Math.Abs(to.X - from.X) < 1e-9 || Math.Abs(to.Y - from.Y) < 1e-9)
                return null;

            double origDx = Math.Abs(origP2.X - origP1.X);
            double origDy = Math.Abs(origP2.Y - origP1.Y);

            // The bend is chosen from the original span: a wider-than-tall original turns first
            // along Y, and a taller original turns first along X.
            return origDx >= origDy
                ? new XYZ(from.X, to.Y, from.Z)
                : new XYZ(to.X, from.Y, from.Z);
        }
    }
}
