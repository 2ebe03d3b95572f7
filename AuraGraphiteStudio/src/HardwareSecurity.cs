/*
 * Builds and caches one identity for this Windows machine and uses it to sign outgoing requests.
 * GetIdentity hashes seven registry and WMI values into a fingerprint, checks WMI vendor strings
 * for virtual-machine names, and loads or creates an ECDSA P-256 key. It also exports that key's
 * public half as PEM and hashes the running assembly and a worker script. CreateSignedHeaders
 * reuses the same cached signer under the same lock, so the key that signs requests matches the
 * published public key. The remaining helpers hash files, bytes and work-proof strings into
 * lowercase hex and make random hex nonces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AuraGraphiteStudio
{
    /// <summary>
    /// Snapshot returned by GetIdentity; hash fields are lowercase hex unless noted, and the
    /// instance is cached and shared by all callers.
    /// </summary>
    public sealed class HardwareIdentity
    {
        public string HwidHash { get; set; }
        /// <summary>
        /// First six and last six hex characters of HwidHash, uppercased and joined by a dash, e.g.
        /// ABCDEF-123456.
        /// </summary>
        public string HwidShort { get; set; }
        public string PublicKeyPem { get; set; }
        /// <summary>
        /// First 16 hex characters of the SHA-256 of the PEM text, uppercased.
        /// </summary>
        public string KeyThumbprint { get; set; }
        public string KeyStorageMode { get; set; }
        public string SelfExeSha256 { get; set; }
        /// <summary>
        /// Empty when the worker script path is missing, unreadable or empty.
        /// </summary>
        public string WorkerSha256 { get; set; }
        public bool IsVm { get; set; }
        public string VmReason { get; set; }
        /// <summary>
        /// How many of the seven fingerprint inputs passed IsMeaningfulHwValue, so it ranges from 0
        /// to 7.
        /// </summary>
        public int HwFactorsValid { get; set; }
    }

    public static class HardwareSecurity
    {
        /// <summary>
        /// Serializes identity building and signing, since both read or fill _cachedSigner and key
        /// creation must not run twice at once.
        /// </summary>
        private static readonly object _keyLock = new object();
        /// <summary>
        /// Name of the persisted CNG key; changing it makes the next run create a different key and
        /// so a different public key and thumbprint.
        /// </summary>
        private const string CngKeyName = "AURA_GraphiteStudio_ECDSA_P256_v1";
        private static ECDsa _cachedSigner;
        private static HardwareIdentity _cachedId;

        /// <summary>
        /// These ServicePointManager settings are process-wide, so they affect every later request
        /// made through it, not only this class's; any failure is ignored.
        /// </summary>
        public static void HardenNetworking()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit = 12;
            }
            catch { }
        }

        /// <summary>
        /// Only the first call does the work; later calls return the cached object and ignore both
        /// arguments, even if they differ.
        /// </summary>
        public static HardwareIdentity GetIdentity(string dataRoot, string workerScriptPath)
        {
            lock (_keyLock)
            {
                if (_cachedId != null) return _cachedId;

                string hwidHash;
                int validFactors;
                ComputeMultiFactorHwid(out hwidHash, out validFactors);

                bool isVm;
                string vmReason;
                DetectVmAttestation(out isVm, out vmReason);

                string storageMode;
                ECDsa signer = LoadOrCreateDeviceKey(dataRoot, out storageMode);
                // Storing the signer here lets CreateSignedHeaders sign with the same key whose
                // public half is exported below.
                _cachedSigner = signer;

                string pubPem = ExportEcdsaP256PublicKeyPem(signer);
                // Hashes the PEM text, line breaks included, so the thumbprint depends on the
                // exact PEM layout produced by ExportEcdsaP256PublicKeyPem.
                string thumb = Sha256Hex(Encoding.UTF8.GetBytes(pubPem)).Substring(0, 16).ToUpperInvariant();

                string exeHash = ComputeFileSha256Safe(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // An absent or unreadable worker script yields an empty string rather than an
                // exception.
                string workerHash = ComputeFileSha256Safe(workerScriptPath);

                _cachedId = new HardwareIdentity
                {
                    HwidHash = hwidHash,
                    HwidShort = hwidHash.Substring(0, 6).ToUpperInvariant() + "-" + hwidHash.Substring(hwidHash.Length - 6).ToUpperInvariant(),
                    PublicKeyPem = pubPem,
                    KeyThumbprint = thumb,
                    KeyStorageMode = storageMode,
                    SelfExeSha256 = exeHash,
                    WorkerSha256 = workerHash,
                    IsVm = isVm,
                    VmReason = vmReason,
                    HwFactorsValid = validFactors
                };
                return _cachedId;
            }
        }

        /// <summary>
        /// Signs method, path, time, nonce, HWID and body hash with the device key and returns them
        /// as request headers; hwidHash and method must not be null.
        /// </summary>
        public static Dictionary<string, string> CreateSignedHeaders(string deviceId, string hwidHash, string method, string path, byte[] bodyBytes, string dataRoot)
        {
            lock (_keyLock)
            {
                // Covers callers that sign before GetIdentity has run; the storage mode is
                // discarded here.
                if (_cachedSigner == null)
                {
                    string mode;
                    _cachedSigner = LoadOrCreateDeviceKey(dataRoot, out mode);
                }

                // Whole seconds since the Unix epoch in UTC, with the fraction truncated by the
                // cast.
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                string tsStr = ts.ToString();
                // 16 random bytes give a 32-character hex nonce, fresh for every call.
                string nonce = GenerateSecureNonceHex(16);
                // A null body is hashed as an empty array, so a GET with no body still has a
                // defined body hash.
                string bodyHash = Sha256Hex(bodyBytes ?? new byte[0]);

                // Lines are joined with a newline, e.g. POST, /api/x, ts, nonce, hwid, bodyhash;
                // the receiver must rebuild exactly this string, including the upper-cased method
                // and lower-cased HWID.
                string payload = method.ToUpperInvariant() + "\n" + path + "\n" + tsStr + "\n" + nonce + "\n" + hwidHash.ToLowerInvariant() + "\n" + bodyHash;
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);

                // ECDsaCng hashes the payload with SHA-256 and returns the signature as r followed
                // by s, 64 bytes for P-256.
                byte[] sigBytes = _cachedSigner.SignData(payloadBytes, HashAlgorithmName.SHA256);
                string sigB64 = Convert.ToBase64String(sigBytes);

                // The body hash is not sent, so a verifier has to hash the received body itself to
                // rebuild the payload.
                return new Dictionary<string, string>
                {
                    { "X-Aura-Device-Id", deviceId ?? "" },
                    { "X-Aura-HWID", hwidHash.ToLowerInvariant() },
                    { "X-Aura-Timestamp", tsStr },
                    { "X-Aura-Nonce", nonce },
                    { "X-Aura-Signature", sigB64 }
                };
            }
        }

        /// <summary>
        /// Every factor enters the hash even when it is only the NA placeholder, so a WMI query
        /// that fails on one run and works on another changes the HWID.
        /// </summary>
        private static void ComputeMultiFactorHwid(out string hwidHash, out int validFactors)
        {
            string mg = ReadMachineGuid();
            string mbsn = QueryWmiFirst("Win32_BaseBoard", "SerialNumber");
            string mbprod = QueryWmiFirst("Win32_BaseBoard", "Product");
            string biosSn = QueryWmiFirst("Win32_BIOS", "SerialNumber");
            string cpuId = QueryWmiFirst("Win32_Processor", "ProcessorId");
            string diskSn = QueryWmiFirst("Win32_DiskDrive", "SerialNumber");
            // Only the C: volume is read, so its serial changes when that volume is reformatted.
            string volSn = QueryWmiFirst("Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber");

            string[] values = new string[] { mg, mbsn, mbprod, biosSn, cpuId, diskSn, volSn };
            validFactors = 0;
            foreach (var v in values)
            {
                // The count is informational only; the hash below does not depend on it.
                if (IsMeaningfulHwValue(v)) validFactors++;
            }

            var factors = new List<string>
            {
                "MG:" + mg,
                "MB:" + mbsn,
                "MBP:" + mbprod,
                "BIOS:" + biosSn,
                "CPU:" + cpuId,
                "DISK:" + diskSn,
                "VOL:" + volSn
            };
            // The version prefix and fixed labels keep the field order part of the hashed text;
            // reordering or renaming them changes every HWID.
            string fingerprintData = "AURA-HWID-V1|" + string.Join("|", factors);
            hwidHash = Sha256Hex(Encoding.UTF8.GetBytes(fingerprintData));
        }

        /// <summary>
        /// Rejects blanks, common placeholder strings and anything under three characters after
        /// trimming; e.g. 0 and NA fail, ABC passes.
        /// </summary>
        private static bool IsMeaningfulHwValue(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string lower = s.Trim().ToLowerInvariant();
            if (lower == "na" || lower == "none" || lower == "default string" || lower == "to be filled by o.e.m." || lower == "0" || lower == "00000000") return false;
            return lower.Length >= 3;
        }

        /// <summary>
        /// Starts from a physical-PC result and switches to VM on the first indicator found; any
        /// exception keeps the physical result.
        /// </summary>
        private static void DetectVmAttestation(out bool isVm, out string reason)
        {
            isVm = false;
            reason = "Физический ПК (подтверждено)";
            try
            {
                // QueryWmiFirst returns NA instead of null, so ToLowerInvariant here does not
                // throw on missing data.
                string manufacturer = QueryWmiFirst("Win32_ComputerSystem", "Manufacturer").ToLowerInvariant();
                string model = QueryWmiFirst("Win32_ComputerSystem", "Model").ToLowerInvariant();
                string bios = QueryWmiFirst("Win32_BIOS", "Manufacturer").ToLowerInvariant();
                // Indicators are matched as substrings of this combined lowercase text, so a match
                // can come from any of the three fields.
                string mix = manufacturer + " " + model + " " + bios;

                string[] vmIndicators = new string[]
                {
                    "vmware", "virtualbox", "vbox", "qemu", "kvm", "xen", "bochs", "parallels", "virtual machine", "hyper-v", "innotek", "seabios"
                };

                foreach (var indicator in vmIndicators)
                {
                    // The first match in list order is the one named in the reason text.
                    if (mix.Contains(indicator))
                    {
                        isVm = true;
                        reason = "Виртуальная машина (" + indicator + ") — стартовый бонус отключён, доступен PoUW";
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads MachineGuid from the 64-bit registry view so a 32-bit process sees the same value
        /// as a 64-bit one.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (subKey != null)
                    {
                        object val = subKey.GetValue("MachineGuid");
                        // If the key exists but the value is missing, this returns an empty
                        // string, not the machine name.
                        return Convert.ToString(val ?? "").Trim();
                    }
                }
            }
            catch { }
            // Reached only when opening the key fails or the subkey is absent.
            return Environment.MachineName;
        }

        /// <summary>
        /// Returns the first non-empty trimmed value of prop, or NA when there is none or the query
        /// throws.
        /// </summary>
        private static string QueryWmiFirst(string tableOrFilter, string prop)
        {
            try
            {
                // The table argument may carry a WHERE clause, as the C: volume query does; it is
                // pasted into the WQL text unchanged.
                string query = "SELECT " + prop + " FROM " + tableOrFilter;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        object val = mo[prop];
                        if (val != null)
                        {
                            string s = Convert.ToString(val).Trim();
                            if (!string.IsNullOrEmpty(s)) return s;
                        }
                    }
                }
            }
            catch { }
            return "NA";
        }

        /// <summary>
        /// Prefers a named, non-exportable key in the software CNG provider; if any step throws, it
        /// falls back to a key stored in a DPAPI-protected file under dataRoot.
        /// </summary>
        private static ECDsa LoadOrCreateDeviceKey(string dataRoot, out string storageMode)
        {
            try
            {
                // Reopening the named key on later runs keeps the same public key and thumbprint
                // across restarts.
                if (CngKey.Exists(CngKeyName))
                {
                    CngKey cng = CngKey.Open(CngKeyName);
                    storageMode = "Windows CNG (Non-Exportable ECDSA P-256)";
                    return new ECDsaCng(cng);
                }
                CngKeyCreationParameters p = new CngKeyCreationParameters
                {
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider
                };
                CngKey cngNew = CngKey.Create(CngAlgorithm.ECDsaP256, CngKeyName, p);
                storageMode = "Windows CNG (Non-Exportable ECDSA P-256)";
                return new ECDsaCng(cngNew);
            }
            catch
            {
                // Exceptions raised inside this fallback are not caught and reach the caller.
                string keyPath = Path.Combine(dataRoot, "device_key.dpapi");
                Directory.CreateDirectory(dataRoot);
                if (File.Exists(keyPath))
                {
                    byte[] protectedBlob = File.ReadAllBytes(keyPath);
                    // Decryption uses the current user's DPAPI scope and a fixed entropy string,
                    // so another Windows user cannot open this file.
                    byte[] rawBlob = ProtectedData.Unprotect(protectedBlob, Encoding.UTF8.GetBytes("AURA-GS-K1"), DataProtectionScope.CurrentUser);
                    CngKey cng = CngKey.Import(rawBlob, CngKeyBlobFormat.EccPrivateBlob);
                    storageMode = "Windows DPAPI Protected ECDSA P-256";
                    return new ECDsaCng(cng);
                }
                else
                {
                    CngKeyCreationParameters p = new CngKeyCreationParameters
                    {
                        ExportPolicy = CngExportPolicies.AllowPlaintextExport,
                        KeyUsage = CngKeyUsages.Signing
                    };
                    // A null name creates an ephemeral key, which is why its private blob is
                    // exported and saved to the file below.
                    CngKey cng = CngKey.Create(CngAlgorithm.ECDsaP256, null, p);
                    byte[] raw = cng.Export(CngKeyBlobFormat.EccPrivateBlob);
                    byte[] protectedBlob = ProtectedData.Protect(raw, Encoding.UTF8.GetBytes("AURA-GS-K1"), DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(keyPath, protectedBlob);
                    storageMode = "Windows DPAPI Protected ECDSA P-256";
                    return new ECDsaCng(cng);
                }
            }
        }

        /// <summary>
        /// Builds a PEM public key by placing the raw X and Y coordinates after a fixed byte
        /// prefix.
        /// </summary>
        private static string ExportEcdsaP256PublicKeyPem(ECDsa signer)
        {
            ECDsaCng cng = signer as ECDsaCng;
            if (cng == null) throw new InvalidOperationException("Expected ECDsaCng");
            // The blob has an 8-byte header followed by 32-byte X and 32-byte Y, 72 bytes in all.
            byte[] blob = cng.Key.Export(CngKeyBlobFormat.EccPublicBlob);
            
            if (blob.Length != 72) throw new InvalidOperationException("Unexpected P-256 public blob length: " + blob.Length);
            byte[] der = new byte[]
            {
                0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
                0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
            };
            // 27 prefix bytes plus 64 coordinate bytes make 91 bytes.
            byte[] keyBytes = new byte[der.Length + 64];
            Buffer.BlockCopy(der, 0, keyBytes, 0, der.Length);
            // NCrypt EccPublicBlob order: X (32), Y (32)
            Buffer.BlockCopy(blob, 8, keyBytes, der.Length, 64);
            
            string b64 = Convert.ToBase64String(keyBytes);
            var sb = new StringBuilder();
            sb.AppendLine("-----BEGIN PUBLIC KEY-----");
            // Wraps the Base64 at 64 characters; 91 bytes give 124 characters, so one 64-character
            // line and one 60-character line.
            for (int i = 0; i < b64.Length; i += 64)
            {
                sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
            }
            sb.Append("-----END PUBLIC KEY-----");
            return sb.ToString();
        }

        /// <summary>
        /// Returns 2 × byteLen lowercase hex characters from the system cryptographic RNG.
        /// </summary>
        public static string GenerateSecureNonceHex(int byteLen)
        {
            byte[] data = new byte[byteLen];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(data);
            }
            var sb = new StringBuilder(byteLen * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// A null input is hashed as an empty array; the output is always 64 lowercase hex
        /// characters.
        /// </summary>
        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data ?? new byte[0]);
                var sb = new StringBuilder(64);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Joins the inputs with colons and hashes them; e.g. seed s1, artifact " ABC ", device d
        /// and 3 units hash the text s1:abc:d:3.
        /// </summary>
        public static string ComputeWorkProofHash(string challengeSeed, string artifactSha256, string deviceId, int completedUnits)
        {
            string material = (challengeSeed ?? "") + ":" + (artifactSha256 ?? "").Trim().ToLowerInvariant() + ":" + (deviceId ?? "") + ":" + completedUnits.ToString();
            return Sha256Hex(Encoding.UTF8.GetBytes(material));
        }

        /// <summary>
        /// Returns an empty string for a null or empty path, a missing file or any read error,
        /// instead of throwing.
        /// </summary>
        public static string ComputeFileSha256Safe(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = File.OpenRead(path))
                {
                    byte[] h = sha.ComputeHash(fs);
                    var sb = new StringBuilder(64);
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }
    }
}
