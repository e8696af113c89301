namespace WelbeZo.Core
{
    /// <summary>How the tray selects which adapter's traffic to display.</summary>
    public enum AdapterMode
    {
        /// <summary>
        /// Auto follows the interface returned by GetInternetInterfaceIndex.
        /// </summary>
        Auto,
        AllPhysical,
        Specific
    }
}
