/*
 * Authenticates requests with a bearer token that is a data-protected JSON payload holding a
 * machine name and client secret. The handler unprotects and deserializes the token, requires an
 * X-Version header, then looks up a print client matching both values. On success it builds a
 * principal whose claims are the client id, machine name and version. Each failed check returns a
 * failure with a short message.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    public class PrintHubAuthHandler<TKey> : AuthenticationHandler<PrintHubAuthenticationSchemeOptions>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Tokens must have been protected under this same purpose string, or Unprotect throws.
        /// </summary>
        public const string DataProtectionPurpose = "PrintHubAuthHandler";
        private readonly IPrintingDbContext<TKey> db;
        private readonly IDataProtector protector;

        public PrintHubAuthHandler(IOptionsMonitor<PrintHubAuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IPrintingDbContext<TKey> db, IDataProtectionProvider dataProtectionProvider, ISystemClock clock) : base(options, logger, encoder, clock)
        {
            this.db = db;
            this.protector = dataProtectionProvider.CreateProtector(DataProtectionPurpose);
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey("Authorization"))
                return AuthenticateResult.Fail("Header Not Found.");

            string authorizationHeader = Request.Headers["Authorization"];

            // Splitting on single spaces means only the first two parts are read; "Bearer  abc"
            // yields an empty token that later fails to unprotect.
            var authorizationParts = authorizationHeader?.Split(' ');
            if (authorizationParts is null || authorizationParts.Length < 2)
                return AuthenticateResult.Fail("Bearer Authorization Required");

            string scheme = authorizationParts[0];
            // Comparison ignores case, so "bearer" is accepted.
            if (string.IsNullOrWhiteSpace(scheme) || !string.Equals("Bearer", scheme, StringComparison.InvariantCultureIgnoreCase))
                return AuthenticateResult.Fail("Bearer Authorization Required");

            string encryptedToken = authorizationParts[1];

            TokenContents tokenContents;
            try
            {
                // Tampered or malformed tokens throw here, and bad JSON throws in Deserialize; the
                // catch turns either into a failure carrying the exception message.
                var tokenJson = protector.Unprotect(encryptedToken);


                tokenContents = JsonSerializer.Deserialize<TokenContents>(tokenJson)!;
            }
            catch (Exception ex)
            {
                return AuthenticateResult.Fail(ex.Message);
            }

            // Deserialize returns null for the JSON literal null, so the earlier null-forgiving
            // operator does not guarantee a value.
            if (tokenContents is null)
                return AuthenticateResult.Fail("Invalid Token");

            // A missing header casts to null; repeated headers join with commas.
            var version = (string)Request.Headers["X-Version"];

            if (string.IsNullOrWhiteSpace(version))
                return AuthenticateResult.Fail("Version Header Required");

            // The machine name and secret must both match one row; if several match, the first is
            // used.
            var client = await db.PrintClient.Where(a => a.MachineName == tokenContents.MachineName && a.ClientSecret == tokenContents.ClientSecret).FirstOrDefaultAsync();

            if (client is null)
                return AuthenticateResult.Fail("Invalid Client Secret");

            var claims = new[] {
                new Claim(ClaimTypes.NameIdentifier, client.IDPrintClient.ToString()??""),
                new Claim(ClaimTypes.Name, client.MachineName??throw new InvalidOperationException("MachineName is null")),
                new Claim(ClaimTypes.Version, version)
                };
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name)), Scheme.Name));
        }


    }
}
