using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using System.Data;
using System.Text.Json;
using Talrenia.Common;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    public class PrintControllerLogic<TKey, TUser> where TKey : struct, IEquatable<TKey> where TUser : IdentityUser
    {
        readonly IPrintingDbContext<TKey> db;
        private readonly UserManager<TUser> userManager;
        private readonly IDataProtector dataProtector;
        private readonly IPrintHelper<TKey> printHelper;

        public PrintControllerLogic(IPrintingDbContext<TKey> db, UserManager<TUser> userManager, IDataProtectionProvider dataProtectionProvider, IPrintHelper<TKey> printHelper)
        {
            this.db = db;
            this.userManager = userManager;
            dataProtector = dataProtectionProvider.CreateProtector("PrintHubAuthHandler");
            this.printHelper = printHelper;
        }

        public virtual ActionResult Ping()
        {
            return new StatusCodeResult(200);
        }

        public async virtual Task<ActionResult> GetPrintServiceInstaller(HttpContext context, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(printHelper.Options.PrintInstallerMsiContainer))
            {
                return new ContentResult
                {
                    Content = "No Print Installer MSI Container Specified",
                    StatusCode = 404
                };
            }

            List<string> list = await printHelper.ListFiles(printHelper.Options.PrintInstallerMsiContainer!, "PrintServiceInstaller", cancellationToken);
            var zips = list.Where(a => a.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).ToList();
            if (zips.Count == 0)
            {
                return new ContentResult
                {
                    Content = "No Print Installer MSI Found",
                    StatusCode = 404
                };
            }

            string? newest = zips.OrderByDescending(a =>
            {
                var parts = a.Split('-');
                if (parts.Length < 2)
                    return new Version(0, 0, 0, 0); 
                string versionPart = parts[1].Replace(".zip", "");
                return new Version(versionPart);
            }).FirstOrDefault();
            if (newest is null)
            {
                return new ContentResult
                {
                    Content = "No Print Installer MSI Found",
                    StatusCode = 404
                };
            }

            DownloadFileResult result = await printHelper.DownloadFile(printHelper.Options.PrintInstallerMsiContainer!, newest, cancellationToken);
            context.Response.Headers["Content-Length"] = result.Length.ToString();
            return new FileStreamResult(result.Stream, "application/octet-stream")
            {
                FileDownloadName = newest,
            };
        }

        public virtual async Task<TokenResult> GetToken(GetTokenData data, HttpContext context, CancellationToken cancellationToken)
        {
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
                return new TokenResult
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }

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
                await userManager.AccessFailedAsync(user);
                return new TokenResult
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }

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

            await userManager.ResetAccessFailedCountAsync(user);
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
            string? version = context.Request.Headers["X-Version"];
            client.Version = version;
            client.LastConnection = DateTime.Now;
            client.ClientSecret = Guid.NewGuid().ToString();
            await db.SaveChangesAsync();

            var token = new TokenContents()
            {
                MachineName = data.MachineName,
                ClientSecret = client.ClientSecret,
                Created = DateTimeOffset.UtcNow
            };
            string content = JsonSerializer.Serialize(token);
            string tokenProtected = dataProtector.Protect(content);
            return new TokenResult
            {
                Success = true,
                Token = tokenProtected,
            };
        }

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

            var printer = await (
                from p in db.PrintClientPrinter
                join c in db.PrintClient on p.PrintClientID equals c.IDPrintClient
                join q in db.PrintQueue on p.IDPrintClientPrinter equals q.PrintClientPrinterID
                where q.IDPrintQueue.Equals(id)
                select new { PrintClientPrinter = p, PrintClient = c, PrintQueue = q }
            ).FirstOrDefaultAsync();
            if (printer is null)
            {
                return new StatusCodeResult(404);
            }

            var stream = await printHelper.Download(printer.PrintQueue.IDPrintQueue, cancellationToken);
            var result = new DownloadResult(stream, "application/octet-stream", async () =>
            {
                printer.PrintQueue.Status = "SENT";
                printer.PrintQueue.ChangeUser = printer.PrintClient.MachineName;
                await db.SaveChangesAsync();
            });

            SetPrintJobHeaders(context, printer.PrintClient, printer.PrintClientPrinter, printer.PrintQueue);
            return result;
        }

        protected virtual PrintJobRequest CreatePrintJobRequest(IPrintClient<TKey> client, IPrintClientPrinter<TKey> printer, IPrintQueue<TKey> queue)
        {
            PrintJobRequest printJobRequest = new PrintJobRequest();
            printJobRequest.IDPrintQueue = queue.IDPrintQueue.ToString() ?? "";
            printJobRequest.PrinterName = printer.PrinterName ?? "";
            printJobRequest.PaperSource = queue.PaperSource;
            printJobRequest.Copies = queue.Copies;
            printJobRequest.DocumentType = queue.DocumentType ?? "Unknown";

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

        protected virtual void SetPrintJobHeaders(HttpContext context, IPrintClient<TKey> client, IPrintClientPrinter<TKey> printer, IPrintQueue<TKey> queue)
        {
            PrintJobRequest printJobRequest = CreatePrintJobRequest(client, printer, queue);
            printJobRequest.ToDictionary(context.Response.Headers);
        }
    }
}
