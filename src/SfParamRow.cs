namespace DRABEBEX
{
    /// <summary>A parameter name and whether it is an instance or a type parameter.</summary>
    internal class SfParamRow
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public override string ToString() => Name;
    }
}
