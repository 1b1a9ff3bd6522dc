/*
 * Names the three places a junction-box command can take its fixtures from.
 */
using System.Windows;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    public enum JBoxScope { ActiveView, WholeProject, Selection }
}
