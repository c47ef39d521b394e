/*
 * Produces signed activation codes from an RSA private key kept in a JSON Web Key file. The
 * constructor loads the key once. Each CreateCode call builds a JSON payload, encodes it with
 * LicenseBase64, prefixes a header and appends an RSA SHA-256 signature over header and payload,
 * giving header.payload.signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ICNetHotTool
{
    public class LicenseSigner
    {
        private readonly RSACryptoServiceProvider rsa;

        /// <summary>
        /// Each JWK member is decoded with LicenseBase64 into RSAParameters, and a missing member
        /// throws KeyNotFoundException from the dictionary indexer. Setting PersistKeyInCsp to
        /// false keeps the imported key out of the Windows key container.
        /// </summary>
        public LicenseSigner(string privateJwkFile)
        {
            string json = File.ReadAllText(privateJwkFile, Encoding.UTF8);
            var obj = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (obj == null) throw new InvalidDataException("私钥文件格式不正确");

            var p = new RSAParameters();
            p.Modulus = LicenseBase64.Decode(Convert.ToString(obj["n"]));
            p.Exponent = LicenseBase64.Decode(Convert.ToString(obj["e"]));
            p.D = LicenseBase64.Decode(Convert.ToString(obj["d"]));
            p.P = LicenseBase64.Decode(Convert.ToString(obj["p"]));
            p.Q = LicenseBase64.Decode(Convert.ToString(obj["q"]));
            p.DP = LicenseBase64.Decode(Convert.ToString(obj["dp"]));
            p.DQ = LicenseBase64.Decode(Convert.ToString(obj["dq"]));
            p.InverseQ = LicenseBase64.Decode(Convert.ToString(obj["qi"]));

            rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(p);
            rsa.PersistKeyInCsp = false;
        }

        /// <summary>
        /// Without a server address the code gets Header, which ActivateOnline rejects as
        /// legacy-code.
        /// </summary>
        public string CreateCode(string machine, string plan, long issuedAt, long expiresAt, string licenseId)
        {
            return CreateCode(machine, plan, issuedAt, expiresAt, licenseId, null);
        }

        public string CreateCode(string machine, string plan, long issuedAt, long expiresAt, string licenseId, string serverUrl)
        {
            // An expiresAt of 0 skips this check. Otherwise issuedAt 100 with expiresAt 100
            // throws, because expiry must be strictly later.
            if (expiresAt != 0 && expiresAt <= issuedAt) throw new ArgumentException("到期时间必须晚于签发时间");
            string normalizedServerUrl = null;
            if (!string.IsNullOrEmpty(serverUrl))
            {
                normalizedServerUrl = LicenseVerifier.NormalizeServerUrl(serverUrl);
                if (normalizedServerUrl == null) throw new ArgumentException("激活服务器地址无效，必须使用 https:// 地址");
            }
            var payload = new Dictionary<string, object>();
            payload["v"] = 1;
            payload["m"] = machine;
            payload["t"] = plan;
            payload["i"] = issuedAt;
            payload["e"] = expiresAt;
            payload["r"] = licenseId;
            if (normalizedServerUrl != null) payload["u"] = normalizedServerUrl;
            string payloadJson = new JavaScriptSerializer().Serialize(payload);
            string payloadText = LicenseBase64.Encode(Encoding.UTF8.GetBytes(payloadJson));
            // HeaderV2 marks codes that carry the "u" server address online activation needs.
            string header = normalizedServerUrl != null ? LicenseConst.HeaderV2 : LicenseConst.Header;
            string body = header + "." + payloadText;
            // The signature covers the UTF-8 bytes of header and payload joined by a dot, using
            // PKCS#1 v1.5 padding with SHA-256.
            byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(body), new SHA256Managed());
            return body + "." + LicenseBase64.Encode(signature);
        }
    }
}
