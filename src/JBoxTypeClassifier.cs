/*
 * Maps the directions of up to four lines meeting at a point, given as angles in radians, to one
 * of nine type names. Classify normalizes the angles into [0, 2π), sorts them and passes them to a
 * routine chosen by count. Those routines compare pairs through DirDiff and the 20-degree
 * opposite, same and perpendicular tests. Classify4 reuses Classify3 on each three-direction
 * subset to detect the wye-plus-branch case. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DRABEBEX
{
    // ==========================================================================
    // JUNCTION BOX TYPE CLASSIFIER
    //   Determines the correct J-Box type name based on how many detail lines
    //   touch the box and what angles they span.
    //
    //   Supports: END, 90, THROUGH, WYE, TRIPLE, CROSS, WYE-GO, D, H.
    // ==========================================================================
    internal static class JBoxTypeClassifier
    {
        public static readonly string[] AllTypeNames =
        {
            "END", "90", "THROUGH", "WYE", "TRIPLE", "D", "CROSS", "WYE-GO", "H"
        };

        /// <summary>
        /// 300 mm expressed in feet: 0.3 / 0.3048 ≈ 0.98425.
        /// </summary>
        public const double SearchRadiusFt = 0.9842519685039369; // 300 mm

        private const double TOL_DEG = 20.0;                     // tolerance
        /// <summary>
        /// 20 degrees in radians, about 0.349; every direction test allows this much slack.
        /// </summary>
        private const double TOL     = TOL_DEG * Math.PI / 180.0;

        public static string Classify(List<double> anglesRad)
        {
            int n = anglesRad.Count;
            if (n == 0) return null;
            if (n > 4) n = 4;   // only the first 4 directions are used

            // Sorting after normalizing lets Classify3 read neighbour gaps directly; inputs 0 and
            // -π/2 become 0 and 3π/2.
            var dirs = anglesRad.Take(n).Select(a => Norm2Pi(a)).OrderBy(a => a).ToList();

            switch (n)
            {
                case 1: return "END";
                case 2: return Classify2(dirs);
                case 3: return Classify3(dirs);
                case 4: return Classify4(dirs);
            }
            return null;
        }

        private static double Norm2Pi(double a)
        {
            // C# % keeps the dividend's sign, so a negative angle stays negative and is shifted up
            // next: -π/2 becomes 3π/2.
            a %= (2 * Math.PI);
            if (a < 0) a += 2 * Math.PI;
            return a;
        }

        private static double DirDiff(double a, double b)
        {
            // Gives the smaller angle between two directions, in [0, π]: for 0.1 and 6.2 rad the
            // raw gap 6.1 exceeds π and becomes about 0.183.
            double d = Math.Abs(a - b) % (2 * Math.PI);
            if (d > Math.PI) d = 2 * Math.PI - d;
            return d;
        }

        private static bool IsOpposite(double a, double b)
        {
            // True for separations of 160° or more.
            return DirDiff(a, b) >= (Math.PI - TOL);
        }

        private static bool IsSame(double a, double b)
        {
            return DirDiff(a, b) <= TOL;
        }

        private static bool IsPerp(double a, double b)
        {
            double d = DirDiff(a, b);
            return Math.Abs(d - Math.PI / 2.0) <= TOL;
        }

        private static string Classify2(List<double> dirs)
        {
            if (IsOpposite(dirs[0], dirs[1])) return "THROUGH";
            if (IsPerp(dirs[0], dirs[1]))     return "90";
            // Separations under 70° land here as 90; only 110° to 160° reaches the final THROUGH,
            // e.g. 130°.
            if (DirDiff(dirs[0], dirs[1]) < (Math.PI / 2.0)) return "90";
            return "THROUGH";
        }

        private static string Classify3(List<double> dirs)
        {
            // Find an opposite pair
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3, k = (i + 2) % 3;
                if (IsOpposite(dirs[i], dirs[j]))
                {
                    // Pairs are tried as (0,1), (1,2), (2,0); the first opposite pair decides,
                    // giving TRIPLE when the third direction is square to it and D otherwise.
                    if (IsPerp(dirs[k], dirs[i]))
                        return "TRIPLE";
                    return "D";
                }
            }
            // Two roughly-same → degenerate, pick "D" anyway
            for (int i = 0; i < 3; i++)
                for (int j = i + 1; j < 3; j++)
                    if (IsSame(dirs[i], dirs[j])) return "D";
            // Roughly 120° spacing → WYE
            double a = dirs[1] - dirs[0];
            double b = dirs[2] - dirs[1];
            // Because dirs is sorted, a, b and c are the gaps going round the circle and sum to
            // 2π; 0°, 120°, 240° gives three 120° gaps and so WYE.
            double c = 2 * Math.PI - dirs[2] + dirs[0];
            double target = 2 * Math.PI / 3;
            if (Math.Abs(a - target) <= TOL &&
                Math.Abs(b - target) <= TOL &&
                Math.Abs(c - target) <= TOL)
                return "WYE";
            return "TRIPLE";
        }

        private static string Classify4(List<double> dirs)
        {
            // Count opposite pairs
            var pairsOppo = new List<(int, int)>();
            for (int i = 0; i < 4; i++)
                for (int j = i + 1; j < 4; j++)
                    if (IsOpposite(dirs[i], dirs[j]))
                        pairsOppo.Add((i, j));

            // Compares the first index of the first two opposite pairs found; for 0°, 90°, 180°,
            // 270° the pairs (0,2) and (1,3) give 0° and 90°, so CROSS.
            if (pairsOppo.Count >= 2)
            {
                double a = dirs[pairsOppo[0].Item1];
                double b = dirs[pairsOppo[1].Item1];
                if (IsPerp(a, b)) return "CROSS";
                return "H";
            }

            // Check WYE-GO: any three of the four directions forming a wye
            // Try removing each one and check wye pattern
            for (int omit = 0; omit < 4; omit++)
            {
                var sub = new List<double>();
                for (int i = 0; i < 4; i++) if (i != omit) sub.Add(dirs[i]);
                // sub keeps the sorted order, so Classify3's gap arithmetic still holds.
                string t = Classify3(sub);
                if (t == "WYE") return "WYE-GO";
            }
            // Reached with fewer than two opposite pairs and no three directions forming a wye.
            return "CROSS";
        }
    }
}
