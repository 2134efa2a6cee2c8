using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server;

public class PrintControllerLogic<TKey, TUser> where TKey: struct, IEquatable<TKey> where TUser : IdentityUser
{
    private readonly IPrintingDbContext<TKey> db;
    private readonly UserManager<TUser> userManager;
    private readonly IDataProtector dataProtector;
    private readonly IPrintHelper<TKey> printHelper;

    public PrintControllerLogic(IPrintingDbContext<TKey> db, UserManager<TUser> userManager,
        IDataProtectionProvider dataProtectionProvider, IPrintHelper<TKey> printHelper)
    {
        this.db = db;
        this.userManager = userManager;
        // Tokens unprotect only with a protector of the same purpose string, so changing it
        // invalidates every issued token.
        dataProtector = dataProtectionProvider.CreateProtector("PrintHubAuthHandler");
        this.printHelper = printHelper;
    }

    public virtual ActionResult Ping()
    {
        return new StatusCodeResult(200);
    }

    public virtual async Task<ActionResult> GetPrintServiceInstaller(HttpContext context, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(printHelper.Options.PrintInstallerMsiContainer))
        {
            return new ContentResult()
            {
                Content = "No Print Installer MSI Container Specified",
                StatusCode = 404
            };
        }

        var fileNames = await printHelper.ListFiles(printHelper.Options.PrintInstallerMsiContainer, "PrintServiceInstaller", cancellationToken);
        var fileNamesInstallers = fileNames.Where(a => a.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).ToList();

        if (fileNamesInstallers.Count == 0)
        {
            return new ContentResult()
            {
                Content = "No Print Installer MSI Found",
                StatusCode = 404
            };
        }

        //Get Newest. Files are named {Name}-{Version}.zip
        var newest = fileNamesInstallers.OrderByDescending(a =>
        {
            // Versions compare numerically, e.g. "PrintServiceInstaller-1.2.10.zip" gives 1.2.10,
            // which ranks above 1.2.9 where string order would not. Only the second hyphen segment
            // is used, and a non-numeric segment makes the Version constructor throw.
            var split = a.Split("-");

            if (split.Length < 2)
            {
                // Names without a hyphen rank lowest, as 0.0.0.0.
                return new Version(0, 0, 0, 0);
            }
            else
            {
                var replaced = split[1].Replace(".zip", "");

                return new Version(replaced);
            }
        }).FirstOrDefault();

        if (newest == null)
        {
            return new ContentResult()
            {
                Content = "No Print Installer MSI Found",
                StatusCode = 404
            };
        }

        var fileResult = await printHelper.DownloadFile(printHelper.Options.PrintInstallerMsiContainer, newest, cancellationToken);

        // Taken from the reported file length, not from the stream.
        context.Response.Headers["Content-Length"] = fileResult.Length.ToString();

        return new FileStreamResult(fileResult.Stream, "application/octet-stream")
        {
            FileDownloadName = newest,
        };
    }

    /// <summary>
    /// Print Client will call this at startup to log in to the server.
    /// or in the response to a Server requesting a machine connect.
    ///
    /// Starts communications so the client can ask for print jobs.
    /// </summary>
    public virtual async Task<TokenResult> GetToken(GetTokenData data, HttpContext context, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(data.UserName) ||
            string.IsNullOrWhiteSpace(data.Password) ||
            string.IsNullOrWhiteSpace(data.MachineName))
        {
            return new TokenResult()
            {
                Success = false,
                Message = "Missing Required Fields"
            };
        }

        var user = await userManager.FindByNameAsync(data.UserName);

        if (user == null)
        {
            // Same message as a wrong password, so the response does not reveal whether the
            // username exists.
            return new TokenResult()
            {
                Success = false,
                Message = "Unknown Username or Incorrect Password"
            };
        }
        else
        {
            // A user with no password hash is checked against an empty hash. Any result other than
            // Failed, including rehash-needed, lets sign-in continue.
            var passwordResult = userManager.PasswordHasher.VerifyHashedPassword(user, user.PasswordHash ?? string.Empty, data.Password);

            if (passwordResult == PasswordVerificationResult.Failed)
            {
                return new TokenResult()
                {
                    Success = false,
                    Message = "Unknown Username or Incorrect Password"
                };
            }
        }

        // Clients are keyed by machine name. The first sign-in creates the record, and later
        // sign-ins record the user in ChangeUser.
        var client = await db.PrintClient.FirstOrDefaultAsync(a => a.MachineName == data.MachineName);

        if (client == null)
        {
            //create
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
        
        var version = context.Request.Headers["X-Version"];

        client.Version = version;
        // Local server time, whereas the token's Created below is UTC.
        client.LastConnection = DateTime.Now;
        // Each sign-in replaces the secret, so tokens issued earlier carry a secret that no longer
        // matches the stored one.
        client.ClientSecret = Guid.NewGuid().ToString();    
                    
        // Saved before the token is built, so the token carries the secret that was stored.
        await db.SaveChangesAsync();
                
        var contents = new TokenContents
        {
            MachineName = data.MachineName,
            ClientSecret = client.ClientSecret,
            Created = DateTimeOffset.UtcNow
        };

        var json = JsonSerializer.Serialize(contents);
        var token = dataProtector.Protect(json);

        return new TokenResult()
        {
            Success = true,
            Token = token
        };
    }

    protected virtual bool TryParse(string id, out TKey result)
    {
        // Only Guid and int keys parse. Any other TKey returns false with a default result.
        if (typeof(TKey) == typeof(Guid))
        {
            if (Guid.TryParse(id, out var guidValue))
            {
                result = (TKey)(object)guidValue;
                return true;
            }
        }
        else if (typeof(TKey) == typeof(int))
        {
            if (int.TryParse(id, out var intValue))
            {
                result = (TKey)(object)intValue;
                return true;
            }
        }

        result = default;
        return false;
    }

    /// <summary>
    /// Filld Out the Print Job Request
    /// </summary>
    protected virtual PrintJobRequest CreatePrintJobRequest(IPrintClient<TKey> client, IPrintClientPrinter<TKey> printer, IPrintQueue<TKey> queue)
    {
        // Null printer names become "", and a null document type becomes "Unknown".
        return new PrintJobRequest()
        {
            IDPrintQueue = queue.IDPrintQueue.ToString() ?? "",
            PrinterName = printer.PrinterName ?? "",
            PaperSource = queue.PaperSource,
            Copies = queue.Copies,
            DocumentType = queue.DocumentType ?? "Unknown"
        };

    }

    /// <summary>
    /// Fills out the response headers with information when the Print Job starts.
    /// </summary>
    protected virtual void SetPrintJobHeaders(HttpContext context, IPrintClient<TKey> client, IPrintClientPrinter<TKey> printer, IPrintQueue<TKey> queue)
    {
        var printJob = CreatePrintJobRequest(client, printer, queue);

        // Must run before the response body starts, since headers cannot change once the response
        // has begun.
        printJob.ToDictionary(context.Response.Headers);
    }
}
