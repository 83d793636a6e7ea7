using System;
using System.Net;
using System.Net.Http;

using Newtonsoft.Json;

using configNameSpace;

namespace BelsaVia.Network
{
    using global::configNameSpace;
    using System;
    using System.Linq;
    public class RDGResponse
    {
        public bool   success   { get; set; }
        public string UID       { get; set; } = "";
        public string uuid      { get; set; } = "";
        public string firstName { get; set; } = "";
        public string lastName  { get; set; } = "";
        public string role      { get; set; } = "";
        public string message   { get; set; } = "";
        public string email     { get; set; } = "";
        public string company   { get; set; } = "";
    }


    public static class RDG
    {
        public static RDGResponse rdgResponse = new RDGResponse();

        public static RDGResponse authorize(string code)
        {
            var payload = "{\"code\": \"" + code + "\"}";
            var result = Network.post(configCommon.RDGURL + "authorize", payload, out var rdgCode);
            if (result is null)
            {
                return null;
            }

            if (rdgCode != HttpStatusCode.OK)
            { 
                return null;
            }
            rdgResponse = JsonConvert.DeserializeObject<RDGResponse>(result);
            return rdgResponse;
        }

        
        public static RDGResponse verify()
        {
            if (configCommon.userId == "")
            {
                log.fatal(log.eApp.BelsaVia, "verify: No user ID found in config when verifying user. User ID is required to verify. Please ensure that the installation process completed successfully and that the config file is correct.", false);
                return null;
            }

            // Personal license key mode: verify user locally (JWT signature + "sub" match)
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VIKING_OFFLINE_LICENSE")))
            {
                try
                {
                    if (License.authorizeOffline().GetAwaiter().GetResult())
                    {
                        // Synthesize a compatible RDGResponse for apps that continue to rely on the verify() API.
                        rdgResponse = new RDGResponse
                        {
                            success   = true,
                            uuid      = string.IsNullOrEmpty(configCommon.userId) ? "offline user" : configCommon.userId
                        };
                        log.info(log.eApp.BelsaVia, "verify: Offline authorization successful.");
                        return rdgResponse;
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.BelsaVia, "verify: Offline authorization failed with exception: " + ex.Message, false);
                }

                log.info(log.eApp.BelsaVia, "verify:  offline license is not valid, proceeding with online verification.");
            }

            var payload = "{\"uuid\": \"" + configCommon.userId + "\"}";
            var result  = Network.post(configCommon.RDGURL + "verify", payload, out var rdgCode);
            if (result is null)
            {
                log.fatal(log.eApp.BelsaVia, $"verify: No response from server when verifying user {configCommon.userId}", false);
                return null;
            }

            try
            {
                rdgResponse = JsonConvert.DeserializeObject<RDGResponse>(result);
            }
            catch (JsonException ex)
            {
                log.fatal(log.eApp.BelsaVia, $"verify: Failed to deserialize RDG response for user {configCommon.userId}. Exception: {ex.Message}", false);
                return null;
            }
            log.info(log.eApp.BelsaVia, $"verify: User {configCommon.userId} verification result: success={rdgResponse.success}, role={rdgResponse.role}");
            return rdgResponse;
        }
    }
}
