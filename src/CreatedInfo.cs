/*
 * Pairs a created Revit conduit with two XYZ points, two doubles and a level ElementId, all filled
 * by one constructor into public, mutable fields.
 */
using Rvt = Autodesk.Revit.DB;
using Auto = Autodesk.Revit.DB;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using System.Windows.Controls;
using System.Windows;
using MEP = Autodesk.Revit.DB.Mechanical.Space;

namespace DRABEBEX
{
    public class CreatedInfo
    {
        public Conduit Conduit;
        public XYZ S2D, E2D;
        public double ElevFt, LevelZ;
        public ElementId LevelId;
        /// <summary>
        /// Copies each argument in order with no checks, so null values pass straight through.
        /// </summary>
        public CreatedInfo(Conduit c, XYZ s, XYZ e, double elev, double lvlZ, ElementId lvlId)
        { Conduit = c; S2D = s; E2D = e; ElevFt = elev; LevelZ = lvlZ; LevelId = lvlId; }
    }
}
