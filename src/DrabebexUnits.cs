/*
 * Converts a value to or from Revit's internal units, finding the unit at run time by reflection:
 * the UnitTypeId property named unitName when the loaded API has it, else the DisplayUnitType
 * member named legacyName.
 */
using Autodesk.Revit.DB;
using System;
using System.Reflection;

namespace DRABEBEX
{
    /// <summary>Unit conversion by unit name: UnitTypeId.&lt;name&gt; where the API has it, else
    /// the older DisplayUnitType.&lt;legacy&gt; overload.</summary>
    internal static class DrabebexUnits
    {
        public static double ToInternal(double value, string unitName, string legacyName)
        { return Convert("ConvertToInternalUnits", value, unitName, legacyName); }

        public static double FromInternal(double value, string unitName, string legacyName)
        { return Convert("ConvertFromInternalUnits", value, unitName, legacyName); }

        static double Convert(string method, double value, string unitName, string legacyName)
        {
            Assembly api = typeof(UnitUtils).Assembly;
            // A missing UnitTypeId type or property yields null and falls through to the enum; an
            // unknown legacy name makes Enum.Parse throw.
            object unit = api.GetType("Autodesk.Revit.DB.UnitTypeId")?.GetProperty(unitName)?.GetValue(null)
                ?? Enum.Parse(api.GetType("Autodesk.Revit.DB.DisplayUnitType", true), legacyName);
            MethodInfo m = typeof(UnitUtils).GetMethod(method, new[] { typeof(double), unit.GetType() });
            return (double)m.Invoke(null, new object[] { value, unit });
        }
    }
}
