using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using BelsaVia.Network;
using configNameSpace;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;
using NetworkClient = BelsaVia.Network.Network;

namespace BelsaVia.Tests
{
    // The licence and registration checks with no server and no registry: every path refuses.
    public class LicenseTests
    {
        private const string OfflineVar = "VIKING_OFFLINE_LICENSE";

        [Fact]
        public void Without_a_registered_user_nothing_is_licensed_or_verified()
        {
            License.authorizeAll(true);

            Assert.False(License.isHAValid || License.isCAAValid || License.isVListValid);
            Assert.False(License.licenseCheckWasDone);
            Assert.Null(RDG.verify());
        }

        [Fact]
        public void A_licence_server_that_does_not_answer_gives_no_response()
        {
            Assert.Equal("", http.get(configCommon.LicenseURL + "bulk/someone"));
            Assert.Null(NetworkClient.post(configCommon.RDGURL + "verify", "{\"uuid\": \"someone\"}", out HttpStatusCode code));
            Assert.Null(RDG.authorize("code"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not-a-token")]
        [InlineData("a.b")]
        public void The_offline_licence_refuses_a_missing_or_malformed_token(string token)
        {
            Assert.False(withOfflineToken(token));
        }

        [Fact]
        public void The_offline_licence_refuses_a_token_not_signed_by_the_embedded_key()
        {
            using var rsa = RSA.Create(2048);
            string token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = "https://licensing.vendor.example",
                Audience = "com.viking.app",
                Expires = DateTime.UtcNow.AddHours(1),
                Subject = new ClaimsIdentity(new[] { new Claim("sub", configCommon.userId) }),
                Claims = new Dictionary<string, object> { { "products", new[] { "ha", "caa", "jaltator" } } },
                SigningCredentials = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256),
            });

            Assert.False(withOfflineToken("Bearer " + token));
            Assert.False(License.isHAValid || License.isCAAValid || License.isVListValid);
        }

        private static bool withOfflineToken(string token)
        {
            Environment.SetEnvironmentVariable(OfflineVar, token);
            try
            {
                return License.authorizeOffline().GetAwaiter().GetResult();
            }
            finally
            {
                Environment.SetEnvironmentVariable(OfflineVar, null);
            }
        }
    }
}
