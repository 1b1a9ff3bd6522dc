/*
 * Plain data holder with public fields and no methods: a number, a width, a HasTray flag,
 * point-array segments, string-array cable rows, tray element ids and double arrays in CableZ;
 * BotMm starts as NaN and HeightMm as 100.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace DRABEBEX
{
    internal sealed class CtRoute
    {
        public int No;
        public double WidthMm;
        public bool HasTray;
        public List<XYZ[]> Segs = new List<XYZ[]>();
        public List<string[]> Cables = new List<string[]>();
        public double BotMm = double.NaN;
        public double HeightMm = 100.0;
        public List<ElementId> TrayEids = new List<ElementId>();
        public List<double[]> CableZ = new List<double[]>();
    }
}
