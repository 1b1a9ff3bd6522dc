using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DRABEBEX
{
    // One tray segment of the plan: the two route endpoints, its width,
    // whether it is a branch, its number and its own cable list.
    internal sealed class CtPlanSeg
    {
        public string From, To; public double WidthMm;
        public bool Branch; public int No;
        /// <summary>
        /// Each entry is one cable as an array of string fields; the array layout is not fixed
        /// here.
        /// </summary>
        public List<string[]> Cables = new List<string[]>();
    }
}
