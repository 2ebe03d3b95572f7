/*
 * Registers a throwaway device with the studio server and sends JSON requests as that device,
 * signing each with an in-memory P-256 key through BouncyCastle. The constructor generates the key
 * and a random hardware hash. It posts the public key unsigned to the register endpoint and keeps
 * the returned device id, which every signed request later carries in its headers. Responses are
 * read as a flat dictionary of JSON values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

/// <summary>
/// A second device for the referral test. HardwareSecurity keeps one identity per process, so this
/// one registers and signs over raw HTTP with its own P-256 key, in the header format
/// HardwareSecurity.CreateSignedHeaders writes.
/// </summary>
internal sealed class RawStudioDevice
{
    private readonly string _base;
    private readonly ECPrivateKeyParameters _key;
    private readonly string _hwid;
    private readonly string _deviceId;

    public RawStudioDevice(string baseUrl)
    {
        _base = baseUrl;
        X9ECParameters p = ECNamedCurveTable.GetByName("P-256");
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(new ECDomainParameters(p.Curve, p.G, p.N, p.H), new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        _key = (ECPrivateKeyParameters)pair.Private;
        // Two GUIDs as lowercase hex give a random 64-character hwid, 32 characters from each
        // 16-byte GUID.
        _hwid = Hex(Guid.NewGuid().ToByteArray()) + Hex(Guid.NewGuid().ToByteArray());
        // PEM form: base64 of the DER SubjectPublicKeyInfo on one line between the public key
        // markers.
        string pem = "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetEncoded()) + "\n-----END PUBLIC KEY-----";
        // Registration goes unsigned because the device has no id to put in the signed headers
        // yet.
        _deviceId = Convert.ToString(Send("POST", "/studio/v1/register", new { hwid_hash = _hwid, public_key_pem = pem, is_vm = false }, false)["device_id"]);
    }

    public Dictionary<string, object> Send(string method, string path, object payload, bool signed = true)
    {
        var json = new JavaScriptSerializer();
        // A null payload sends an empty body, whose SHA-256 still enters the signed text.
        byte[] body = payload != null ? Encoding.UTF8.GetBytes(json.Serialize(payload)) : new byte[0];
        var req = (HttpWebRequest)WebRequest.Create(_base + path);
        req.Method = method;
        // With Proxy set to null, requests go straight to the base URL and bypass any system
        // proxy.
        req.Proxy = null;
        if (signed)
        {
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string nonce = Hex(Guid.NewGuid().ToByteArray());
            // The signed text is method, path, Unix seconds, nonce, hwid and the hex SHA-256 of
            // the body, joined by newlines. The path is signed without the base URL.
            string signedText = method + "\n" + path + "\n" + ts + "\n" + nonce + "\n" + _hwid + "\n" + Hex(SHA256.Create().ComputeHash(body));
            // The HMAC-based k calculator derives the signing nonce from the key and the hash, so
            // no random k is drawn per signature.
            var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, _key);
            var rs = signer.GenerateSignature(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(signedText)));
            // r and s are each left-padded with zeros to 32 bytes and concatenated into the fixed
            // 64-byte raw form, not DER. For example, a 31-byte r is copied starting at offset 1.
            byte[] sig = new byte[64];
            byte[] r = rs[0].ToByteArrayUnsigned(), s = rs[1].ToByteArrayUnsigned();
            Buffer.BlockCopy(r, 0, sig, 32 - r.Length, r.Length);
            Buffer.BlockCopy(s, 0, sig, 64 - s.Length, s.Length);
            req.Headers["X-Aura-Device-Id"] = _deviceId;
            req.Headers["X-Aura-HWID"] = _hwid;
            req.Headers["X-Aura-Timestamp"] = ts;
            req.Headers["X-Aura-Nonce"] = nonce;
            req.Headers["X-Aura-Signature"] = Convert.ToBase64String(sig);
        }
        // Only POST writes the body to the request stream.
        if (method == "POST")
        {
            req.ContentType = "application/json; charset=utf-8";
            using (Stream st = req.GetRequestStream()) st.Write(body, 0, body.Length);
        }
        // GetResponse throws WebException on an error status, so a refused call surfaces as an
        // exception rather than a dictionary.
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            return json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
    }

    private static string Hex(byte[] b)
    {
        // Lowercase hex with no separators; bytes 0x0A and 0xFF give "0aff".
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }
}
