/*
 * Decides whether the plug-in may run by driving an oShafer instance through init, license status
 * and credential calls, asking a server for a license when the status is not validated, and
 * finally requiring feature "RP001" to report status 1. If the first pass leaves a status of zero
 * or less and NSLTestInternetConnection returns a negative value, it ends the session, moves its
 * folder and log under common application data, reads a username and password through the native
 * DoSomething call, and runs the same sequence again. Results pass between methods through shared
 * fields rather than return values, and each step's outcome is appended to the current log file.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZenteVel.RevitPlugin
{
    // LicenceManager
    // Designed as a singleton.
    // To check for valid licence use:
    // bool licenced = LicenceManager.Instance.isLicensed();

    class LicenceManager
    {
        private LicenceManager() {}

        #region Singleton.
        /// <summary>
        /// Built eagerly by the static initializer, the first time the class is used.
        /// </summary>
        private static LicenceManager s_LicenceManager = new LicenceManager();

        internal static LicenceManager Instance
        {
            get { return s_LicenceManager; }
        }
        #endregion

        // Get this once from Nalpeiron and put it here...
        private string LicenseCode = "YOUR_LICENSE_CODE";
        private Shafer oShafer = new Shafer();
        private int CustomerID = 0;
        private int ProductID = 0;
        private UInt32 SecurityConstantX = 0;
        private UInt32 SecurityConstantY = 0;
        private UInt32 SecurityConstantZ = 0;
        /// <summary>
        /// ShaferError holds the last return code, where the code treats negative values as
        /// failure. LicenseStatus holds the last status, where zero or less means not licensed and
        /// -2 is logged as a back-dated clock.
        /// </summary>
        private int ShaferError;
        private int LicenseStatus;
        private string Username = "YOUR_USERNAME";
        private string Password = "YOUR_PASSWORD";
        /// <summary>
        /// Default license and log locations under the user's roaming application data. The offline
        /// fallback in isLicensed replaces both.
        /// </summary>
        private string strLicenceFileDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Nalpeiron";
        private string strLogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Nalpeiron\\log.txt";

        /// <summary>
        ///  Below is the call to the native code that breakes/descrambles the data in the ini file seng on UED
        /// </summary>

        [DllImport("Native.dll"
          , CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall
          , CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool DoSomething(
                string inputStuff
              , out IntPtr result1, out IntPtr result2);

        public bool isLicensed()
        {
            // if the directory doesn't exist then make one
            if (!Directory.Exists(strLicenceFileDir))
            {
                // The folder must exist before the log is deleted and appended to, because
                // File.Delete and AppendAllText throw for a missing directory; File.Delete does
                // not throw when the file itself is absent.
                Directory.CreateDirectory(strLicenceFileDir);
            }
            // clear the log 
            File.Delete(strLogFilePath);

            // Check licence...
            ShaferExample_Load();
            // Because && short-circuits, the connection test runs only when the first pass gave no
            // positive status. The fallback runs only when that test returns a negative value.
            if (LicenseStatus <= 0 && oShafer.NSLTestInternetConnection() < 0)
            {
                // Not licensed and offline, so try again using the credentials from the ini file...
                oShafer.ApplicationEndNSL();
                // These paths must change before GetCredentials, which reads Zentevel.ini from
                // strLicenceFileDir, and before the second load, which passes the same folder to
                // init.
                strLicenceFileDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ZenteVel";
                strLogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ZenteVel\\log1.txt";
                // read the ini from UED first
                if (!GetCredentials())
                {
                    // Without credentials from the ini file, the method returns false and skips
                    // the second load.
                    return false;
                }
                // The second pass sends the credentials just read through SetCredentials.
                ShaferExample_Load();
            }

            // following licence status value are to be considered enough to start Zentevel
            if (LicenseStatus <= 0)
                return false;

            int fStatus = 0;
            string FeatureID = "RP001";
            // This runs only when LicenseStatus is positive. Only a feature status of 1 passes,
            // and the status name is logged either way.
            oShafer.GetFeatureStatus(FeatureID, ref fStatus);            
            Shafer.FEATSTATUS featureStatus = (Shafer.FEATSTATUS)fStatus;
            File.AppendAllText(strLogFilePath, "Feature status " + FeatureID + ": " + featureStatus.ToString() + Environment.NewLine);

            return (fStatus == 1); // FEATSTATUS.FEAT_OKAY = 1   
        }

        /// <summary>
        /// Each early return leaves LicenseStatus at whatever value it held before the call, which
        /// isLicensed then tests.
        /// </summary>
        private void ShaferExample_Load()
        {
            // Re-compile the solution with Platform set to x64 in Properties>Build
            bool asDLLImportError = false;

            // Check the ShaferFilechck.dll is existed or not.
            if (!File.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ShaferFilechck.dll"))
            {
                // The check looks for the DLL in the same folder as this assembly.
                File.AppendAllText(strLogFilePath, "ShaferFilechck.dll is missing" + Environment.NewLine);
                return;
            }
            // Passes the ids, security constants and license folder. The wrapper sets
            // asDLLImportError on a bad image load.
            ShaferError = oShafer.init(CustomerID, ProductID, SecurityConstantX, SecurityConstantY, SecurityConstantZ, strLicenceFileDir, ref asDLLImportError);
            if (asDLLImportError)
            {
                File.AppendAllText(strLogFilePath, "oShafer.init: BadImage, Running x64 ShaferFilechck.dll on x86 system." + Environment.NewLine);
                return;
            }
            if (ShaferError < 0)
            {
                // -1112 gets its own log message; any other negative code is logged with its
                // number.
                if (ShaferError == -1112)
                {
                    File.AppendAllText(strLogFilePath, "oShafer.init: ShaferFilechck.dll Library failed validation." + Environment.NewLine);
                    return;
                }
                else
                {
                    File.AppendAllText(strLogFilePath, "oShafer.init: ShaferFilechck.dll Library init failed with error: " + ShaferError.ToString() + Environment.NewLine);
                    return;
                }
            }

            // Check status of license file if exists
            ShaferError = oShafer.GetLicenseStatus(ref LicenseStatus);
            if (ShaferError < 0)
            {
                File.AppendAllText(strLogFilePath, "oShafer.GetLicenseStatus error: " + ShaferError.ToString() + Environment.NewLine);
                return;
            }
            // Status -2 is logged as back-dated and stops the load with that status kept.
            if (LicenseStatus == -2)
            {
                File.AppendAllText(strLogFilePath, "oShafer.GetLicenseStatus: computer has been back-dated." + Environment.NewLine);
                return;
            }
            //set OUR username and passowrd

            ShaferError = oShafer.SetCredentials(Username, Password, null, 0, IntPtr.Zero);

            //Get license status
            ShaferError = oShafer.GetLicenseStatus(ref LicenseStatus);

            //Check credentials
            ShaferError = oShafer.CheckCredentials();

            // The return codes of SetCredentials, the status read and CheckCredentials before this
            // are each overwritten. Only this status read decides what follows.
            ShaferError = oShafer.GetLicenseStatus(ref LicenseStatus);

            // A status of zero or less asks the server and fails when offline. A positive status
            // other than LS_VALIDATED also asks the server, but keeps the current stored status
            // when offline.
            if (LicenseStatus <= 0)
            {
                LicenseStatus = GetLicenseFromServer(false);
            }
            else if (LicenseStatus != (Int32)Shafer.LicenseStatus.LS_VALIDATED)
            {
                LicenseStatus = GetLicenseFromServer(true);
            }

            //Display license status
            Shafer.LicenseStatus Status = (Shafer.LicenseStatus)LicenseStatus;
            File.AppendAllText(strLogFilePath, "Licence status: " + Status.ToString() + Environment.NewLine);
        }
        /// <summary>
        /// Returns 0 on every failure that is logged. Otherwise it returns the status read after
        /// the request, or the stored status when offline and ContinueIfOffline is set; that
        /// offline value is returned even when it is zero or less.
        /// </summary>
        private int GetLicenseFromServer(bool ContinueIfOffline)
        {
            string strAdditionalFail = "";
            int status = 0;

            ShaferError = oShafer.NSLTestInternetConnection();

            if (ShaferError < 0)
            {
                if (ContinueIfOffline)
                {
                    ShaferError = oShafer.GetLicenseStatus(ref status);
                    if (ShaferError < 0)
                    {
                        File.AppendAllText(strLogFilePath, "ContinueIfOffline, GetLicenseStatus fails with error " + ShaferError.ToString() + Environment.NewLine);
                        return 0;
                    }
                }
                else
                {
                    File.AppendAllText(strLogFilePath, "No internet connection available." + Environment.NewLine);
                    return 0;
                }
            }
            else
            {
                // Requests a license with LicenseCode, then rereads the status and accepts only
                // positive values.
                ShaferError = oShafer.GetLicense(LicenseCode, strAdditionalFail);

                if (ShaferError < 0)
                {
                    File.AppendAllText(strLogFilePath, "GetLicense fails with error " + ShaferError.ToString() + Environment.NewLine);
                    return 0;
                }
                ShaferError = oShafer.GetLicenseStatus(ref status);

                if (ShaferError < 0)
                {
                    File.AppendAllText(strLogFilePath, "GetLicenseStatus fails with error " + ShaferError.ToString() + Environment.NewLine);
                    return 0;
                }
                if (status <= 0)
                {
                    Shafer.LicenseStatus Status = (Shafer.LicenseStatus)status;
                    File.AppendAllText(strLogFilePath, "License status failure: " + Status.ToString() + Environment.NewLine);
                    return 0;
                }
            }
            return status;
        }

        // Get the credentials from the ini on UED
        private bool GetCredentials()
        {
            // get the path and file name
            String filename = strLicenceFileDir + "\\Zentevel.ini";

            // The native call returns two BSTR pointers. Each is copied into a managed string and
            // then released with FreeBSTR. A null username or password, or a false return, yields
            // false; if only the password is null, Username has already been replaced.
            IntPtr uname, pword;
            if (DoSomething(filename, out uname, out pword))
            {
                if (uname != IntPtr.Zero)
                {
                    Username = Marshal.PtrToStringBSTR(uname);
                    Marshal.FreeBSTR(uname);
                }
                else
                {
                    return false;
                }

                if (pword != IntPtr.Zero)
                {
                    Password = Marshal.PtrToStringBSTR(pword);
                    Marshal.FreeBSTR(pword);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
