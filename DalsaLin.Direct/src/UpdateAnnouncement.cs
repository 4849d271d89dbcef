using System;

namespace DalsaLin.Direct
{
    /// <summary>Decides when a known update is announced.</summary>
    public static class UpdateAnnouncement
    {
        /// <summary>How long a critical update waits before it is announced again.</summary>
        public static readonly TimeSpan CriticalReminder = TimeSpan.FromHours(4);

        /// <summary>An ordinary update is announced once per version. A critical one is announced at the first check after launch, for a version not yet alerted, and again once <see cref="CriticalReminder"/> has passed.</summary>
        public static bool ShouldAnnounce(string version, bool critical, string announced, (string Version, DateTimeOffset Shown)? criticalAlert, bool firstCheckSinceLaunch, DateTimeOffset now) =>
            critical ? firstCheckSinceLaunch
                       || criticalAlert is not { Version: var known } || known != version
                       || now - criticalAlert.Value.Shown >= CriticalReminder
                     : announced != version;
    }
}
