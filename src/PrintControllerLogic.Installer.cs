/*
 * Serves a liveness ping and the newest print service installer archive from the configured
 * installer container. The constructor stores the database, user manager and helper, and builds a
 * data protector under the print hub auth handler's purpose string; the installer path uses only
 * the helper. The installer lookup lists the container's files with the PrintServiceInstaller
 * argument, keeps the .zip names, picks the highest version parsed from a name and streams that
 * file back as a download.
 */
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

public partial class PrintControllerLogic<TKey, TUser> where TKey: struct, IEquatable<TKey> where TUser : IdentityUser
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
        dataProtector = dataProtectionProvider.CreateProtector(PrintHubAuthHandler<TKey>.DataProtectionPurpose);
        this.printHelper = printHelper;
    }

    public virtual ActionResult Ping()
    {
        return new StatusCodeResult(200);
    }

    public virtual async Task<ActionResult> GetPrintServiceInstaller(HttpContext context, CancellationToken cancellationToken)
    {
        // Whitespace-only container names count as unset and return 404 before any listing is
        // attempted.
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
            // Only the text between the first and second hyphen is read as the version, e.g.
            // "Svc-1.2.3.zip" yields 1.2.3; names without a hyphen sort as 0.0.0.0.
            var split = a.Split("-");

            if (split.Length < 2)
            {
                return new Version(0, 0, 0, 0);
            }
            else
            {
                // Version parsing throws on non-numeric text, so a name such as "Svc-beta.zip"
                // makes the whole request fail.
                var replaced = split[1].Replace(".zip", "", StringComparison.OrdinalIgnoreCase);

                // A single number such as "2" is read as 2.0.
                return new Version(replaced.Contains('.') ? replaced : replaced + ".0");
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

        // The helper's reported length is copied into the header so the client learns the size
        // before the stream is written.
        context.Response.Headers["Content-Length"] = fileResult.Length.ToString();

        // FileDownloadName makes the response an attachment named after the chosen archive.
        return new FileStreamResult(fileResult.Stream, "application/octet-stream")
        {
            FileDownloadName = newest,
        };
    }
}
