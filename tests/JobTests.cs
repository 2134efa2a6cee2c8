/*
 * Integration tests that drive the server through the shared ServerFixture. They use HTTP calls
 * for the controller, a SignalR connection per machine for the hub, and direct database and blob
 * access to set up and check state. Each test uses its own machine name, so tests that share one
 * server and the static ClientPrinters map do not see each other's printers. The helpers at the
 * end build printer lists, read the next pushed job key with a timeout, insert jobs and send
 * authorized downloads.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server.Tests;

/// <summary>
/// One test a job, through the program as it is joined.
/// </summary>
[Collection("server")]
public class JobTests(ServerFixture server)
{
    [Fact]
    public async Task Ping_answers_200()
    {
        var response = await server.CreateClient().GetAsync("/api/Print/Ping");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }

    /// <summary>
    /// Ordinal string order would rank 1.2.9 above 1.2.10, so this test checks that versions are
    /// compared as numbers; the .ZIP blob holds 1.0.0 and loses either way.
    /// </summary>
    [Fact]
    public async Task GetPrintServiceInstaller_returns_the_newest_version()
    {
        var container = server.Container(server.InstallerContainer);
        await container.UploadBlobAsync("PrintServiceInstaller-1.2.9.zip", BinaryData.FromString("old"));
        await container.UploadBlobAsync("PrintServiceInstaller-1.2.10.zip", BinaryData.FromString("newest"));
        await container.UploadBlobAsync("PrintServiceInstaller-1.0.0.ZIP", BinaryData.FromString("upper-case"));

        var response = await server.CreateClient().GetAsync("/api/Print/GetPrintServiceInstaller");

        Assert.Equal("newest", await response.Content.ReadAsStringAsync());
        // Six is the byte length of "newest", so the header must carry the chosen blob's size.
        Assert.Equal(6, response.Content.Headers.ContentLength);
        Assert.Equal("PrintServiceInstaller-1.2.10.zip", response.Content.Headers.ContentDisposition?.FileName);
    }

    [Fact]
    public async Task GetToken_creates_the_client_with_a_new_secret()
    {
        await server.CreateUser("alice");

        var result = await server.GetToken("alice", "MACHINE-TOKEN");

        Assert.True(result.Success);
        Assert.NotNull(result.Token);
        var client = await server.Db().Set<PrintClient>().SingleAsync(a => a.MachineName == "MACHINE-TOKEN");
        Assert.Equal("alice", client.AddUser);
        Assert.Equal("2.1.0", client.Version);
        // Only the secret's presence is checked, not its value.
        Assert.False(string.IsNullOrEmpty(client.ClientSecret));
    }

    [Fact]
    public async Task PrintHub_scheme_lets_the_token_in()
    {
        var (hub, _, _) = await server.Connect("MACHINE-CONNECT");
        // The Connected state shows that the PrintHub scheme accepted the connection's token.
        Assert.Equal(HubConnectionState.Connected, hub.State);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task RegisterPrinters_stores_the_printers()
    {
        var (hub, _, _) = await server.Connect("MACHINE-REGISTER");

        var answer = await hub.InvokeAsync<string>("RegisterPrinters", Printers("Laser", "Labels"));

        Assert.Equal("OK", answer);
        var printers = await server.Db().Set<PrintClientPrinter>().Where(a => a.PrintClient!.MachineName == "MACHINE-REGISTER").ToListAsync();
        // The names are sorted before comparing because the database returns rows in no set order.
        Assert.Equal(["Labels", "Laser"], printers.Select(a => a.PrinterName).Order());
        Assert.All(printers, a => Assert.True(a.Active));
        // Each stored printer must also be mapped in the static ClientPrinters to this very
        // connection, since later jobs are routed through that map.
        Assert.All(printers, a => Assert.Equal(hub.ConnectionId, PrintHubLogic<Guid>.ClientPrinters[a.IDPrintClientPrinter].ConnectionId));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task RunPrintJobs_sends_the_pending_jobs()
    {
        var (hub, printJobs, _) = await server.Connect("MACHINE-RUN");
        await hub.InvokeAsync<string>("RegisterPrinters", Printers("Laser"));
        // One PENDING and one PRINTED job are added; only the PENDING one may be pushed.
        var pending = await AddJob("MACHINE-RUN", "PENDING");
        await AddJob("MACHINE-RUN", "PRINTED");

        await hub.InvokeAsync("RunPrintJobs");

        Assert.Equal(pending.IDPrintQueue.ToString(), await Next(printJobs));
        // Waits 300 ms so that a second push, if any, has time to arrive before the channel is
        // checked for being empty.
        await Task.Delay(300);
        Assert.False(printJobs.Reader.TryRead(out _));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task DownloadPrintJob_returns_the_job_and_marks_it_sent()
    {
        var (hub, _, token) = await server.Connect("MACHINE-DOWNLOAD");
        await hub.InvokeAsync<string>("RegisterPrinters", Printers("Laser"));
        var job = await AddJob("MACHINE-DOWNLOAD", "PENDING");
        // The document is uploaded through the server's own helper so the blob lands where
        // DownloadPrintJob reads it.
        await server.InScope(async sp =>
        {
            await sp.GetRequiredService<IPrintHelper<Guid>>().Upload(job.IDPrintQueue, new MemoryStream(Encoding.UTF8.GetBytes("document")));
            return 0;
        });

        var response = await Download(job.IDPrintQueue.ToString(), token);

        Assert.Equal("document", await response.Content.ReadAsStringAsync());
        Assert.Equal(job.IDPrintQueue.ToString(), response.Headers.GetValues("X-IDPrintQueue").Single());
        Assert.Equal("Laser", response.Headers.GetValues("X-PrinterName").Single());
        // AddJob set Copies to 2 and Duplex to "vertical"; the header carries the enum name
        // Vertical.
        Assert.Equal("2", response.Headers.GetValues("X-Copies").Single());
        Assert.Equal("Vertical", response.Headers.GetValues("X-Duplex").Single());
        Assert.Equal("job.pdf", response.Headers.GetValues("X-FileName").Single());
        var stored = await server.Db().Set<PrintQueue>().SingleAsync(a => a.IDPrintQueue == job.IDPrintQueue);
        // Downloading marks the job SENT and records the machine name, not a user name, as
        // ChangeUser.
        Assert.Equal("SENT", stored.Status);
        Assert.Equal("MACHINE-DOWNLOAD", stored.ChangeUser);
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task SetPrintJobStatus_records_the_result()
    {
        var (hub, _, _) = await server.Connect("MACHINE-STATUS");
        await hub.InvokeAsync<string>("RegisterPrinters", Printers("Laser"));
        var printed = await AddJob("MACHINE-STATUS", "SENT");
        var failed = await AddJob("MACHINE-STATUS", "SENT");

        await hub.InvokeAsync("SetPrintJobStatus", new PrintJobResult { IDPrintQueue = printed.IDPrintQueue.ToString(), Success = true, Message = "done" });
        // The 600-character message is expected back cut to its first 500 characters.
        await hub.InvokeAsync("SetPrintJobStatus", new PrintJobResult { IDPrintQueue = failed.IDPrintQueue.ToString(), Success = false, Message = new string('x', 600) });

        var db = server.Db();
        var stored = await db.Set<PrintQueue>().SingleAsync(a => a.IDPrintQueue == printed.IDPrintQueue);
        // Success is stored as PRINTED and failure as ERROR.
        Assert.Equal(("PRINTED", "done"), (stored.Status, stored.Message));
        stored = await db.Set<PrintQueue>().SingleAsync(a => a.IDPrintQueue == failed.IDPrintQueue);
        Assert.Equal(("ERROR", new string('x', 500)), (stored.Status, stored.Message));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task Disconnecting_removes_the_connection_printers()
    {
        var (hub, _, _) = await server.Connect("MACHINE-DISCONNECT");
        await hub.InvokeAsync<string>("RegisterPrinters", Printers("Laser"));
        var connectionId = hub.ConnectionId;
        Assert.Contains(PrintHubLogic<Guid>.ClientPrinters.Values, a => a.ConnectionId == connectionId);

        // StopAsync closes the connection, so the server runs OnDisconnectedAsync for it.
        await hub.StopAsync();

        // Removal happens on the server after the client stops, so this polls up to 50 times at
        // 100 ms, five seconds in all, before asserting.
        for (var i = 0; i < 50 && PrintHubLogic<Guid>.ClientPrinters.Values.Any(a => a.ConnectionId == connectionId); i++)
            await Task.Delay(100);
        Assert.DoesNotContain(PrintHubLogic<Guid>.ClientPrinters.Values, a => a.ConnectionId == connectionId);
    }

    [Fact]
    public async Task PrintTelerikReport_stores_uploads_and_sends_a_job()
    {
        var (hub, printJobs, _) = await server.Connect("MACHINE-REPORT");
        await hub.InvokeAsync<string>("RegisterPrinters", Printers("Laser"));
        var db = server.Db();
        var printer = await db.Set<PrintClientPrinter>().SingleAsync(a => a.PrintClient!.MachineName == "MACHINE-REPORT");
        // This settings row ties user-MACHINE-REPORT's Invoice reports to the registered printer
        // with Tray 2 as paper source, so GetPrinter finds it.
        db.Add(new PrinterSettings { UserName = "user-MACHINE-REPORT", ReportType = "Invoice", PrintClientPrinterID = printer.IDPrintClientPrinter, PaperSource = "Tray 2" });
        await db.SaveChangesAsync();

        await server.InScope(async sp =>
        {
            var printHelper = sp.GetRequiredService<IPrintHelper<Guid>>();
            var parameters = new Telerik.Reporting.ParameterCollection { { "InvoiceNo", 4711 } };
            await printHelper.PrintTelerikReport((await printHelper.GetPrinter("Invoice", "user-MACHINE-REPORT"))!, "Invoice", parameters, 3);
            return 0;
        });

        // The pushed key is the only place the new job's ID appears, so the job is looked up by
        // it.
        var id = Guid.Parse(await Next(printJobs));
        var job = await server.Db().Set<PrintQueue>().SingleAsync(a => a.IDPrintQueue == id);
        // Copies of 3 and the settings' paper source must both reach the queue row.
        Assert.Equal(("PENDING", "Invoice", "Tray 2", (short)3, printer.IDPrintClientPrinter), (job.Status, job.DocumentType, job.PaperSource, job.Copies, job.PrintClientPrinterID));
        var document = (await server.Container(server.QueueContainer).GetBlobClient(id.ToString()).DownloadContentAsync()).Value.Content.ToString();
        Assert.Contains("Invoice", document);
        Assert.Contains("InvoiceNo=4711", document);
        await hub.DisposeAsync();
    }

    /// <summary>
    /// Builds RegisterPrintersData from names only; each ConnectionId is left null.
    /// </summary>
    public static RegisterPrintersData Printers(params string[] names) => new() { printers = names.Select(a => new PrinterInfo { Name = a }).ToList() };

    /// <summary>
    /// Waits at most ten seconds for the next pushed job key, so a missing push fails with
    /// OperationCanceledException instead of hanging.
    /// </summary>
    public static async Task<string> Next(System.Threading.Channels.Channel<string> printJobs)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await printJobs.Reader.ReadAsync(timeout.Token);
    }

    /// <summary>
    /// Inserts straight into the database against the machine's first printer, with Copies 2,
    /// Duplex "vertical" and FileName job.pdf, which the download test reads back.
    /// </summary>
    public async Task<PrintQueue> AddJob(string machineName, string status)
    {
        var db = server.Db();
        // The machine must already have registered a printer, or FirstAsync throws.
        var printer = await db.Set<PrintClientPrinter>().FirstAsync(a => a.PrintClient!.MachineName == machineName);
        var job = new PrintQueue { PrintClientPrinterID = printer.IDPrintClientPrinter, Status = status, Copies = 2, Duplex = "vertical", FileName = "job.pdf" };
        db.Add(job);
        await db.SaveChangesAsync();
        return job;
    }

    /// <summary>
    /// A null token or version leaves out that header; X-Version defaults to 2.1.0.
    /// </summary>
    public async Task<HttpResponseMessage> Download(string id, string? token, string? version = "2.1.0")
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/Print/DownloadPrintJob?IDPrintQueue=" + id);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (version is not null)
            request.Headers.Add("X-Version", version);
        return await server.CreateClient().SendAsync(request);
    }
}

/// <summary>
/// Puts every class in the server collection on one shared ServerFixture; xUnit runs the tests of
/// one collection one after another.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
