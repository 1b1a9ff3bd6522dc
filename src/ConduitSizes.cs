/*
 * Builds the conduit diameter choices for one conduit type as pairs of a label and a diameter in
 * feet. It first tries, through reflection, to load a ConduitSizeSettings type, get the settings
 * for the type's id and read each size's TradeSize and InnerDiameter. Any exception on that path
 * is caught and ignored. If the path yields no sizes, the caller gets a copy of a fixed metric
 * list instead.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DRABEBEX
{
    /// <summary>
    /// Default conduit sizes when ConduitSizeSettings API is not available.
    /// </summary>
    internal static class ConduitSizes
    {
        public static List<(string label, double diamFt)> GetForType(Document doc, ConduitType ct)
        {
            var sizes = new List<(string label, double diamFt)>();
            try
            {
                // Type.GetType returns null when the type cannot be loaded from the RevitAPI
                // assembly, so every later step is guarded by a null check and falls through to
                // the defaults.
                var ctype = System.Type.GetType("Autodesk.Revit.DB.Electrical.ConduitSizeSettings, RevitAPI");
                if (ctype != null)
                {
                    var method = ctype.GetMethod("GetConduitSizeSettings",
                        new[] { typeof(Document), typeof(ElementId) });
                    if (method != null)
                    {
                        var settings = method.Invoke(null, new object[] { doc, ct.Id });
                        if (settings != null)
                        {
                            var getSizes = ctype.GetMethod("GetConduitSizes");
                            if (getSizes != null)
                            {
                                var result = getSizes.Invoke(settings, null);
                                if (result is System.Collections.IEnumerable enumerable)
                                {
                                    foreach (var item in enumerable)
                                    {
                                        var ti = item.GetType();
                                        var tr = ti.GetProperty("TradeSize")?.GetValue(item) as string;
                                        // The unboxing cast throws if InnerDiameter is not a
                                        // double; the catch then ends the loop and keeps the sizes
                                        // already added.
                                        var id = (double)(ti.GetProperty("InnerDiameter")?.GetValue(item) ?? 0.0);
                                        if (!string.IsNullOrEmpty(tr) && id > 0)
                                        {
                                            // The diameter in feet is rounded to whole
                                            // millimetres, so 0.0656 ft becomes 19.99 mm, then 20,
                                            // labelled "20mm" and stored as 20/304.8 ft. TradeSize
                                            // only filters entries and is not used for the label.
                                            double mm = System.Math.Round(id * 304.8);
                                            sizes.Add(($"{(int)mm}mm", mm / 304.8));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            if (!sizes.Any())
                return _defaults.ToList();
            return sizes;
        }

        /// <summary>
        /// Fallback sizes are written in millimetres and divided by 304.8 to give feet.
        /// </summary>
        private static readonly (string, double)[] _defaults =
        {
            ("20mm", 20/304.8), ("25mm", 25/304.8), ("32mm", 32/304.8),
            ("40mm", 40/304.8), ("50mm", 50/304.8), ("63mm", 63/304.8),
            ("80mm", 80/304.8), ("100mm", 100/304.8),
        };
    }
}
