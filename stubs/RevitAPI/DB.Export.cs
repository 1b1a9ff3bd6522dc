// Stand-in for part of the Autodesk Revit API, written from DRABEBEX's calls.
// Export and print settings. Revit's exporters are a renderer and are not rebuilt: an export
// writes a small text file that names the format and the views it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4 }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum PageOrientationType { Auto, Portrait, Landscape }

    public class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public ExportPaperFormat PaperFormat { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public PageOrientationType PaperOrientation { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
    }
    public class DWGExportOptions { public bool MergedViews { get; set; } }

    /// <summary>A saved PDF export setup.</summary>
    public class ExportPDFSettings : Element
    {
        public ExportPDFSettings(Document d) : base(d) { }
        internal PDFExportOptions Options = new PDFExportOptions();
        public PDFExportOptions GetOptions() => Options;
    }
    /// <summary>A saved DWG export setup.</summary>
    public class ExportDWGSettings : Element
    {
        public ExportDWGSettings(Document d) : base(d) { }
        internal DWGExportOptions Options = new DWGExportOptions();
        public DWGExportOptions GetDWGExportOptions() => Options;
    }

    public enum PrintRange { Current, Visible, Select }
    public class PrintManager
    {
        internal PrintManager(Document d) { ViewSheetSetting = new ViewSheetSetting(d); }
        public PrintRange PrintRange { get; set; }
        public ViewSheetSetting ViewSheetSetting { get; }
    }
    public class ViewSheetSetting
    {
        private readonly Document _doc;
        internal ViewSheetSetting(Document d) { _doc = d; CurrentViewSheetSet = new InSessionViewSheetSet(); }
        public IViewSheetSet CurrentViewSheetSet { get; set; }
        public bool SaveAs(string name)
        {
            if (_doc.AllElements.OfType<ViewSheetSet>().Any(s => s.Name == name)) throw new Exceptions.InvalidOperationException("A set with this name already exists.");
            var s = new ViewSheetSet(_doc) { Views = CurrentViewSheetSet.Views };
            s.InitName(name);
            return true;
        }
    }
    public interface IViewSheetSet { ViewSet Views { get; set; } }
    public class InSessionViewSheetSet : IViewSheetSet { public ViewSet Views { get; set; } = new ViewSet(); }

    public enum UnitSystem { Metric, Imperial }
    /// <summary>The document's units: lengths are shown in millimetres unless set otherwise.</summary>
    public class Units
    {
        /// <summary>
        /// Unlike Revit's Units(UnitSystem), which takes its defaults from the system given, this
        /// stub ignores the argument and starts lengths in millimetres either way.
        /// </summary>
        public Units(UnitSystem s) { }
        private ForgeTypeId _length = UnitTypeId.Millimeters;
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => new FormatOptions(spec == SpecTypeId.Length ? _length : new ForgeTypeId("autodesk.unit.unit:general-1.0.1"));
        /// <summary>
        /// Only the length spec is kept here; options set for any other spec are dropped, unlike
        /// Revit, which stores format options per spec.
        /// </summary>
        public void SetFormatOptions(ForgeTypeId spec, FormatOptions options) { if (spec == SpecTypeId.Length) _length = options.GetUnitTypeId(); }
    }
    public class FormatOptions
    {
        public FormatOptions() { }
        public FormatOptions(ForgeTypeId unit) { _unit = unit; }
        private ForgeTypeId _unit;
        public ForgeTypeId GetUnitTypeId() => _unit;
        public void SetUnitTypeId(ForgeTypeId u) => _unit = u;
    }
    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId FeetFractionalInches => new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.1");
        public static ForgeTypeId VoltAmperes => new ForgeTypeId("autodesk.unit.unit:voltAmperes-1.0.1");
    }
    public static class UnitUtils
    {
        /// <summary>
        /// Any unit but millimetres, metres and volt-amperes gets factor 1 and passes through as
        /// feet, while Revit converts each unit by its own factor.
        /// </summary>
        private static double PerFoot(ForgeTypeId u) => u == UnitTypeId.Millimeters ? 304.8 : u == UnitTypeId.Meters ? 0.3048 : u == UnitTypeId.VoltAmperes ? 0.09290304 : 1.0;
        public static double ConvertToInternalUnits(double v, ForgeTypeId unit) => v / PerFoot(unit);
        public static double ConvertFromInternalUnits(double v, ForgeTypeId unit) => v * PerFoot(unit);
    }
}
