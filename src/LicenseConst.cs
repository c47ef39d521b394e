/*
 * Shared constants for the license code format. Header marks codes signed without a server address
 * and HeaderV2 marks codes that carry one. PublicModulus and PublicExponent hold an RSA public key
 * as encoded text.
 */
namespace ICNetHotTool
{
    public static class LicenseConst
    {
        public const string Header = "ICH1";
        public const string HeaderV2 = "ICH2";
        public const string ProductName = "IC网热卖自动化工具";
        public const string ContactWechat = "13900000000";
        public const string DeviceSalt = "DEVICE-SALT-PLACEHOLDER|";
        public const string PublicModulus = "oXNK9r5Tu8e_5Kh6Dz-VVwK6u3F7JnsftAIcuI82fcjEz8adRhZiJ1CAywXVtycHlzUuQC_D-ur3smlOzNpr7zpzNrLEnZSOEd_pPHga6R6zH4dyF1Ktemc7PmBGpV8v1OLRpsB5HVBQKIO1OrA_qKXrTNQlV4HjER-rSs8fzh-FiKmLuXAUke3JbZbmyi8qvi0jk1_wYdd-uufCxuFQfc4sW9pyHAN0M--TBYPBVSOzXu9ZWi-2tZiYAKCARwJt4Yn7_84bunl_GTuHc_oYtdcswj7edyz8DfSAUnKmJKETjzs9aQ-fYR3l7BaECoqkUAoWziILV8dcdw0sseRYEw";
        public const string PublicExponent = "AQAB";
    }
}
