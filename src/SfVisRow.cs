using System.Windows.Media;

namespace DRABEBEX
{
    /// <summary>One value of the Visualize legend with its element count and colour.</summary>
    internal class SfVisRow
    {
        public string Value { get; set; } = "";
        public int Count { get; set; }
        public SolidColorBrush Brush { get; set; }
    }
}
