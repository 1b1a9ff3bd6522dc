/*
 * Revit external command that collects every electrical equipment instance, sorted by panel name,
 * creates any missing shared parameters in one committed transaction, and then opens the cable
 * sizing dialog modally over that list. Execute reports a user cancellation as Cancelled and
 * passes any other exception to DrabebexSafe.Fail.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using System;
using System.Linq;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace DRABEBEX
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CableSizingCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            try { return ExecuteCore(commandData, ref message, elements); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { return DrabebexSafe.Fail(GetType().Name, ex, ref message); }
        }

        private Result ExecuteCore(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;

            var panels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .OrderBy(f => CableSizingHelper.PanelName(f))
                .ToList();

            // With no equipment the command returns Failed, and Revit shows the message, before
            // any transaction opens.
            if (panels.Count == 0)
            {
                message = "No electrical equipment (panels) found.";
                return Result.Failed;
            }

            // Manual transaction mode means adding parameters needs its own transaction, which is
            // committed before the dialog opens.
            using (var tx = new Transaction(doc, "Cable Sizing – Ensure Parameters"))
            {
                tx.Start();
                CableSizingHelper.EnsureSharedParams(doc);
                tx.Commit();
            }

            var dlg = new CableSizingDialog(doc, panels);
            // ShowDialog blocks until the dialog closes, and the command reports Succeeded
            // whatever the dialog's result.
            dlg.ShowDialog();
            return Result.Succeeded;
        }
    }
}
