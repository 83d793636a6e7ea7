using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;

using Newtonsoft.Json;

using configNameSpace;

namespace BelsaVia.Network
{
    public class products
    {
        public bool   valid   { get; set; }
        public string product { get; set; }
    }

    public class LicenseResponse
    {
        public bool          valid    { get; set; }
        public string        user     { get; set; }
        public string        market   { get; set; }
        public List<products> products { get; set; }
    }

    public static class License
    {
        public static LicenseResponse resp            { get; set; }
        public static bool            isHAValid       { get; set; } = false;
        public static bool            isCAAValid      { get; set; } = false;
        public static bool            isVListValid    { get; set; } = false;
        public static bool            isVikingAmerica { get; set; } = false;
        public static bool            isZenvizoEMEA    { get; set; } = false;
        public static bool            isOffline       { get; set; } = false;
        public static bool            licenseCheckWasDone { get; set; } = false;

        public static void authorizeAll(bool forceLicenseCheck = false)
        {
            // Skip expensive license check if already done (unless forced)
            if (!forceLicenseCheck && licenseCheckWasDone)
            {
                return;
            }

            isVListValid = isCAAValid = isHAValid = false;
            if (configCommon.userId is "")
            {
                return;
            }
            var jsonResponse = http.get(configCommon.LicenseURL + "bulk/" + configCommon.userId);
            if (string.IsNullOrEmpty(jsonResponse))
            {
                isOffline = true;
                try
                {
                    if (authorizeOffline().GetAwaiter().GetResult())
                    {
                        licenseCheckWasDone = true;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.BelsaVia, "authorize: Offline authorization failed with exception: " + ex.Message, false);
                    return;
                }
                log.fatal(log.eApp.BelsaVia, "authorize: No response from the licensing server", false);
                return;
            }

            // Mark license check as complete on successful response
            licenseCheckWasDone = true;

            resp = JsonConvert.DeserializeObject<LicenseResponse>(jsonResponse);
            if(resp is null)
            {
                log.fatal(log.eApp.BelsaVia, "authorize: DeserializeObject is empty.", false);
                return;
            }
            if (!resp.valid) return;

            foreach (var p in resp.products)
            {
                switch (p.product)
                {
                    case "ha":
                        isHAValid = p.valid;
                        break;
                    case "caa":
                        isCAAValid = p.valid;
                        break;
                    case "jaltator":
                        isVListValid = p.valid;
                        break;
                }
            }

            var market = resp.market;
            isVikingAmerica = market.ToUpper().Contains("AMERICA");
            isZenvizoEMEA    = market.ToUpper().Contains("EMEA");
            log.info(log.eApp.BelsaVia,
                                 "Authorized HA:"  + (isHAValid    ? "Y " : "N ")
                                                   + " CAA:"  + (isCAAValid   ? "Y " : "N ")
                                                   + " JALTATOR:"  + (isVListValid ? "Y " : "N "));
        }

        private static string normalizeJwt(string jwt)
        {
            if (string.IsNullOrWhiteSpace(jwt))
            {
                return null;
            }

            jwt = jwt.Trim();

            // Remove common wrappers and accidental whitespace/newlines
            if (jwt.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                jwt = jwt.Substring("Bearer ".Length).Trim();
            }

            if ((jwt.StartsWith("\"") && jwt.EndsWith("\"")) ||
                (jwt.StartsWith("'") && jwt.EndsWith("'")))
            {
                jwt = jwt.Substring(1, jwt.Length - 2);
            }

            // Remove whitespace/newline characters (common when copying)
            var chars = new char[jwt.Length];
            var idx   = 0;
            foreach (var c in jwt)
            {
                if (!char.IsWhiteSpace(c))
                {
                    chars[idx++] = c;
                }
            }
            if (idx == 0)
            {
                return null;
            }

            return new string(chars, 0, idx);
        }

        private static bool tryValidateJwtFormat(string jwt, out string error)
        {
            error = null;

            var segments = jwt.Split('.');
            if (segments.Length != 3)
            {
                error = "Offline license JWT format invalid: expected 3 dot-separated segments.";
                return false;
            }

            // Header/payload must be valid base64url (signature is raw bytes, not base64url).
            try
            {
                Base64UrlEncoder.DecodeBytes(segments[0]);
                Base64UrlEncoder.DecodeBytes(segments[1]);
            }
            catch (Exception ex)
            {
                error = "Offline license JWT format invalid: " + ex.Message;
                return false;
            }

            return true;
        }

