/*
 * Authenticates print clients and serves them their queued print jobs. GetToken checks a user's
 * credentials, including lockout and an authenticator code when two-factor is enabled. It then
 * creates or updates the PrintClient row for the machine, stores a fresh client secret and returns
 * a data-protected JSON token. DownloadPrintJob parses the queue id with TryParse, finds the job
 * only when its printer belongs to the machine named in the caller's Name claim, and streams it
 * back. Job details travel in response headers that CreatePrintJobRequest builds and
 * SetPrintJobHeaders writes before the stream is returned.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using Talrenia.Common;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    public partial class PrintControllerLogic<TKey, TUser> where TKey : struct, IEquatable<TKey> where TUser : IdentityUser
    {
        /// <summary>
        /// Print Client will call this at startup to log in to the server.
        /// or in the response to a Server requesting a machine connect.
        ///
        /// Starts communications so the client can ask for print jobs.
        /// </summary>
        public virtual async Task<TokenResult> GetToken(GetTokenData data, HttpContext context, CancellationToken cancellationToken)
        {
            // A blank user name, password or machine name is rejected before the user store is
            // queried.
            if (string.IsNullOrWhiteSpace(data.UserName) || string.IsNullOrWhiteSpace(data.Password) || string.IsNullOrWhiteSpace(data.MachineName))
            {
                return new TokenResult
                {
                    Success = false,
                    Message = "Missing Required Fields"
                };
            }


            TUser? user = await userManager.FindByNameAsync(data.UserName);
            if (user is null)
            {
                // An unknown user, a lockout, a wrong password and a failed two-factor check all
                // return this same message, so the caller cannot tell which check failed.
                return new TokenResult
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }

            // A locked-out user is refused before the password is checked, and this refusal does
            // not add to the failed-access count.
            if (await userManager.IsLockedOutAsync(user) == true)
            {
                return new TokenResult
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }

            bool hasPassword = await userManager.CheckPasswordAsync(user, data.Password);
            if (hasPassword == false)
            {
                // Counts the failure toward Identity's lockout threshold.
                await userManager.AccessFailedAsync(user);
                return new TokenResult
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }

            // With two-factor enabled, a blank code fails just as a wrong one does and also counts
            // as a failed access. Codes are checked with the authenticator token provider.
            if (await userManager.GetTwoFactorEnabledAsync(user) == true && (string.IsNullOrWhiteSpace(data.TwoFactorCode) == true || await userManager.VerifyTwoFactorTokenAsync(user,
            userManager.Options.Tokens.AuthenticatorTokenProvider, data.TwoFactorCode) == false))
            {
                await userManager.AccessFailedAsync(user);
                return new TokenResult
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }

            // Reached only after every check passes, so the failure count is cleared only on a
            // complete login.
            await userManager.ResetAccessFailedCountAsync(user);
            // Clients are keyed by machine name. A first login creates the row and sets AddUser,
            // while a later login only records ChangeUser.
            var client = await db.PrintClient.Where(a => a.MachineName == data.MachineName).FirstOrDefaultAsync();
            if (client is null)
            {
                client = db.PrintClient.New(a =>
                {
                    a.MachineName = data.MachineName;
                    a.AddUser = data.UserName;
                });
                db.PrintClient.Add(client);
            }
            else
            {
                client.ChangeUser = data.UserName;
            }
            // If the X-Version header is absent, Version is stored as null.
            string? version = context.Request.Headers["X-Version"];
            client.Version = version;
            client.LastConnection = DateTime.Now;
            // A new secret is generated and saved on every successful login, replacing the
            // previous one before the token that carries it is built.
            client.ClientSecret = Guid.NewGuid().ToString();
            await db.SaveChangesAsync();

            var token = new TokenContents()
            {
                MachineName = data.MachineName,
                ClientSecret = client.ClientSecret,
                Created = DateTimeOffset.UtcNow
            };
            string content = JsonSerializer.Serialize(token);
            // The JSON with the machine name, the secret and the UTC creation time is encrypted by
            // the data protector, so the client receives an opaque string.
            string tokenProtected = dataProtector.Protect(content);
            return new TokenResult
            {
                Success = true,
                Token = tokenProtected,
            };
        }

        /// <summary>
        /// Only Guid and int keys are supported. For any other TKey, or for text that does not
        /// parse, result is default and false is returned, which DownloadPrintJob turns into a 400.
        /// </summary>
        protected virtual bool TryParse(string id, out TKey result)
        {
            if (typeof(TKey) == typeof(Guid))
            {
                if (Guid.TryParse(id, out Guid guidResult))
                {
                    result = (TKey)(object)guidResult;
                    return true;
                }
            }
            else if (typeof(TKey) == typeof(int))
            {
                if (int.TryParse(id, out int intResult))
                {
                    result = (TKey)(object)intResult;
                    return true;
                }
            }
            result = default;
            return false;
        }

        public virtual async Task<ActionResult> DownloadPrintJob(DownloadPrintJobData data, HttpContext context, CancellationToken cancellationToken)
        {
            TKey id = default;
            if (TryParse(data.IDPrintQueue, out id) == false)
            {
                return new StatusCodeResult(400);
            }

            // Only the calling client's own jobs are found.
            var machineName = context.User.FindFirst(ClaimTypes.Name)?.Value;
            // The join matches only when the queue entry's printer belongs to a client whose
            // MachineName equals the caller's Name claim. A job id belonging to another machine
            // therefore yields null and a 404, the same as a missing id.
            var printer = await (
                from p in db.PrintClientPrinter
                join c in db.PrintClient on p.PrintClientID equals c.IDPrintClient
                join q in db.PrintQueue on p.IDPrintClientPrinter equals q.PrintClientPrinterID
                where q.IDPrintQueue.Equals(id) && c.MachineName == machineName
                select new { PrintClientPrinter = p, PrintClient = c, PrintQueue = q }
            ).FirstOrDefaultAsync();
            if (printer is null)
            {
                return new StatusCodeResult(404);
            }

            var stream = await printHelper.Download(printer.PrintQueue.IDPrintQueue, cancellationToken);
            // Marking the job SENT is deferred to this callback, so the status change is saved
            // only when DownloadResult invokes it and not during this method.
            var result = new DownloadResult(stream, "application/octet-stream", async () =>
            {
                printer.PrintQueue.Status = "SENT";
                printer.PrintQueue.ChangeUser = printer.PrintClient.MachineName;
                await db.SaveChangesAsync();
            });

            // Headers are written here, before the result is returned, because response headers
            // cannot be added once the body stream has started.
            SetPrintJobHeaders(context, printer.PrintClient, printer.PrintClientPrinter, printer.PrintQueue);
            return result;
        }

        /// <summary>
        /// Filld Out the Print Job Request
        /// </summary>
        protected virtual PrintJobRequest CreatePrintJobRequest(IPrintClient<TKey> client, IPrintClientPrinter<TKey> printer, IPrintQueue<TKey> queue)
        {
            PrintJobRequest printJobRequest = new PrintJobRequest();
            // Null text fields are replaced with empty strings, or with Unknown for the document
            // type.
            printJobRequest.IDPrintQueue = queue.IDPrintQueue.ToString() ?? "";
            printJobRequest.PrinterName = printer.PrinterName ?? "";
            printJobRequest.PaperSource = queue.PaperSource;
            printJobRequest.Copies = queue.Copies;
            printJobRequest.DocumentType = queue.DocumentType ?? "Unknown";

            // Duplex and file fields are filled only when the queue entity also implements the
            // matching optional interface. Otherwise they keep PrintJobRequest's defaults.
            if (queue is IPrintQueueDuplex<TKey> duplex)
            {
                printJobRequest.Duplex = duplex.Duplex.ParsePrintDuplex();
            }

            if (queue is IPrintQueueFile<TKey> file)
            {
                printJobRequest.FileName = file.FileName;
                printJobRequest.SaveTarget = file.SaveTarget;
            }

            return printJobRequest;
        }

        /// <summary>
        /// Fills out the response headers with information when the Print Job starts.
        /// </summary>
        protected virtual void SetPrintJobHeaders(HttpContext context, IPrintClient<TKey> client, IPrintClientPrinter<TKey> printer, IPrintQueue<TKey> queue)
        {
            PrintJobRequest printJobRequest = CreatePrintJobRequest(client, printer, queue);
            printJobRequest.ToDictionary(context.Response.Headers);
        }
    }
}
