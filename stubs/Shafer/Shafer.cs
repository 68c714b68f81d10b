// Stand-in for the licence library's wrapper class. The library and its licence server can't be had
// here, so this stand-in always refuses: no licence status above zero and never feature status 1.
using System;

public class Shafer
{
    public enum LicenseStatus
    {
        LS_BACKDATED = -2,
        LS_REFUSED = -1,
        LS_NOT_LICENSED = 0,
        LS_VALIDATED = 1
    }

    public enum FEATSTATUS
    {
        FEAT_DENIED = -1,
        FEAT_UNKNOWN = 0,
        FEAT_OKAY = 1
    }

    private const int REFUSED = -1;

    public int init(int customerId, int productId, uint securityX, uint securityY, uint securityZ, string licenceFileDir, ref bool dllImportError)
    {
        dllImportError = false;
        return REFUSED;
    }

    public int GetLicenseStatus(ref int status)
    {
        status = (int)LicenseStatus.LS_NOT_LICENSED;
        return 0;
    }

    public int SetCredentials(string username, string password, string domain, int flags, IntPtr reserved)
    {
        return REFUSED;
    }

    public int CheckCredentials()
    {
        return REFUSED;
    }

    public int NSLTestInternetConnection()
    {
        return 0;
    }

    public int ApplicationEndNSL()
    {
        return 0;
    }

    public int GetFeatureStatus(string featureId, ref int status)
    {
        status = (int)FEATSTATUS.FEAT_DENIED;
        return REFUSED;
    }

    public int GetLicense(string licenseCode, string additionalFail)
    {
        return REFUSED;
    }
}
