/*
 * Holds a dialog's outcome as public fields: a list of Revit views, string-keyed StyleConfig
 * entries and a boolean flag.
 */
using System.Collections.Generic;
using Rvt = Autodesk.Revit.DB;
using Auto = Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Windows;
using ClosedXML;


namespace DRABEBEX
{
    public class ConvertDialogResult
    {
        /// <summary>
        /// No field has an initializer, so each stays null or false until a caller assigns it.
        /// </summary>
        public List<Autodesk.Revit.DB.View> Views;
        public Dictionary<string, StyleConfig> StyleConfig;
        public bool DeleteAfter;
    }
}
