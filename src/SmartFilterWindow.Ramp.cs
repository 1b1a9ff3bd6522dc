/*
 * Rebuilds the gradient combo box from the built-in ramp names followed by the custom ramp names,
 * and keeps the earlier choice when it still exists. The preferences dialog edits the custom ramps
 * and the edge setting; on OK, the ramps are saved and the combo is refilled, so a new or renamed
 * ramp shows up at once.
 */
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace DRABEBEX
{
    internal partial class SmartFilterWindow
    {
        // ── Color ramps ─────────────────────────────────────────────────────

        private void RefreshGradientCombo()
        {
            if (_cmbGradient == null) return;
            // The selection is read before Clear, because clearing the items drops it.
            string prev = _cmbGradient.SelectedItem as string;
            _cmbGradient.Items.Clear();
            foreach (var name in _builtInRampNames) _cmbGradient.Items.Add(name);
            foreach (var ramp in _customRamps) _cmbGradient.Items.Add(ramp.Name);
            // A saved name passes through MapLegacyRamp before the lookup; a name that no longer
            // matches any item falls back to DefaultRampName.
            prev = MapLegacyRamp(prev);
            if (prev != null && _cmbGradient.Items.Contains(prev))
                _cmbGradient.SelectedItem = prev;
            else
                _cmbGradient.SelectedItem = DefaultRampName;
        }

        private void OpenRampPreferences()
        {
            var dlg = new SfRampPreferencesDialog(_customRamps, _visEdges) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                _visEdges = dlg.VisualizeEdges;
                if (dlg.ResultRamps != null) _customRamps = dlg.ResultRamps;
                // WriteRamps runs even when ResultRamps is null, so the current list is saved
                // again unchanged.
                WriteRamps(_customRamps);
                RefreshGradientCombo();
            }
        }
    }
}
