/*
 * Licence core: codes are signed with a key generated here, never with the product's key, so every
 * such code must be refused by CheckCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ICNetHotTool;
using Xunit;

namespace ICNetHotTool.Tests
{
    public class LicenseTests
    {
        private static LicenseSigner TestSigner(out RSAParameters key)
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.PersistKeyInCsp = false;
                key = rsa.ExportParameters(true);
            }
            var jwk = new Dictionary<string, object>
            {
                { "n", LicenseBase64.Encode(key.Modulus) }, { "e", LicenseBase64.Encode(key.Exponent) },
                { "d", LicenseBase64.Encode(key.D) }, { "p", LicenseBase64.Encode(key.P) },
                { "q", LicenseBase64.Encode(key.Q) }, { "dp", LicenseBase64.Encode(key.DP) },
                { "dq", LicenseBase64.Encode(key.DQ) }, { "qi", LicenseBase64.Encode(key.InverseQ) },
            };
            string file = Path.GetTempFileName();
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(jwk));
            return new LicenseSigner(file);
        }

        private static Dictionary<string, object> Payload(string code)
        {
            string json = Encoding.UTF8.GetString(LicenseBase64.Decode(code.Split('.')[1]));
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }

        [Fact]
        public void SignerWritesTheDocumentedFormatAndRules()
        {
            RSAParameters key;
            LicenseSigner signer = TestSigner(out key);

            string offline = signer.CreateCode("AAAA-BBBB-CCCC-DDDD", "月卡", 100, 200, "r1");
            string[] parts = offline.Split('.');
            Assert.Equal(3, parts.Length);
            Assert.Equal(LicenseConst.Header, parts[0]);
            var p = Payload(offline);
            Assert.Equal(new[] { "v", "m", "t", "i", "e", "r" }, new List<string>(p.Keys).ToArray());
            Assert.Equal("AAAA-BBBB-CCCC-DDDD", p["m"]);
            Assert.Equal(200, Convert.ToInt64(p["e"]));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent });
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]), new SHA256Managed(), LicenseBase64.Decode(parts[2])));
            }

            string online = signer.CreateCode("M", "永久", 100, 0, "r2", " https://lic.example.com/ ");
            Assert.StartsWith(LicenseConst.HeaderV2 + ".", online);
            Assert.Equal("https://lic.example.com", Payload(online)["u"]);

            Assert.Throws<ArgumentException>(() => signer.CreateCode("M", "月卡", 100, 100, "r3"));
            Assert.Throws<ArgumentException>(() => signer.CreateCode("M", "月卡", 100, 200, "r4", "http://lic.example.com"));
        }

        [Fact]
        public void CheckCodeRefusesForeignTamperedAndMalformedCodes()
        {
            RSAParameters key;
            string machine = LicenseMachine.GetMachineCode();
            string foreign = TestSigner(out key).CreateCode(machine, "永久", 100, 0, "r1", "https://lic.example.com");

            Assert.Equal("signature", LicenseVerifier.CheckCode(foreign, machine).Reason);
            Assert.Equal("header", LicenseVerifier.CheckCode("ICH9" + foreign.Substring(4), machine).Reason);
            Assert.Equal("format", LicenseVerifier.CheckCode("ICH2.abc", machine).Reason);
            Assert.Equal("format", LicenseVerifier.CheckCode("ICH2.%%.!!", machine).Reason);
            LicenseCheck empty = LicenseVerifier.CheckCode("  ", machine);
            Assert.Equal("empty", empty.Reason);
            Assert.False(empty.Ok);
            Assert.NotEmpty(empty.Message);

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            Assert.Equal("signature", LicenseStore.ActivateOnline(file, foreign).Reason);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void CheckSavedWithoutFileGivesNoLicenseAndTheMachineCode()
        {
            LicenseCheck check = LicenseStore.CheckSaved(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat"));
            Assert.False(check.Ok);
            Assert.Equal("no-license", check.Reason);
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", check.MachineCode);
            Assert.Equal(LicenseMachine.GetMachineCode(), check.MachineCode);
        }

        [Theory]
        [InlineData(" https://lic.example.com/ ", "https://lic.example.com")]
        [InlineData("https://lic.example.com:8443/base//", "https://lic.example.com:8443/base")]
        [InlineData("http://lic.example.com", null)]
        [InlineData("lic.example.com", null)]
        [InlineData("/api", null)]
        [InlineData("", null)]
        [InlineData(null, null)]
        public void NormalizeServerUrlAcceptsOnlyHttps(string url, string expected)
        {
            Assert.Equal(expected, LicenseVerifier.NormalizeServerUrl(url));
        }

        [Fact]
        public void DaysLeftCountsWholeDays()
        {
            Assert.Equal(0, LicenseVerifier.DaysLeft(-5));
            Assert.Equal(0, LicenseVerifier.DaysLeft(86399));
            Assert.Equal(2, LicenseVerifier.DaysLeft(2 * 86400 + 10));
        }
    }
}
