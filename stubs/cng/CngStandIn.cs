// STAND-IN for Windows CNG key storage (CngKey, ECDsaCng and their parameter types in System.Core).
// Mono does not implement CNG: it throws NotImplementedException for CngKey and ECDsaCng, and
// HardwareSecurity signs every request with them. The studio compiles this file only when built
// off Windows; these internal types then take the place of System.Core's (CS0436 is suppressed).
// Only the members HardwareSecurity uses are here. The ECDSA P-256 math comes from
// BouncyCastle.Cryptography; key blobs use the NCrypt layouts HardwareSecurity reads; a named key
// persists per user as a file under LocalApplicationData/AURA-CNG, so the next run finds it.
using System;
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    [Flags]
    internal enum CngExportPolicies
    {
        None = 0,
        AllowPlaintextExport = 2
    }

    [Flags]
    internal enum CngKeyUsages
    {
        None = 0,
        Signing = 2
    }

    internal sealed class CngProvider
    {
        private readonly string _name;
        private CngProvider(string name) { _name = name; }
        public string Provider { get { return _name; } }
        public static CngProvider MicrosoftSoftwareKeyStorageProvider { get { return new CngProvider("Microsoft Software Key Storage Provider"); } }
    }

    internal sealed class CngAlgorithm
    {
        private readonly string _name;
        private CngAlgorithm(string name) { _name = name; }
        public string Algorithm { get { return _name; } }
        public static CngAlgorithm ECDsaP256 { get { return new CngAlgorithm("ECDSA_P256"); } }
    }

    internal sealed class CngKeyBlobFormat
    {
        private readonly string _format;
        private CngKeyBlobFormat(string format) { _format = format; }
        public string Format { get { return _format; } }
        public static CngKeyBlobFormat EccPublicBlob { get { return new CngKeyBlobFormat("ECCPUBLICBLOB"); } }
        public static CngKeyBlobFormat EccPrivateBlob { get { return new CngKeyBlobFormat("ECCPRIVATEBLOB"); } }
    }

    internal sealed class CngKeyCreationParameters
    {
        public CngExportPolicies? ExportPolicy { get; set; }
        public CngKeyUsages? KeyUsage { get; set; }
        public CngProvider Provider { get; set; }
    }

    internal sealed class CngKey
    {
        // BCRYPT_ECDSA_PUBLIC_P256_MAGIC ("ECS1") and BCRYPT_ECDSA_PRIVATE_P256_MAGIC ("ECS2"),
        // little-endian, followed by cbKey = 32 and the coordinates.
        private const uint PublicMagic = 0x31534345;
        private const uint PrivateMagic = 0x32534345;
        private const int CoordLen = 32;

        internal static readonly ECDomainParameters Domain;

        static CngKey()
        {
            X9ECParameters p = ECNamedCurveTable.GetByName("P-256");
            Domain = new ECDomainParameters(p.Curve, p.G, p.N, p.H, p.GetSeed());
        }

        internal readonly ECPrivateKeyParameters PrivateKey;
        internal readonly ECPublicKeyParameters PublicKey;
        private readonly CngExportPolicies _exportPolicy;

        private CngKey(BigInteger d, CngExportPolicies exportPolicy)
        {
            PrivateKey = new ECPrivateKeyParameters(d, Domain);
            PublicKey = new ECPublicKeyParameters(Domain.G.Multiply(d).Normalize(), Domain);
            _exportPolicy = exportPolicy;
        }

        /// <summary>Per-user store, as the Microsoft Software KSP keeps user keys in the profile.</summary>
        private static string KeyPath(string keyName)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AURA-CNG");
            return Path.Combine(dir, keyName + ".key");
        }

        public static bool Exists(string keyName)
        {
            return File.Exists(KeyPath(keyName));
        }

        public static CngKey Open(string keyName)
        {
            string path = KeyPath(keyName);
            if (!File.Exists(path)) throw new CryptographicException("Keyset does not exist: " + keyName);
            // The file holds the export policy (4 bytes) chosen at creation, then the private blob,
            // so a key created non-exportable stays non-exportable after reopening.
            byte[] file = File.ReadAllBytes(path);
            if (file.Length < 4) throw new CryptographicException("Damaged key file: " + keyName);
            byte[] blob = new byte[file.Length - 4];
            Buffer.BlockCopy(file, 4, blob, 0, blob.Length);
            return new CngKey(ParsePrivateBlob(blob), (CngExportPolicies)BitConverter.ToInt32(file, 0));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            if (algorithm == null || algorithm.Algorithm != "ECDSA_P256") throw new CryptographicException("Only ECDSA_P256 is available.");
            CngExportPolicies policy = creationParameters != null && creationParameters.ExportPolicy.HasValue ? creationParameters.ExportPolicy.Value : CngExportPolicies.None;

            ECKeyPairGenerator gen = new ECKeyPairGenerator("ECDSA");
            gen.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            CngKey key = new CngKey(((ECPrivateKeyParameters)gen.GenerateKeyPair().Private).D, policy);

            // A null name is an ephemeral key, as on Windows; a named key is written to the store
            // and creating one that already exists fails.
            if (keyName != null)
            {
                string path = KeyPath(keyName);
                if (File.Exists(path)) throw new CryptographicException("The key already exists: " + keyName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] blob = key.BuildBlob(true);
                byte[] file = new byte[4 + blob.Length];
                Buffer.BlockCopy(BitConverter.GetBytes((int)policy), 0, file, 0, 4);
                Buffer.BlockCopy(blob, 0, file, 4, blob.Length);
                File.WriteAllBytes(path, file);
            }
            return key;
        }

        /// <summary>Imported keys are ephemeral and, as on Windows, exportable.</summary>
        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            if (format == null || format.Format != "ECCPRIVATEBLOB") throw new CryptographicException("Only ECCPRIVATEBLOB import is available.");
            return new CngKey(ParsePrivateBlob(keyBlob), CngExportPolicies.AllowPlaintextExport);
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format == null) throw new ArgumentNullException("format");
            if (format.Format == "ECCPUBLICBLOB") return BuildBlob(false);
            if (format.Format == "ECCPRIVATEBLOB")
            {
                // Windows refuses a plaintext private export unless the key was created to allow it.
                if ((_exportPolicy & CngExportPolicies.AllowPlaintextExport) == 0) throw new CryptographicException("The requested operation is not supported.");
                return BuildBlob(true);
            }
            throw new CryptographicException("Unsupported blob format: " + format.Format);
        }

        private byte[] BuildBlob(bool withPrivate)
        {
            byte[] blob = new byte[8 + CoordLen * (withPrivate ? 3 : 2)];
            Buffer.BlockCopy(BitConverter.GetBytes(withPrivate ? PrivateMagic : PublicMagic), 0, blob, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(CoordLen), 0, blob, 4, 4);
            Buffer.BlockCopy(PublicKey.Q.AffineXCoord.GetEncoded(), 0, blob, 8, CoordLen);
            Buffer.BlockCopy(PublicKey.Q.AffineYCoord.GetEncoded(), 0, blob, 8 + CoordLen, CoordLen);
            if (withPrivate) Buffer.BlockCopy(BigIntegers32(PrivateKey.D), 0, blob, 8 + 2 * CoordLen, CoordLen);
            return blob;
        }

        private static BigInteger ParsePrivateBlob(byte[] blob)
        {
            if (blob == null || blob.Length != 8 + 3 * CoordLen || BitConverter.ToUInt32(blob, 0) != PrivateMagic || BitConverter.ToInt32(blob, 4) != CoordLen)
                throw new CryptographicException("Not an ECDSA P-256 private blob.");
            BigInteger d = new BigInteger(1, blob, 8 + 2 * CoordLen, CoordLen);
            if (d.SignValue <= 0 || d.CompareTo(Domain.N) >= 0) throw new CryptographicException("Invalid private key.");
            // The stored X, Y must belong to D, otherwise the blob is damaged.
            CngKey probe = new CngKey(d, CngExportPolicies.None);
            byte[] x = probe.PublicKey.Q.AffineXCoord.GetEncoded();
            byte[] y = probe.PublicKey.Q.AffineYCoord.GetEncoded();
            for (int i = 0; i < CoordLen; i++)
                if (blob[8 + i] != x[i] || blob[8 + CoordLen + i] != y[i]) throw new CryptographicException("Private blob public point does not match.");
            return d;
        }

        internal static byte[] BigIntegers32(BigInteger v)
        {
            byte[] raw = v.ToByteArrayUnsigned();
            byte[] res = new byte[CoordLen];
            Buffer.BlockCopy(raw, 0, res, CoordLen - raw.Length, raw.Length);
            return res;
        }
    }

    internal sealed class ECDsaCng : ECDsa
    {
        private readonly CngKey _key;

        public ECDsaCng(CngKey key)
        {
            if (key == null) throw new ArgumentNullException("key");
            _key = key;
            KeySizeValue = 256;
        }

        public CngKey Key { get { return _key; } }

        /// <summary>IEEE P1363 form (r || s, 32 bytes each), as Windows CNG returns it.</summary>
        public override byte[] SignHash(byte[] hash)
        {
            if (hash == null) throw new ArgumentNullException("hash");
            ECDsaSigner signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, _key.PrivateKey);
            BigInteger[] rs = signer.GenerateSignature(hash);
            byte[] sig = new byte[64];
            Buffer.BlockCopy(CngKey.BigIntegers32(rs[0]), 0, sig, 0, 32);
            Buffer.BlockCopy(CngKey.BigIntegers32(rs[1]), 0, sig, 32, 32);
            return sig;
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (hash == null || signature == null || signature.Length != 64) return false;
            ECDsaSigner verifier = new ECDsaSigner();
            verifier.Init(false, _key.PublicKey);
            return verifier.VerifySignature(hash, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }

        // ECDsa.SignData hashes through these virtuals before it calls SignHash.
        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using (HashAlgorithm h = CreateHash(hashAlgorithm)) return h.ComputeHash(data, offset, count);
        }

        protected override byte[] HashData(Stream data, HashAlgorithmName hashAlgorithm)
        {
            using (HashAlgorithm h = CreateHash(hashAlgorithm)) return h.ComputeHash(data);
        }

        private static HashAlgorithm CreateHash(HashAlgorithmName name)
        {
            if (name == HashAlgorithmName.SHA256) return SHA256.Create();
            throw new CryptographicException("Unsupported hash: " + name.Name);
        }
    }
}
