using System;
using System.Security.Cryptography;

namespace DalsaLin.Direct
{
    /// <summary>Tells an installer that really comes from BelsaRel apart from one that is only on belsarel.com.</summary>
    public static class UpdateSignature
    {
        /// <summary>BelsaRel's public update key.</summary>
        public static readonly byte[] PublicKey =
            Convert.FromBase64String("mvxH+kZawfRNLIkMYJw7Nam8EIHSlyuPE6nfr4kM+bU=");

        /// <summary>True only when the data is <see cref="UpdateInstaller.Length"/> bytes, has the installer's SHA-256 and is signed with the key.</summary>
        public static bool Verify(byte[] data, UpdateInstaller installer, byte[] publicKey = null)
        {
            publicKey ??= PublicKey;
            // The cheap checks come first: a wrong length or key size fails before anything is
            // hashed.
            if (data.Length != installer.Length ||
                publicKey.Length != Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize)
                return false;
            // Convert.ToHexString gives upper case while the manifest value is stored in lower
            // case, hence the comparison ignores case.
            if (!Convert.ToHexString(SHA256.HashData(data)).Equals(installer.Sha256, StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                // The signature covers the whole installer, not its hash.
                return Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(installer.Signature, 0, publicKey, 0, data, 0, data.Length);
            }
            catch (Exception)
            {
                // Any exception from the signature check counts as a bad signature rather than
                // reaching the caller.
                return false;
            }
        }
    }
}
