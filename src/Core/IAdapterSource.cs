using System.Collections.Generic;

namespace WelbeZo.Core
{
    /// <summary>Everything the core needs to know about a network adapter.</summary>
    public interface IAdapterSource
    {
        /// <summary>All adapters, including disconnected and virtual ones, so the UI can list them.</summary>
        IReadOnlyList<AdapterInfo> ReadAll();

        /// <summary>
        /// The interface the OS would route internet traffic through, or null if it
        /// cannot be determined. This is what makes "Automatic" follow a switch
        /// from Wi-Fi to a cable.
        /// </summary>
        uint? GetInternetInterfaceIndex();
    }
}
