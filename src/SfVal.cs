namespace DRABEBEX
{
    /// <summary>A parameter as Smart Filter reads it: whether it exists and has a value, its
    /// display text, its number when it is numeric, and the raw number as text (Alt).</summary>
    internal class SfVal
    {
        public bool Exists, HasValue, HasNum;
        public string Text = "";
        public double Num;
        public string Alt;
    }
}
