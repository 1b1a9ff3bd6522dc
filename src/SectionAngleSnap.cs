using System;
using System.Globalization;
using Autodesk.Revit.DB;
namespace DRABEBEX;

// Angled-section snapping. While Shift is held, a picked line within SNAP_TOL of a 45° step is rotated
// onto that step at the same length; without Shift the angle stays free. Shared by the section tools
// so both treat the angle the same way.
internal static class SectionAngleSnap
{
    public const double STEP     = 45.0;  // section bearing increments
    public const double SNAP_TOL = 2.5;   // lock angle
    public const double NEAR_TOL = 10.0;  // within this of a step -> guide ray is shown

    // GetAsyncKeyState = instantaneous key state.
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>Angle is free unless Shift is held.</summary>
    public static bool FreeAngle => !LockHeld;
    public static bool LockHeld => (GetAsyncKeyState(0x10) & 0x8000) != 0;

    /// <summary>Bearing of a→b in Revit screen convention, degrees 0-360 (CCW from east).</summary>
    public static double AngleDeg(XYZ a, XYZ b)
    {
        // Atan2 returns -180..180; adding 360 to negatives maps the result into 0..360, e.g. -90
        // becomes 270.
        double d = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
        if (d < 0) d += 360.0;
        // Values within rounding of 360 are folded to 0 so due east always reads as 0, never 360.
        if (d >= 359.999999999) d = 0;
        return d;
    }

    /// <summary>Nearest 45° step; diff is the signed deviation (angle minus step).</summary>
    public static double Nearest(double angle, out double diff)
    {
        // Rounds to the closest multiple of 45, e.g. 358 gives 360 with diff -2, which is then
        // folded to 0.
        double r = Math.Round(angle / STEP) * STEP;
        diff = angle - r;
        if (r >= 359.999999999) r = 0;
        return r;
    }

    /// <summary>True when the angle is already on one of the 45° steps (no snapping needed).</summary>
    public static bool IsKnown(double angle)
    {
        Nearest(angle, out double d);
        // The 0.05 degree band is narrower than SNAP_TOL, so only lines that really sit on a step
        // count as known.
        return Math.Abs(d) < 0.05;
    }

    /// <summary>
    /// Snap the end point onto a step when Shift is held and within tolerance: rotate the d-vector onto the
    /// nearest 45° step at the same length. angle comes back 0-360.
    /// </summary>
    public static XYZ Snap(XYZ a, XYZ b, out double angle, out bool snapped)
    {
        angle = AngleDeg(a, b);
        snapped = false;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // A zero-length pick has no direction, so it is returned unchanged, as is any pick made
        // without Shift.
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-9 || !LockHeld) return b;
        double nr = Nearest(angle, out double ndiff);
        if (Math.Abs(ndiff) > SNAP_TOL) return b;
        double rad = nr * Math.PI / 180.0;
        // Rounding to 12 places turns near-zero sine and cosine values into exact 0, so axis steps
        // give exact horizontal or vertical ends.
        double cx = Math.Round(Math.Cos(rad), 12), cy = Math.Round(Math.Sin(rad), 12);
        double proj = dx * cx + dy * cy;
        // The projection onto the step direction keeps the snapped end on the same side as the
        // pick. A non-positive projection leaves the point unsnapped.
        if (proj < 1e-9) return b;
        snapped = true;
        angle = nr;
        // Z is taken from b, not from a, so the picked elevation is kept.
        return new XYZ(a.X + cx * proj, a.Y + cy * proj, b.Z);
    }

    public static string Fmt(double angle) // one decimal, whole degrees without it
    {
        // Rounding happens before the 360 check, so 359.96 prints as 0° and not 360.0°.
        double r = Math.Round(angle, 1);
        if (r >= 360) r = 0;
        return r.ToString(Math.Abs(r - Math.Round(r)) < 1e-9 ? "0" : "0.0", CultureInfo.InvariantCulture) + "°";
    }
}
