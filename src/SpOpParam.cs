/*
 * Carries a parameter name and a flag marking it as type-level.
 */
using System.Security.Cryptography;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal class SpOpParam
    {
        public string Name { get; set; }
        public bool IsType { get; set; }
    }
}
