/*
 * Checks the server's refusals and edge cases through the shared ServerFixture: token requests,
 * the PrintHub authentication scheme, printer registration, installer download, job access across
 * clients, and one settings conversion. Each test uses its own user and machine names, because the
 * fixture's database and containers are shared by the tests in this class. Several tests then read
 * rows directly through Db() to confirm that a refused call left nothing behind.
 */
using System.Net;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on, grouped by job.
/// </summary>
[Collection("server")]
public class RuleTests(ServerFixture server)
{
    [Fact]
    public async Task GetToken_refuses_missing_fields_unknown_users_and_wrong_passwords()
    {
        // The user gets the fixture's default password, so "Wrong-123" below is a wrong password
        // for an existing user.
        await server.CreateUser("bob");

        // An empty password is refused with this message, whatever the user name.
        Assert.Equal("Missing Required Fields", (await server.GetToken("bob", "")).Message);
        var unknown = await server.GetToken("nobody", "MACHINE-REFUSED");
        var wrong = await server.GetToken("bob", "MACHINE-REFUSED", "Wrong-123");

        Assert.False(unknown.Success);
        // An unknown user and a wrong password give the same message, so the reply does not show
        // whether the name exists.
        Assert.Equal(unknown.Message, wrong.Message);
        Assert.Null(wrong.Token);
        // A refused request must not register its machine as a PrintClient.
        Assert.False(await server.Db().Set<PrintClient>().AnyAsync(a => a.MachineName == "MACHINE-REFUSED"));
    }

    [Fact]
    public async Task GetToken_locks_out_after_failed_tries()
    {
        await server.CreateUser("carol");
        // Five wrong passwords in a row for the same user.
        for (var i = 0; i < 5; i++)
            await server.GetToken("carol", "MACHINE-LOCKED", "Wrong-123");

        // After those tries, even the correct default password is refused.
        Assert.False((await server.GetToken("carol", "MACHINE-LOCKED")).Success);
    }

    [Fact]
    public async Task GetToken_requires_the_two_factor_code()
    {
        await server.CreateUser("dave");
        // The user manager is a scoped service, so it is used inside a scope; the authenticator
        // key is reset before two-factor is turned on.
        await server.InScope(async sp =>
        {
            var userManager = sp.GetRequiredService<UserManager<IdentityUser>>();
            var user = (await userManager.FindByNameAsync("dave"))!;
            await userManager.ResetAuthenticatorKeyAsync(user);
            return await userManager.SetTwoFactorEnabledAsync(user, true);
        });

        // A correct password without a code is refused, and so is a non-numeric code.
        Assert.False((await server.GetToken("dave", "MACHINE-2FA")).Success);
        Assert.False((await server.GetToken("dave", "MACHINE-2FA", twoFactorCode: "abcdef")).Success);
    }

    [Fact]
    public async Task PrintHub_scheme_refuses_what_is_not_a_current_token()
    {
        var (hub, _, token) = await server.Connect("MACHINE-SCHEME");
        var jobs = new JobTests(server);

        // A random job id is used, so 401 rather than 404 shows the request was stopped before any
        // job lookup: first with no token, then with a malformed one, then with a valid token but
        // no version.
        Assert.Equal(HttpStatusCode.Unauthorized, (await jobs.Download(Guid.NewGuid().ToString(), null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await jobs.Download(Guid.NewGuid().ToString(), "not-a-token")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await jobs.Download(Guid.NewGuid().ToString(), token, version: null)).StatusCode);
        var basic = new HttpRequestMessage(HttpMethod.Get, "/api/Print/DownloadPrintJob?IDPrintQueue=" + Guid.NewGuid());
        // The valid token sent under the Basic scheme instead of Bearer is also refused.
        basic.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        basic.Headers.Add("X-Version", "2.1.0");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().SendAsync(basic)).StatusCode);

        // Issuing a new token for the same user and machine makes the earlier token no longer
        // current.
        Assert.True((await server.GetToken("user-MACHINE-SCHEME", "MACHINE-SCHEME")).Success);
        Assert.Equal(HttpStatusCode.Unauthorized, (await jobs.Download(Guid.NewGuid().ToString(), token)).StatusCode);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task RegisterPrinters_leaves_out_redirected_and_blank_names_and_deactivates_gone_printers()
    {
        var (hub, _, _) = await server.Connect("MACHINE-FILTER");
        // The first registration stores Laser and Old.
        await hub.InvokeAsync<string>("RegisterPrinters", JobTests.Printers("Laser", "Old"));

        await hub.InvokeAsync<string>("RegisterPrinters", JobTests.Printers("Laser", " ", "Home (redirected 2)"));

        var printers = await server.Db().Set<PrintClientPrinter>().Where(a => a.PrintClient!.MachineName == "MACHINE-FILTER").ToListAsync();
        // Blank and "(redirected N)" names are never stored, and Old is kept but marked inactive;
        // Order() makes the check independent of row order.
        Assert.Equal([("Laser", true), ("Old", false)], printers.Select(a => (a.PrinterName, a.Active)).Order());
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task GetPrintServiceInstaller_404s_without_container_or_zip()
    {
        // One setting is empty, and the other names a container that nothing in this class
        // creates, so it holds no installer.
        foreach (var container in new[] { "", "empty" + server.Run })
        {
            // WithWebHostBuilder derives a separate factory with the override applied; it is
            // disposed after each pass.
            using var factory = server.WithWebHostBuilder(b => b.UseSetting("PrintHelperOptions:PrintInstallerMsiContainer", container));
            Assert.Equal(HttpStatusCode.NotFound, (await factory.CreateClient().GetAsync("/api/Print/GetPrintServiceInstaller")).StatusCode);
        }
    }

    [Fact]
    public async Task Jobs_answer_400_for_a_bad_id_404_for_an_unknown_job_and_stay_with_their_client()
    {
        var (hub, _, token) = await server.Connect("MACHINE-MISSING");
        var (owner, _, _) = await server.Connect("MACHINE-OWNER");
        await owner.InvokeAsync<string>("RegisterPrinters", JobTests.Printers("Laser"));
        var jobs = new JobTests(server);
        // The job belongs to MACHINE-OWNER, not to the client whose token is used below.
        var job = await jobs.AddJob("MACHINE-OWNER", "PENDING");

        Assert.Equal(HttpStatusCode.BadRequest, (await jobs.Download("not-a-guid", token)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await jobs.Download(Guid.NewGuid().ToString(), token)).StatusCode);
        // Another client's job answers 404, the same as a job that does not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await jobs.Download(job.IDPrintQueue.ToString(), token)).StatusCode);
        // A status report from a client that does not own the job leaves its status unchanged.
        await hub.InvokeAsync("SetPrintJobStatus", new PrintJobResult { IDPrintQueue = job.IDPrintQueue.ToString(), Success = true });
        Assert.Equal("PENDING", (await server.Db().Set<PrintQueue>().SingleAsync(a => a.IDPrintQueue == job.IDPrintQueue)).Status);
        await hub.DisposeAsync();
        await owner.DisposeAsync();
    }

    [Fact]
    public void ImageDeviceSettings_ToHashtable_leaves_out_what_is_unset()
    {
        // EndPage is set, and TextRenderingHint is an empty string.
        var deviceInfo = new ImageDeviceSettings { EndPage = 2, TextRenderingHint = "" }.ToHashtable();

        // DpiX, DpiY and OutputFormat appear without being set here, and the empty string counts
        // as unset.
        Assert.Equal(["DpiX", "DpiY", "EndPage", "OutputFormat"], deviceInfo.Keys.Cast<string>().Order());
    }
}
