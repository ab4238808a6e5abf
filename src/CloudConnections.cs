using System.Collections.Generic;
using System.Linq;

namespace SelnoLia
{
    /// <summary>
    /// Projects the two cloud formats into one enumerable:
    ///   • each target whose Kind is "cloud"
    ///   • the optional legacy settings.cloudConnection, kept only
    ///     when no matching cloud target already exists (so it
    ///     doesn't show up as a duplicate row).
    ///
    /// Read-side only.
    /// </summary>
    public static class CloudConnections
    {
        public static IEnumerable<Destination> All(Settings settings)
        {
            foreach (var t in settings.Targets)
                if (t.Kind == "cloud") yield return t;

            if (settings.CloudConnection != null &&
                !settings.Targets.Any(t =>
                    t.Kind == "cloud" &&
                    t.ServerUrl == settings.CloudConnection.ServerUrl))
                yield return settings.CloudConnection;
        }

        /// <summary>The first cloud connection, or null when there is none.</summary>
        public static Destination First(Settings settings) =>
            All(settings).FirstOrDefault();
    }
}
