using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace DalsaLin.Direct
{
    /// <summary>What the update file on belsarel.com says.</summary>
    /// <param name="File">The installer of the new version.</param>
    /// <param name="Length">How many bytes the installer must be.</param>
    /// <param name="Sha256">The SHA-256 the installer must have.</param>
    /// <param name="Signature">BelsaRel's signature for the installer.</param>
    public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature);

    /// <summary>A newer version on belsarel.com.</summary>
    /// <param name="Download">The download page, for a PC the installer is not offered to.</param>
    /// <param name="Notes">What is new in it.</param>
    /// <param name="Installer">The installer the app can fetch itself, or null when the file describes none completely.</param>
    /// <param name="Critical">Only a JSON true in the file makes it critical.</param>
    public sealed record UpdateInfo(Version Version, Uri Download, Uri Notes, UpdateInstaller? Installer, bool Critical);

    /// <summary>How a check of belsarel.com turned out.</summary>
    public enum UpdateStatus
    {
        /// <summary>
        /// Also the answer when a newer version exists but needs a newer Windows than this one, so
        /// no update is offered.
        /// </summary>
        UpToDate,
        Available,

        /// <summary>belsarel.com could not be reached.</summary>
        Offline,

        /// <summary>
        /// The answer when the reply is not 200, is not JSON, is not an object, has no readable
        /// version, or the request failed for a reason other than the network.
        /// </summary>
        Failed,
    }

    /// <summary>The answer of a check.</summary>
    /// <param name="Update">Set when there is a new version.</param>
    public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo Update = null);

    /// <summary>Turns the update file on belsarel.com into an update.</summary>
    public static class UpdateManifest
    {
        /// <summary>The address the checks ask first.</summary>
        public static readonly Uri ServerAddress = new Uri("https://belsarel.com/api/v1/updates/code-windows");

        /// <summary>The published file on belsarel.com — the fallback the checks use when the address above gives no usable answer.</summary>
        public static readonly Uri Address = new Uri("https://belsarel.com/updates/code-windows.json");
        public static readonly Uri DefaultDownload = new Uri("https://belsarel.com/code/download");
        public static readonly Uri DefaultNotes = new Uri("https://belsarel.com/code/whats-new");

        /// <summary>A Version that agrees with <see cref="IsNewer"/> and with the manifest — build and revision never below zero.</summary>
        public static Version Normalize(Version version) =>
            new Version(version.Major, version.Minor,
                        Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

        /// <summary>1 to 4 numbers; anything else is no version.</summary>
        public static Version ParseVersion(string text)
        {
            // Null counts as blank. Split always gives at least one part, and an empty part fails
            // TryParse, so "", "1..2" and "2." are no version.
            var parts = (text ?? "").Trim().Split('.');
            if (parts.Length is < 1 or > 4) return null;
            var numbers = new int[4];
            // NumberStyles.None rejects signs, spaces and separators, so "+1" and " 1" are no
            // version.
            for (var i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    return null;
            return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>Never call a version that is not complete bigger than one that is.</summary>
        public static bool IsNewer(Version candidate, Version current) =>
            Normalize(candidate) > Normalize(current);

        /// <summary>Reads the update file; a version that needs a newer Windows is not offered.</summary>
        public static UpdateCheck Read(string json, Version current, Version windows)
        {
            try
            {
                // The document is disposed on return, so every value is turned into a string,
                // number or Uri before it leaves this method.
                using var document = JsonDocument.Parse(json);
                var manifest = document.RootElement;
                if (manifest.ValueKind != JsonValueKind.Object ||
                    ParseVersion(Text(manifest, "version")) is not { } version)
                    return new UpdateCheck(UpdateStatus.Failed);

                // A version that needs a newer Windows than this one is not offered.
                if (ParseVersion(Text(manifest, "minimum_os")) is { } needed && Normalize(needed) > Normalize(windows))
                    return new UpdateCheck(UpdateStatus.UpToDate);

                if (!IsNewer(version, current))
                    return new UpdateCheck(UpdateStatus.UpToDate);

                // Only a JSON true makes the update critical. "true" as a string, 1, or a missing
                // field do not.
                var critical = manifest.TryGetProperty("critical", out var flag) && flag.ValueKind == JsonValueKind.True;
                // Download and notes links outside belsarel.com fall back to the default pages.
                // The installer may be null, and the update is still reported as available.
                return new UpdateCheck(UpdateStatus.Available, new UpdateInfo(
                    version,
                    Link(Text(manifest, "download"), DefaultDownload),
                    Link(Text(manifest, "notes"), DefaultNotes),
                    Installer(manifest),
                    critical));
            }
            catch (JsonException)
            {
                // Broken JSON is Failed, not Offline, so a bad server answer still leads to the
                // published file.
                return new UpdateCheck(UpdateStatus.Failed);
            }
        }

        /// <summary>The installer the file points at, or null when the file does not describe one completely.</summary>
        static UpdateInstaller Installer(JsonElement manifest)
        {
            // The file must be an https address on belsarel.com or one of its subdomains.
            if (!IsOnBelsarelCom(Text(manifest, "file"), out var file)) return null;
            // The length must be a JSON number that fits in an Int64 and is above zero. A string,
            // 1.5, 0 or a negative number gives no installer.
            if (!manifest.TryGetProperty("length", out var length) ||
                length.ValueKind != JsonValueKind.Number || !length.TryGetInt64(out var size) || size <= 0)
                return null;
            var sha = Text(manifest, "sha256");
            // 64 hex characters are the 32 bytes of a SHA-256.
            if (sha is not { Length: 64 } || !sha.All(Uri.IsHexDigit)) return null;
            try
            {
                // Only a Base64 value of exactly the Ed25519 signature size (64 bytes) is
                // accepted. A missing value gives no installer.
                var signature = Convert.FromBase64String(Text(manifest, "ed_signature") ?? "");
                return signature.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
                    ? new UpdateInstaller(file, size, sha.ToLowerInvariant(), signature)
                    : null;
            }
            catch (FormatException)
            {
                // Text that is not Base64 gives no installer rather than a failed check.
                return null;
            }
        }
        /// <summary>
        /// A missing address or one outside https belsarel.com gives the fallback. Hosts like
        /// notbelsarel.com are refused, because a subdomain must end in ".belsarel.com".
        /// </summary>
        public static Uri Link(string text, Uri fallback) => IsOnBelsarelCom(text, out var uri) ? uri : fallback;

        /// <summary>The address may only point inside BelsaRel — a file put anywhere else is not an update.</summary>
        static bool IsOnBelsarelCom(string text, out Uri uri) =>
            Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
            (uri.Host.Equals("belsarel.com", StringComparison.OrdinalIgnoreCase) ||
             uri.Host.EndsWith(".belsarel.com", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null for a missing field or one that is not a string, so "version": 2 is no version.
        /// </summary>
        static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
    }
}
