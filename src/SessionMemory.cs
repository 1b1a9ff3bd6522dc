using System.Collections.Generic;
using Autodesk.Revit.DB.Electrical;

namespace DRABEBEX
{
    /// <summary>Session-level memory — resets on Revit restart.</summary>
    internal static class SessionMemory
    {
        /// <summary>
        /// Static, so it lives only as long as the loaded add-in.
        /// </summary>
        public static Dictionary<string, StyleConfig> LastConfig = new();
    }
}
