/*
 * Checks and stores this machine's activation code. CheckSaved reads the saved file and passes its
 * text to LicenseVerifier.CheckCode, together with the current machine code. ActivateOnline first
 * checks a new code locally and requires the newer header with a server address. It then confirms
 * the folder is writable and posts the code and machine code to the server. Only after the server
 * agrees does it write the file through SaveActivatedCode, which reads the file back through
 * CheckSaved. Failures come back as a LicenseCheck holding a Reason key and a user message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ICNetHotTool
{
    public static class LicenseStore
    {
        public static string DefaultLicensePath(string baseDir)
        {
            return Path.Combine(baseDir, "license.dat");
        }

        /// <summary>
        /// The machine code is read first, so a missing or unreadable file still yields a result
        /// that carries it, and the user needs it to ask for a code. Any exception while reading
        /// the file or inside CheckCode becomes read-error.
        /// </summary>
        public static LicenseCheck CheckSaved(string licenseFile)
        {
            var result = new LicenseCheck();
            string machine = "";
            try { machine = LicenseMachine.GetMachineCode(); result.MachineCode = machine; }
            catch (Exception ex) { result.Reason = "machine-error"; result.Message = ex.Message; return result; }

            string text;
            try
            {
                if (!File.Exists(licenseFile))
                {
                    result.Reason = "no-license";
                    result.Message = "尚未激活。请复制本机机器码发给卖家获取激活码。";
                    return result;
                }
                text = File.ReadAllText(licenseFile, Encoding.UTF8);
                return LicenseVerifier.CheckCode(text, machine);
            }
            catch (Exception ex)
            {
                result.Reason = "read-error";
                result.Message = "读取授权文件失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Writes the code to a .tmp file beside the target, deletes the old file, then renames, so
        /// a failed write leaves the previous file untouched. UTF8Encoding(false) writes no
        /// byte-order mark. The file is then read back through CheckSaved, so success means the
        /// saved copy itself passes verification, not just the code in memory.
        /// </summary>
        private static LicenseCheck SaveActivatedCode(string licenseFile, LicenseCheck check)
        {
            try
            {
                string code = check.RawCode;
                string tempFile = licenseFile + ".tmp";
                File.WriteAllText(tempFile, code, new UTF8Encoding(false));
                if (File.Exists(licenseFile)) File.Delete(licenseFile);
                File.Move(tempFile, licenseFile);
            }
            catch (Exception ex)
            {
                return new LicenseCheck { Reason = "save-error", Message = "激活码有效，但保存授权文件失败：" + ex.Message + "\r\n请确认工具文件夹可写。", MachineCode = check.MachineCode };
            }

            var saved = CheckSaved(licenseFile);
            if (!saved.Ok) saved.Message = "保存后复验失败：" + saved.Message;
            return saved;
        }

        public static LicenseCheck ActivateOnline(string licenseFile, string code)
        {
            return ActivateOnline(licenseFile, code, null);
        }

        /// <summary>
        /// When endpointOverride is non-empty it replaces the server address embedded in the code,
        /// and it still goes through NormalizeServerUrl.
        /// </summary>
        public static LicenseCheck ActivateOnline(string licenseFile, string code, string endpointOverride)
        {
            var result = new LicenseCheck();
            string machine;
            try { machine = LicenseMachine.GetMachineCode(); result.MachineCode = machine; }
            catch (Exception ex) { result.Reason = "machine-error"; result.Message = ex.Message; return result; }

            // The local check runs before any network call, so a code that fails verification for
            // this machine never reaches the server.
            var check = LicenseVerifier.CheckCode(code, machine);
            if (!check.Ok) return check;
            // Codes signed without a server address carry Header instead of HeaderV2 and cannot be
            // activated online; both the header and the address are required.
            if (!string.Equals(check.CodeHeader, LicenseConst.HeaderV2, StringComparison.Ordinal) || string.IsNullOrEmpty(check.ServerUrl))
            {
                result.Reason = "legacy-code";
                result.Message = "这个激活码是旧版离线码，不能用于在线一次性激活。\r\n请联系卖家重新生成新版激活码。";
                return result;
            }

            string baseUrl = string.IsNullOrEmpty(endpointOverride) ? check.ServerUrl : endpointOverride;
            // NormalizeServerUrl returns null for an address it rejects, and LicenseSigner uses
            // the same method, so both sides apply one rule.
            baseUrl = LicenseVerifier.NormalizeServerUrl(baseUrl);
            if (baseUrl == null)
            {
                result.Reason = "server-url";
                result.Message = "激活码里的激活服务器地址无效，请联系卖家重新发码。";
                return result;
            }

            // Writability is tested before contacting the server because the server marks the code
            // as used. A save failure after that point would use up the code with nothing saved,
            // which is the case the note on the final save error describes.
            try
            {
                string probe = licenseFile + ".write-test";
                File.WriteAllText(probe, "ok", Encoding.UTF8);
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                result.Reason = "save-error";
                result.Message = "工具文件夹不可写，无法保存授权文件：" + ex.Message + "\r\n请把工具解压到桌面或文档等可写目录后重试。";
                return result;
            }

            // OR-ing adds TLS 1.2 without removing protocols already enabled, and a runtime that
            // rejects the flag is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            try
            {
                // The body is a JSON object with code and machine, and both timeouts are 15
                // seconds.
                var request = (HttpWebRequest)WebRequest.Create(baseUrl + "/api/activate");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json";
                request.UserAgent = "ICHotTool/1.0";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.KeepAlive = false;
                var requestBody = new Dictionary<string, object>();
                requestBody["code"] = check.RawCode;
                requestBody["machine"] = machine;
                var serializer = new JavaScriptSerializer();
                string bodyText = serializer.Serialize(requestBody);
                byte[] bodyBytes = Encoding.UTF8.GetBytes(bodyText);
                request.ContentLength = bodyBytes.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                string responseText = "";
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseText = reader.ReadToEnd();
                    }
                }
                catch (WebException webEx)
                {
                    if (webEx.Response != null)
                    {
                        try
                        {
                            using (var errResponse = (HttpWebResponse)webEx.Response)
                            using (var reader = new StreamReader(errResponse.GetResponseStream(), Encoding.UTF8))
                            {
                                responseText = reader.ReadToEnd();
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        result.Reason = "server-unreachable";
                        result.Message = "无法连接激活服务器，请检查网络后重试。\r\n激活需要联网；如果服务器暂时不可用，请联系卖家。";
                        return result;
                    }
                }

                // A body that is not a JSON object leaves serverObj null, so ok stays false and
                // the result is server-rejected.
                Dictionary<string, object> serverObj = null;
                try
                {
                    serverObj = serializer.DeserializeObject(responseText) as Dictionary<string, object>;
                }
                catch { }

                bool ok = false;
                string serverMessage = "";
                string serverReason = "";
                if (serverObj != null)
                {
                    // Convert.ToBoolean accepts a JSON true or a "true" string, and anything it
                    // cannot convert keeps ok false. For example, {"ok":false,"reason":"used"}
                    // yields Reason "used" with the default message.
                    try { if (serverObj.ContainsKey("ok")) ok = Convert.ToBoolean(serverObj["ok"]); } catch { }
                    if (serverObj.ContainsKey("message") && serverObj["message"] != null) serverMessage = Convert.ToString(serverObj["message"]);
                    if (serverObj.ContainsKey("reason") && serverObj["reason"] != null) serverReason = Convert.ToString(serverObj["reason"]);
                }

                if (!ok)
                {
                    result.Reason = serverReason.Length > 0 ? serverReason : "server-rejected";
                    result.Message = serverMessage.Length > 0 ? serverMessage : "激活服务器拒绝了该激活码。";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Reason = "server-error";
                result.Message = "联网激活失败：" + ex.Message;
                return result;
            }

            var saved = SaveActivatedCode(licenseFile, check);
            // Only a save-error gets the extra note, because at this point the server has already
            // accepted and marked the code.
            if (!saved.Ok && saved.Reason == "save-error")
                saved.Message = saved.Message + "\r\n注意：激活码已在服务器标记为已使用，但本地保存失败；请联系卖家处理。";
            return saved;
        }
    }
}
