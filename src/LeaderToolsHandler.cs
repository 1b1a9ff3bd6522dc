/*
 * Runs Leader Tools and Comment Tools actions inside Revit's API context on behalf of a modeless
 * palette. The caller fills the settings properties and PendingAction, then raises the external
 * event. Revit later calls Execute, which switches on PendingAction and hands the document, and
 * for many actions the handler itself, to the matching static method. After tag creation and
 * positioning, elbow offset and the comment actions, the palette is shown again on its own thread.
 * Exceptions become a message through DrabebexMsg.Fail, and PendingAction is cleared once the
 * dispatch has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;

namespace DRABEBEX
{
    /// Handles the Leader Tools actions raised from the palette and holds their settings.
    public class LeaderToolsHandler : IExternalEventHandler
    {
        private readonly UIApplication _uiApp;

        /// <summary>
        /// Exact, case-sensitive name of the action Execute runs next; null or any string not
        /// matched by a case runs nothing.
        /// </summary>
        public string PendingAction { get; set; }

        // Mode1 state
        public XYZ TagPickPoint { get; set; }
        /// <summary>
        /// Like the other settings properties, nothing in this class reads this; it reaches the
        /// actions through the handler that Execute passes as this.
        /// </summary>
        public double TagVertOffset { get; set; }
        public double TagHorizOffset { get; set; }
        public string TagHorizDir { get; set; }
        public string TagVertDir { get; set; }
        public string TagStartMode { get; set; }
        public int TagCounterBase { get; set; }
        public double TagLeaderAngle { get; set; }
        public bool TagAddLeader { get; set; }
        public int TagCounter { get; set; }

        // Mode1 position state
        public XYZ PosPickPoint { get; set; }
        public double PosVertOffset { get; set; }
        public double PosHorizOffset { get; set; }
        public string PosHorizDir { get; set; }
        public string PosVertDir { get; set; }
        public string PosStartMode { get; set; }
        public int PosCounterBase { get; set; }
        public int PosCounter { get; set; }

        // Mode2 state
        public double M2HorizOffset { get; set; }
        public double M2VertOffset { get; set; }
        public string M2HorizDir { get; set; }
        public string M2VertDir { get; set; }
        public ElementId M2TagTypeId { get; set; }
        public ElementId M2TagFamilyId { get; set; }
        public ElementId M2CategoryId { get; set; }
        public List<ElementId> M2TargetIds { get; set; }
        public bool M2Leader { get; set; }
        public double M2LeaderAngle { get; set; }
        public Dictionary<string, ElementId> M2DefaultTagLookup { get; set; }

        /// <summary>
        /// Required by IExternalEventHandler; Revit uses the returned name to identify the event.
        /// </summary>
        public string GetName() { return "DRABEBEX Leader Tools"; }

        // Mode3 state
        public double LdrOffsetHorizMm { get; set; }
        public int LdrOffsetDirection { get; set; }
        public double LdrAngleDeg { get; set; }

        // Comment Tools state
        public string CmtSourceComment { get; set; }
        public List<ElementId> CmtTargetIds { get; set; }
        public string CmtActiveComment { get; set; }

        public LeaderToolsHandler(UIApplication uiApp)
        {
            _uiApp = uiApp;
        }

        public void Execute(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            // Returns before the try block when no document is active, so the finally does not run
            // and PendingAction keeps its value for the next raise.
            if (uiDoc == null) return;
            var doc = uiDoc.Document;
            var origMsg = string.Empty;
            try
            {
                switch (PendingAction)
                {
                    case "AlignHeads":
                        LeaderToolsActions.AlignHeads(uiDoc, doc);
                        break;
                    case "ReverseJust":
                        LeaderToolsActions.ReverseJust(uiDoc, doc);
                        break;
                    case "Mirror":
                        LeaderToolsActions.Mirror(uiDoc, doc);
                        break;
                    case "ArrowType":
                        LeaderToolsActions.ArrowType(uiDoc, doc);
                        break;
                    case "LeaderH":
                        // LeaderH and LeaderV share one Run call that differs only in the bool:
                        // true for LeaderH and false for LeaderV.
                        LeaderAlignCore.Run(uiDoc, true, ref origMsg);
                        break;
                    case "LeaderV":
                        LeaderAlignCore.Run(uiDoc, false, ref origMsg);
                        break;
                    case "CreateTag":
                        LeaderToolsActions.CreateTag(uiDoc, doc, this);
                        // Execute runs on Revit's thread, so the palette is shown through its
                        // Dispatcher, which blocks until Show has run on the window's thread. The
                        // second null check covers the window being gone by then, and nothing is
                        // shown when the action throws.
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                    case "PositionTags":
                        LeaderToolsActions.PositionTags(uiDoc, doc, this);
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                    case "Mode2Create":
                        LeaderToolsActions.Mode2Create(uiDoc, doc, this);
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                    case "Mode2Position":
                        LeaderToolsActions.Mode2Position(uiDoc, doc, this);
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                    case "OffsetElbow":
                        LeaderToolsActions.OffsetElbow(uiDoc, doc, this);
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                    case "AngleLeader":
                        // AngleLeader, like the alignment, justification, mirror and arrow
                        // actions, leaves the palette as it is.
                        LeaderToolsActions.AngleLeader(uiDoc, doc, this);
                        break;
                    case "QuickCopyComment":
                        CommentActions.QuickCopyComment(uiDoc, doc, this);
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                    case "ApplyComment":
                        CommentActions.ApplyComment(uiDoc, doc, this);
                        LeaderToolsPalette.ActiveWindow?.Dispatcher.Invoke(() =>
                            LeaderToolsPalette.ActiveWindow?.Show());
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every exception is caught here and not rethrown, so a failed action ends as a
                // message and Revit sees the handler return normally.
                DrabebexMsg.Fail("Leader Tools", ex.Message);
            }
            finally
            {
                // Clearing in finally means a later raise without a new PendingAction matches no
                // case instead of repeating the last action.
                PendingAction = null;
            }
        }
    }
}
