using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ClosedXML.Excel;
using WinForms = System.Windows.Forms;

namespace DRABEBEX
{
    /// <summary>Cable sizing: the circuits of the ticked panels with the cable each one needs;
    /// Write puts the cables on the circuits, Export saves the table to Excel.</summary>
    internal class CableSizingDialog : Window
    {
        private sealed class Row
        {
            public string Panel { get; set; }
            public string Circuit { get; set; }
            public string Load { get; set; }
            public double Rating { get; set; }
            public string Cable { get; set; }
        }

        public CableSizingDialog(Document doc, List<FamilyInstance> panels)
        {
            Title = "DRABEBEX — Cable Sizing";
            Width = 720; Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = SpTheme.BG;
            var ticks = panels.Select(p => new CheckBox { Content = CableSizingHelper.PanelName(p), IsChecked = true, Foreground = SpTheme.TEXT, Margin = new Thickness(0, 0, 10, 4), Tag = p }).ToList();
            var grid = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, Margin = new Thickness(0, 6, 0, 6) };
            var status = new TextBlock { Foreground = SpTheme.SUB };
            List<ElectricalSystem> circuits = new List<ElectricalSystem>();
            Action fill = () =>
            {
                circuits = CableSizingHelper.CircuitsOf(doc, ticks.Where(t => t.IsChecked == true).Select(t => (FamilyInstance)t.Tag));
                grid.ItemsSource = circuits.Select(es => new Row { Panel = es.PanelName, Circuit = es.CircuitNumber, Load = es.LoadName, Rating = es.Rating, Cable = CableSizingHelper.CableFor(es) }).ToList();
                status.Text = circuits.Count + " circuit(s).";
            };
            foreach (var t in ticks) { t.Checked += (s, e) => fill(); t.Unchecked += (s, e) => fill(); }

            var write = SpTheme.MakeButton("Write cables", SpTheme.ACCENT);
            write.Click += (s, e) => { int n = CableSizingHelper.Write(doc, circuits); status.Text = n + " cable(s) written to " + (CableConduitCommand.CableParam ?? "SLD_CABLE") + "."; };
            var export = SpTheme.MakeButton("Export to Excel", SpTheme.CARD);
            export.Click += (s, e) =>
            {
                var dlg = new WinForms.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Cable sizing.xlsx" };
                if (dlg.ShowDialog() != WinForms.DialogResult.OK) return;
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.AddWorksheet("Cable sizing");
                    string[] head = { "Panel", "Circuit", "Load", "Rating (A)", "Cable" };
                    for (int c = 0; c < head.Length; c++) ws.Cell(1, c + 1).Value = head[c];
                    int r = 2;
                    foreach (Row row in (IEnumerable<Row>)grid.ItemsSource)
                    {
                        ws.Cell(r, 1).Value = row.Panel; ws.Cell(r, 2).Value = row.Circuit; ws.Cell(r, 3).Value = row.Load;
                        ws.Cell(r, 4).Value = row.Rating; ws.Cell(r, 5).Value = row.Cable; r++;
                    }
                    wb.SaveAs(dlg.FileName);
                }
                status.Text = "Saved " + dlg.FileName;
            };
            var close = SpTheme.MakeButton("Close", SpTheme.CARD);
            close.Click += (s, e) => Close();

            var root = new DockPanel { Margin = new Thickness(10) };
            var top = new WrapPanel(); foreach (var t in ticks) top.Children.Add(t);
            DockPanel.SetDock(top, Dock.Top);
            var bottom = new StackPanel { Orientation = Orientation.Horizontal };
            bottom.Children.Add(write); bottom.Children.Add(export); bottom.Children.Add(close); bottom.Children.Add(status);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(top); root.Children.Add(bottom); root.Children.Add(grid);
            Content = Util.WrapWithLogo(root, true);
            fill();
        }
    }
}
