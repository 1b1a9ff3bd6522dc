/*
 * A WPF window for a Revit add-in whose public results pair family base names with target workset
 * IDs, plus an assignment scope and a list of view IDs. Static helpers build white-text radio
 * buttons and switch a grid row's background between a dark blue and transparent to mark
 * selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DB = Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace DRABEBEX
{
    /// <summary>
    /// Every result property has a private setter, so only the dialog's own code can fill it and
    /// callers can only read it.
    /// </summary>
    internal class FamilyWorksetDialog : Window
    {
        // ── Public results ────────────────────────────────────────────────
        public List<(string FamilyBaseName, WorksetId TargetWs)> Mappings { get; private set; }
        /// <summary>
        /// Starts as EntireProject, so a caller reading it before anything else is assigned sees
        /// whole-project scope.
        /// </summary>
        public AssignScopeMode SelectedScope { get; private set; } = AssignScopeMode.EntireProject;
        /// <summary>
        /// Has no initializer, so it stays null until the dialog assigns a list.
        /// </summary>
        public List<ElementId> SelectedViewIds { get; private set; }

        // ── Colour helpers ────────────────────────────────────────────────
        private static SolidColorBrush C(byte r, byte g, byte b)
            => new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

        // ── RadioButton factory ───────────────────────────────────────────
        static internal RadioButton MakeRadio(string text, bool isDefault = false) => new RadioButton
        {
            Content           = text,
            Foreground        = Brushes.White,
            IsChecked         = isDefault,
            Margin            = new Thickness(0, 0, 20, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // ── Row selection highlight ───────────────────────────────────────
        static internal void SetRowHighlight(Grid r, bool on)
            => r.Background = on ? C(0, 70, 110) : Brushes.Transparent;
    }
}
