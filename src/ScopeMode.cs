namespace DRABEBEX
{
    /// <summary>Which elements a family list covers: the whole project, the active view or the selection.</summary>
    internal enum ScopeMode { All, ActiveView, Selected }
}
