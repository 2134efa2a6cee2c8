/*
 * Runs the real Program on an in-memory test server. Settings derived from a random Run value give
 * each fixture instance its own SQLite file in the temp folder, its own queue container and its
 * own installer container. Helpers create users through a scoped UserManager, request tokens
 * through POST /api/Print/GetToken, open PrintHub connections and hand out database contexts.
 * Connect chains CreateUser and GetToken before starting the hub, so every connection belongs to a
 * fresh user named after its machine.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server.Tests;

/// <summary>
/// The real Program on a test server, with its own SQLite file and blob containers in Azurite.
/// </summary>
public class ServerFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// "N" formats the Guid as 32 hex characters, and the first 12 are kept as the run suffix.
    /// </summary>
    public readonly string Run = Guid.NewGuid().ToString("N")[..12];
    public string QueueContainer => "queue" + Run;
    public string InstallerContainer => "installers" + Run;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Printing", $"Data Source={Path.Combine(Path.GetTempPath(), Run + ".db")}");
        builder.UseSetting("PrintHelperOptions:PrintQueueContainer", QueueContainer);
        builder.UseSetting("PrintHelperOptions:PrintInstallerMsiContainer", InstallerContainer);
    }

    public BlobContainerClient Container(string name)
    {
        // "UseDevelopmentStorage=true" is the standard connection string for the local storage
        // emulator; the container is created if needed, so callers can use it straight away.
        var container = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient(name);
        container.CreateIfNotExists();
        return container;
    }

    public async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        // The scope is disposed only after the action's task completes, so scoped services stay
        // valid while it runs.
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task<IdentityUser> CreateUser(string userName, string password = "Secret-123") => InScope(async sp =>
    {
        var user = new IdentityUser(userName);
        var result = await sp.GetRequiredService<UserManager<IdentityUser>>().CreateAsync(user, password);
        // Fails the calling test if the identity rules reject the user or password.
        Assert.True(result.Succeeded);
        return user;
    });

    public async Task<TokenResult> GetToken(string userName, string machineName, string password = "Secret-123", string? twoFactorCode = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/Print/GetToken")
        {
            Content = JsonContent.Create(new GetTokenData { UserName = userName, Password = password, MachineName = machineName, TwoFactorCode = twoFactorCode })
        };
        // Every token request carries the version header, without which the server refuses even
        // valid tokens.
        request.Headers.Add("X-Version", "2.1.0");
        var response = await CreateClient().SendAsync(request);
        // The body is read whatever the status code, so refusals come back as a TokenResult whose
        // Message and Success can be checked.
        return (await response.Content.ReadFromJsonAsync<TokenResult>())!;
    }

    /// <summary>
    /// A signed-in print client: a user, its token, and a PrintHub connection that collects
    /// the "PrintJob" messages.
    /// </summary>
    public async Task<(HubConnection Hub, Channel<string> PrintJobs, string Token)> Connect(string machineName)
    {
        // Tests depend on the "user-" plus machine-name pattern when they request another token
        // for the same user.
        await CreateUser("user-" + machineName);
        var token = (await GetToken("user-" + machineName, machineName)).Token!;
        var hub = new HubConnectionBuilder().WithUrl(new Uri(Server.BaseAddress, "PrintHub"), options =>
        {
            // The test server handles requests in memory, so the hub uses long polling over the
            // handler the server provides.
            options.Transports = HttpTransportType.LongPolling;
            options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
            options.Headers["Authorization"] = "Bearer " + token;
            options.Headers["X-Version"] = "2.1.0";
        }).Build();
        var printJobs = Channel.CreateUnbounded<string>();
        // TryWrite on an unbounded channel does not block, so each PrintJob id is queued for the
        // test to read.
        hub.On<string>("PrintJob", id => printJobs.Writer.TryWrite(id));
        await hub.StartAsync();
        return (hub, printJobs, token);
    }

    /// <summary>
    /// Each call opens a new scope and context, so reads see what the server has saved, not
    /// entities tracked by an earlier call.
    /// </summary>
    public PrintingDbContext Db() => Services.CreateScope().ServiceProvider.GetRequiredService<PrintingDbContext>();
}
