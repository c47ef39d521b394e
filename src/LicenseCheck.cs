/*
 * Result of a licence check or activation. Ok is true only for a code that passed every check;
 * otherwise Reason holds a short key and Message the text shown to the user.
 */
using System;

namespace ICNetHotTool
{
    public class LicenseCheck
    {
        public bool Ok;
        public string Reason = "";
        public string Message = "";
        public string MachineCode = "";
        public string PlanName = "";
        public string LicenseId = "";
        public bool Permanent;
        public DateTime ExpiresLocal;
        public long SecondsRemaining;
        public string RawCode = "";
        public string CodeHeader = "";
        public string ServerUrl;
    }
}