        internal static async Task<bool> authorizeOffline()
        {
            // Personal License Key
            var jwt = Environment.GetEnvironmentVariable("VIKING_OFFLINE_LICENSE");
            jwt     = normalizeJwt(jwt);

            if (string.IsNullOrEmpty(jwt))
            {
                return false;
            }

            if (!tryValidateJwtFormat(jwt, out var formatError))
            {
                log.fatal(log.eApp.BelsaVia, formatError, false);
                return false;
            }
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString("<RSAKeyValue>\r\n                                            <Modulus>7G97Mb8V/y9yDNFTJEnCqQwoj9u4HLAXBqNX8U24+m9GZAhWukw40Z1C68sNrYsWQ65iI/Vp1Uowu+f7QGNTFZzOz4cEwm4E9XwLi4y8jjKDaLqrR/HifbpBTQwSZ6/xtGq+/Cqst6jPwdKcHGak1lUBYIemfgDzyKbGiTlzdYGmAXX622awW1YoHcbgx7WJLphqhxaHpNBusepMlEkmif9hLTBBuYJpucFRRXfmA7cfL7lqV5iDfko9zzNUHyxvQb7C3VgqLPLuKGC/y+G7vAVizqm+aQspEpZCov30tIqG6+RfcD+md89xqHiqWi0ZQBJ5fpEuFWBpmEJddtF0Y5QZRn8ldI1SQ1xKybrHQNTwzSfegw4X8y7F2kVYjVt6qDkoUT3u9t6xgHLl2AcSQ0s/EuraV+xEW/RxZoWYvl2eauSRbzWHYlfS1kHVDNiZ0qAquBs21l0/p+YkMbUFmmy3uRtG8lL+aNRYWdPx7Mde4WCChM++8EXwqDSoQWO/8BbtWxejlTNAWHONUEGOfblgw2UMxqEKXnL5o8sw6Guz23qfQ6Hr5DX1ulH3jpXOIaSwS51quK8u6PXavTyLOI43o0cCQ0egqPabU+OuTyLNV6IsN8GSL1kXn/Rtc4zasi1C8gvDOir1yZo+xAeKgVwJsnh5WaGGvB5Qhrdj+T0=</Modulus>\r\n                                            <Exponent>AQAB</Exponent>\r\n                                        </RSAKeyValue>");

            var tokenValidationParameters = new TokenValidationParameters
            {
                RequireExpirationTime    = true,

                ValidateIssuer           = true,
                ValidIssuer              = "https://licensing.vendor.example",

                ValidateAudience         = true,
                ValidAudience            = "com.viking.app",

                ValidateLifetime         = true,

                IssuerSigningKey         = new RsaSecurityKey(rsa),
                ValidateIssuerSigningKey = true,
                ValidAlgorithms          = new[] { "RS256" }
            };

            var handler = new JsonWebTokenHandler();
            try
            {
                var validationResult = await handler.ValidateTokenAsync(jwt, tokenValidationParameters);
                if (!validationResult.IsValid)
                {
                    log.fatal(log.eApp.BelsaVia, "Offline license JWT validation failed: " + validationResult.Exception?.Message, false);
                    return false;
                }
                var jwtToken = handler.ReadJsonWebToken(jwt);
                var uuid     = jwtToken.GetPayloadValue<string>("sub");
                if(uuid != configCommon.userId)
                {
                    log.fatal(log.eApp.BelsaVia, "Offline license is not valid for current user, "+uuid+" != "+configCommon.userId, false);
                    return false;
                }

                isVListValid = isCAAValid = isHAValid = false;
                var licensedProducts = jwtToken.GetPayloadValue<List<string>>("products");
                if (licensedProducts is not null)
                {
                    foreach (var product in licensedProducts)
                    {
                        switch (product)
                        {
                            case "ha":
                                isHAValid = true;
                                break;
                            case "caa":
                                isCAAValid = true;
                                break;
                            case "jaltator":
                                isVListValid = true;
                                break;
                        }
                    }
                }
                isOffline = true;
                licenseCheckWasDone = true;
                log.info(log.eApp.BelsaVia,
                                     $"Offline Authorized HA:{(isHAValid    ? "Y " : "N ")} CAA:{(isCAAValid   ? "Y " : "N ")} JALTATOR:{(isVListValid ? "Y " : "N ")}");
                return true;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.BelsaVia, "Offline license validation failed: " + ex.Message, false);
                return false;
            }
        }
    }
}
