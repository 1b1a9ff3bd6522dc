using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

// The stand-in is one Revit session (its application, updaters and events are shared), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DRABEBEX.Tests
{
    /// <summary>Builds small stand-in models: a project with a level, a plan view and an open UI.</summary>
    internal sealed class Model
    {
        public readonly Autodesk.Revit.ApplicationServices.Application App = new Autodesk.Revit.ApplicationServices.Application();
        public readonly Document Doc;
        public readonly UIApplication UiApp;
        public readonly UIDocument UiDoc;
        public readonly Level Level;
        public readonly ViewPlan Plan;

        public Model()
        {
            Doc = new Document("Test");
            UiApp = new UIApplication(App);
            UiDoc = new UIDocument(Doc);
            UiApp.ActiveUIDocument = UiDoc;
            Level = Tx(() => Level.Create(Doc, 0));
            Tx(() => Level.Name = "Level 1");
            Plan = Tx(() => ViewPlan.Create(Doc, ViewFamilyType.Create(Doc, ViewFamily.FloorPlan, "Floor Plan").Id, Level.Id));
            Doc.ActiveView = Plan;
        }

        public T Tx<T>(Func<T> f)
        {
            using var t = new Transaction(Doc, "test");
            t.Start();
            var r = f();
            t.Commit();
            return r;
        }
        public void Tx(Action a) => Tx(() => { a(); return 0; });

        public DetailCurve Line(double x0, double y0, double x1, double y1)
            => Tx(() => Doc.Create.NewDetailCurve(Plan, Autodesk.Revit.DB.Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0))));

        /// <summary>A conduit type whose routing preferences give an elbow.</summary>
        public ConduitType ConduitType()
            => Tx(() =>
            {
                var elbow = FamilySymbol.Create(Doc, BuiltInCategory.OST_ConduitFitting, "Conduit Elbow", "Standard");
                var ct = new ConduitType(Doc);
                ct.Name = "Conduit EMT";
                ct.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(elbow.Id, "elbow"));
                return ct;
            });

        /// <summary>A family instance at a point with one connector of the given domain facing +X.</summary>
        public FamilyInstance Instance(BuiltInCategory cat, string family, XYZ at, Domain? connector = null, string type = "Type 1")
            => Tx(() =>
            {
                var sym = FamilySymbol.Create(Doc, cat, family, type);
                var fi = Doc.Create.NewFamilyInstance(at, sym, Level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                if (connector != null) fi.MEPModel.ConnectorManager.Add(at, XYZ.BasisX, connector.Value);
                return fi;
            });

        /// <summary>Calls a job's private static step.</summary>
        public static object Call(Type t, string method, params object[] args)
        {
            try { return t.GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Invoke(null, args); }
            catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>Runs a job up to the point where it reports to the user: its message box needs
        /// an STA thread and its windows need WPF, neither of which exists here. The model work
        /// done before that is what the tests look at.</summary>
        public static void Quietly(Action a)
        {
            try { a(); }
            catch (PlatformNotSupportedException ex) when (ex.StackTrace?.Contains("DrabebexMsg") == true) { }
            catch (System.IO.FileNotFoundException ex) when (ex.FileName?.StartsWith("PresentationFramework") == true) { }
        }
    }
}
