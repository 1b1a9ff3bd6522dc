// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Views, sheets, schedules and their settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        public View(Document d) : base(d) { }
        /// <summary>What a collector on this view sees: its own view-specific elements, and the
        /// model elements it does not hide.</summary>
        internal virtual bool Shows(Element e)
        {
            if (e.OwnerViewId == Id) return true;
            if (e.ViewSpecific || e is View || e is ElementType) return false;
            if (e.Category == null || e.Category.CategoryType != CategoryType.Model) return false;
            return true;
        }
    }
    public class ViewPlan : View { public ViewPlan(Document d) : base(d) { } }
    public class ViewSection : View { public ViewSection(Document d) : base(d) { } }
    public class ViewDrafting : View { public ViewDrafting(Document d) : base(d) { } }
    public class View3D : View { public View3D(Document d) : base(d) { } }
    public class ViewSheet : View { public ViewSheet(Document d) : base(d) { } }
    public class ViewSchedule : View { public ViewSchedule(Document d) : base(d) { } }
    public class TableView : View { public TableView(Document d) : base(d) { } }
    public class ViewFamilyType : ElementType { public ViewFamilyType(Document d) : base(d) { } }
    public class Viewport : Element { public Viewport(Document d) : base(d) { } }
    public class ScheduleSheetInstance : Element { public ScheduleSheetInstance(Document d) : base(d) { } }
    public class ViewSet : IEnumerable { public IEnumerator GetEnumerator() { yield break; } }
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, PanelSchedule }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Section, Elevation, Drafting, Detail, Sheet, Schedule }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, UnderlayBottom, ViewDepthPlane }
    public class PlanViewRange { }
    public enum TemporaryViewMode { TemporaryHideIsolate }
    public class ScheduleDefinition { }
    public class ScheduleField { }
    public class ScheduleFieldId { }
    public class SchedulableField { }
    public class ScheduleSortGroupField { }
    public class TableData { }
    public class TableSectionData { }
    public enum SectionType { None, Header, Body, Summary, Footer }
    public class ViewScheduleExportOptions { }
    public class PDFExportOptions { public bool Combine { get; set; } public string FileName { get; set; } }
    public class DWGExportOptions { }
    public class DWFExportOptions { public bool MergedViews { get; set; } }
    public class IFCExportOptions { }
    public class ImageExportOptions { }
    public class DWGImportOptions { }
    public class ExportDWGSettings : Element { public ExportDWGSettings(Document d) : base(d) { } }
}
