/*
 * Sends an activation code to the activation server through RDG.authorize and turns the reply into
 * an empty string on success or a message to show the user. On success it stores the user's name,
 * role and id in configCommon and calls License.authorizeAll(true). On every failure path it
 * overwrites those three settings with "Unauthorized" before returning the message.
 */
using System;
using configNameSpace;
using BelsaVia.Network;

namespace ZenmeNix {
    public class Authorize {
        public string process(string authCode) {
            RDGResponse response = RDG.authorize(authCode);
            if (response is null) {
                response = new RDGResponse();
                // A null reply is replaced by a new response carrying a connectivity message, so
                // the shared reset below can return it like any other failure.
                response.message = Environment.NewLine + "No response from activation server." + Environment.NewLine + Environment.NewLine + "This implies the installer can’t talk to the authorization website." + Environment.NewLine + Environment.NewLine + "There may be some sort of firewall in place that would prevent outgoing requests to  https://portal.example" + Environment.NewLine + Environment.NewLine + "Please verify that you can access https://portal.example from your web browser and check with your IT department" + Environment.NewLine + Environment.NewLine + "Please try again or contact technical services.";
            } else if (response.success) {
                configCommon.userName = response.firstName + " " + response.lastName;
                configCommon.userRole = response.role;
                configCommon.userId = response.uuid;
                // the user id is read back to confirm the registry was written
                if (configCommon.userId == response.uuid) {
                    License.authorizeAll(true);
                    return "";
                }
                // A mismatched read-back turns a successful reply into a failure, so it falls
                // through to the reset with this message.
                response.message = Environment.NewLine + "Registry could not be updated." + Environment.NewLine + "Do you have permissions to update the registry?";
            }
            // Reached on a null reply, an unsuccessful reply (whose own message is returned), or a
            // failed read-back.
            configCommon.userName = "Unauthorized";
            configCommon.userRole = "Unauthorized";
            configCommon.userId = "Unauthorized";
            return response.message;
        }
    }
}
