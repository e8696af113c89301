using System;

namespace WelbeZo.Core
{
    /// <summary>
    /// A release that can be installed: version + a page to visit.
    ///
    /// We deliberately do NOT download and replace ourselves. Telling the user
    /// a new version exists and letting them fetch the installer is enough.
    /// </summary>
    public sealed record UpdateInfo(Version Version, string Url)
    {
        /// <summary>
        /// The feed is fetched at most once a day. Its JSON carries "version" and "url".
        /// </summary>
        public const string FeedUrl = "https://trafficbar.example/version.json";
        public const string HomeUrl = "https://trafficbar.example/";

        /// <summary>
        /// Parses version.json and returns an UpdateInfo only when it carries
        /// a version *newer* than the running one. Anything else — equal,
        /// older or malformed — is null, so the caller has a single "is there
        /// an update" answer. A link that is not HTTPS falls back to the home page.
        /// </summary>
        public static UpdateInfo? ParseIfNewer(string json, Version current)
        {
            JsonObj? o;
            try
            {
                // Only FormatException is caught. A non-object root, such as an array, gives a
                // null o and falls through to the version check below.
                o = MiniJson.Parse(json) as JsonObj;
            }
            catch (FormatException) { return null; }

            // A missing version or one that cannot be parsed means "no update". A single number
            // like "2" fails Version.TryParse and is ignored.
            string? version = o?.Str("version");
            if (version == null || !Version.TryParse(version, out var parsed))
                return null;
            // o is non-null here, because a null o would have produced a null version and returned
            // above.
            string? url = o!.Str("url");
            // Only an absolute https link is passed on. Anything else, including http or a
            // relative link, points the user to the home page instead.
            string link = url != null && Uri.TryCreate(url, UriKind.Absolute, out var u)
                && u.Scheme == Uri.UriSchemeHttps
                ? url : HomeUrl;

            // The comparison uses only Major.Minor.Build, so a feed that differs only in the
            // fourth part never triggers an update.
            if (Normalize(parsed) <= Normalize(current))
                return null;
            return new UpdateInfo(parsed, link);
        }

        // assembly version ends ".0" and feed writers copy that; System.Version
        // sees Equals(1.0.0, 1.0.0.0) as false, which would announce the exact
        // same release to every user forever.
        private static Version Normalize(Version v)
            => new(v.Major, v.Minor, Math.Max(v.Build, 0));
    }
}
