/*
 * Decides at launch whether the program may run, returning false after telling the user why.
 * Machines whose name contains BUILD skip every check. Otherwise a user id of at least five
 * characters is required, then RDG.verify is consulted, and its outcome updates the stored user
 * name, role and verification time in configCommon.
 */
using ZenbeRel;
using BelsaVia.Network;
using configNameSpace;
using System;
using System.Windows.Forms;
namespace BelsaVia
{
    public static class startup
    {
        // check that all is good.
        public static bool check()
        {
            // no checks in test space
            if (Environment.MachineName.Contains("BUILD"))
            {
                return true;
            }

            if (configCommon.userId.Length < 5)
            {
                MsgBox.Show(res.Str("The registration information is missing. Please reinstall Viking.msi. "),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            RDGResponse? r = RDG.verify();
            // A null response is treated as no reply. The user may still continue if an earlier
            // check left a real name stored.
            if(r == null)
            {
                // no internet ok to proceed but not very pleasant
                if (configCommon.userName == "" || configCommon.userName == "Unauthorized")
                {
                    log.fatal(log.eApp.BelsaVia, "Authorization failed. No response to verification request. Check your internet connection, and then restart",true);
                    return false;
                }
                return true;
            }

            if (r.success) 
            {
                configCommon.userDateTime = DateTime.Now;
                configCommon.userName = r.firstName + " " + r.lastName;
                configCommon.userRole = r.role;
                return true;
            }
            else
            {
                // On rejection the stored name becomes "Unauthorized", so a later check that gets
                // no reply also fails on the offline path above.
                configCommon.userName = "Unauthorized";
                configCommon.userRole = "Unauthorized";
                configCommon.userDateTime = DateTime.MinValue;
                log.fatal(log.eApp.BelsaVia, "Authorization failed." + r.message, true);
                return false;
            }
        }
    }
}
