namespace DRABEBEX
{
    /// <summary>One condition: parameter (or Level / Reference Plane name in the Levels tab),
    /// condition, value, and where to read it (Instance / Type / Both, or Level / Reference Plane).</summary>
    internal class SfRule
    {
        public string ParamName = "";
        public string Condition = "equals";
        public string Value = "";
        public string Source = "Instance";
    }
}
