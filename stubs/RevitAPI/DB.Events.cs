// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Document events and dynamic model updaters.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs { }
}
