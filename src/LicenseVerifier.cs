/*
 * Checks an activation code of the form header.payload.signature that LicenseSigner writes. The
 * RSA signature over header and payload is verified with the public key in LicenseConst before
 * anything in the payload is trusted; then the machine code and the expiry are checked.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ICNetHotTool
{
    public static class LicenseVerifier
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static LicenseCheck CheckCode(string code, string machine)
        {
            var result = new LicenseCheck();
            result.MachineCode = machine ?? "";
            string text = (code ?? "").Trim();
            if (text.Length == 0)
            {
                result.Reason = "empty";
                result.Message = "激活码为空。请粘贴卖家发来的完整激活码。";
                return result;
            }
            string[] parts = text.Split('.');
            if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0)
            {
                result.Reason = "format";
                result.Message = "激活码格式不正确。请完整复制卖家发来的激活码，不要多字少字。";
                return result;
            }
            string header = parts[0];
            if (header != LicenseConst.Header && header != LicenseConst.HeaderV2)
            {
                result.Reason = "header";
                result.Message = "激活码版本无法识别。请联系卖家重新生成激活码。";
                return result;
            }

            Dictionary<string, object> payload;
            bool signatureOk;
            try
            {
                byte[] signature = LicenseBase64.Decode(parts[2]);
                var key = new RSAParameters();
                key.Modulus = LicenseBase64.Decode(LicenseConst.PublicModulus);
                key.Exponent = LicenseBase64.Decode(LicenseConst.PublicExponent);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    signatureOk = rsa.VerifyData(Encoding.UTF8.GetBytes(header + "." + parts[1]), new SHA256Managed(), signature);
                }
                payload = signatureOk
                    ? new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(LicenseBase64.Decode(parts[1]))) as Dictionary<string, object>
                    : null;
            }
            catch (Exception)
            {
                result.Reason = "format";
                result.Message = "激活码格式不正确。请完整复制卖家发来的激活码，不要多字少字。";
                return result;
            }
            if (!signatureOk)
            {
                result.Reason = "signature";
                result.Message = "激活码签名校验失败：激活码被改动过，或不是本工具的激活码。";
                return result;
            }
            if (payload == null || !payload.ContainsKey("m") || !payload.ContainsKey("e"))
            {
                result.Reason = "format";
                result.Message = "激活码内容不完整。请联系卖家重新生成激活码。";
                return result;
            }

            if (!string.Equals(Convert.ToString(payload["m"]), result.MachineCode, StringComparison.Ordinal))
            {
                result.Reason = "machine";
                result.Message = "这个激活码不是本机的（机器码不一致）。\r\n请把本机机器码发给卖家重新获取激活码。";
                return result;
            }

            long expiresAt = Convert.ToInt64(payload["e"]);
            long now = (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
            result.Permanent = expiresAt == 0;
            result.PlanName = payload.ContainsKey("t") ? Convert.ToString(payload["t"]) : "";
            result.LicenseId = payload.ContainsKey("r") ? Convert.ToString(payload["r"]) : "";
            if (!result.Permanent)
            {
                result.ExpiresLocal = UnixEpoch.AddSeconds(expiresAt).ToLocalTime();
                result.SecondsRemaining = expiresAt - now;
                if (result.SecondsRemaining <= 0)
                {
                    result.Reason = "expired";
                    result.Message = "授权已于 " + result.ExpiresLocal.ToString("yyyy-MM-dd HH:mm") + " 到期。\r\n请联系卖家续期。";
                    return result;
                }
            }

            result.Ok = true;
            result.Reason = "ok";
            result.RawCode = text;
            result.CodeHeader = header;
            result.ServerUrl = payload.ContainsKey("u") ? Convert.ToString(payload["u"]) : null;
            result.Message = result.Permanent
                ? "授权有效：" + result.PlanName + "，永久有效。"
                : "授权有效：" + result.PlanName + "，到期 " + result.ExpiresLocal.ToString("yyyy-MM-dd HH:mm") + "（剩余 " + DaysLeft(result.SecondsRemaining) + " 天）。";
            return result;
        }

        /// <summary>
        /// Accepts only an absolute https address; returns it trimmed and without trailing slashes,
        /// or null for anything else.
        /// </summary>
        public static string NormalizeServerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            string text = url.Trim().TrimEnd('/');
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0)
            {
                return null;
            }
            return text;
        }

        /// <summary>
        /// Whole days left; a part of a day does not count, and a past time gives 0.
        /// </summary>
        public static long DaysLeft(long secondsRemaining)
        {
            return secondsRemaining <= 0 ? 0 : secondsRemaining / 86400;
        }
    }
}
