/*
 * Wires up the print server. A SQLite-backed PrintingDbContext serves both Identity and the
 * printing interfaces, and data protection keys are kept on disk. It also registers the PrintHub
 * authentication scheme, the scoped helper and logic classes, controllers, and the SignalR hub at
 * /PrintHub. The database schema is created at start-up, before any request is served.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Talrenia.Printing.Data;
using Talrenia.Printing.Server;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<PrintingDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Printing")));
// Resolves to the same scoped PrintingDbContext, so Identity and the printing logic share one
// context, and one SaveChanges, per scope.
builder.Services.AddScoped<IPrintingDbContext<Guid>>(sp => sp.GetRequiredService<PrintingDbContext>());
builder.Services.AddIdentityCore<IdentityUser>()
    .AddEntityFrameworkStores<PrintingDbContext>()
    .AddDefaultTokenProviders();

// Keys are kept on disk so tokens still unprotect after a restart.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, "keys")));

#pragma warning disable CS0618 // PrintHubAuthHandler takes the clock in its constructor.
builder.Services.AddSingleton<ISystemClock, SystemClock>();
#pragma warning restore CS0618
builder.Services.AddAuthentication("PrintHub")
    .AddScheme<PrintHubAuthenticationSchemeOptions, PrintHubAuthHandler<Guid>>("PrintHub", null);
builder.Services.AddAuthorization();

builder.Services.Configure<PrintHelperOptions>(builder.Configuration.GetSection(nameof(PrintHelperOptions)));
builder.Services.AddScoped<IPrintHelper<Guid>, PrintHelper<Guid>>();
builder.Services.AddScoped<PrintControllerLogic<Guid, IdentityUser>>();
builder.Services.AddScoped(sp => new PrintHubLogic<Guid>(sp.GetRequiredService<IPrintingDbContext<Guid>>(),
    sp.GetRequiredService<IPrintHelper<Guid>>(), sp.GetRequiredService<ILogger<PrintHubLogic<Guid>>>()));
builder.Services.AddControllers();
builder.Services.AddSignalR();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database is missing; it never migrates an
    // existing one.
    scope.ServiceProvider.GetRequiredService<PrintingDbContext>().Database.EnsureCreated();
}

// Authentication runs before authorization so that [Authorize] sees the principal the PrintHub
// scheme produced.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<PrintHub>("/PrintHub");

app.Run();

public partial class Program
{
}
