namespace WelbeZo.Core
{
    /// <summary>
    /// Chooses how download and upload are drawn together in the graph.
    /// </summary>
    public enum GraphStyle
    {
        /// <summary>Download and upload over each other, upload winning.</summary>
        Overlay,
        /// <summary>Download up, upload down, one shared scale.</summary>
        Mirror,
        /// <summary>Two halves, each on its own scale.</summary>
        SideBySide,
    }
}
