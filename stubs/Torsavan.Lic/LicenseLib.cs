// Stand-in for the maker's licence check, a licence server that is not here: it always refuses.
// It says so on the console and opens no window; nothing makes it accept.
using System;

namespace Torsavan.Lic
{
    public static class LicenseLib
    {
        public static bool CheckLicense(string userName, string userKey, string appName, string appVersion, string appDescription,
            string appCompany, string appRegisterLicense, string appWebsite, string appHomepage, bool displayRegistrationWindow, bool silent)
        {
            Console.WriteLine("{0} {1}: the licence is not valid (the licence check here always refuses).", appName, appVersion);
            return false;
        }
    }
}
