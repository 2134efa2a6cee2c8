/*
 * Stores each print job's document as a blob named by its queue key and finds a user's printers by
 * joining printer settings to client printers. It pushes job keys over SignalR to the connection a
 * printer was registered on, which it looks up in the static PrintHubLogic<TKey>.ClientPrinters
 * map shared by all instances. PrintTelerikReport runs the whole path: render, add a PENDING
 * PrintQueue row, save, upload the blob under the row's key, then notify the client if it is
 * connected. ProcessPrintJobs resends the PENDING jobs of a machine's connected printers.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace Talrenia.Printing.Server
{
    /// <summary>
    /// Keeps print jobs in Azure Blob Storage, chooses users' printers from their printer settings
    /// and tells connected print clients of their jobs through the PrintHub.
    /// </summary>
    public class PrintHelper<TKey> : IPrintHelper<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        private readonly IPrintingDbContext<TKey> db;
        private readonly IHubContext<PrintHub> hubContext;

        public PrintHelper(IOptions<PrintHelperOptions> options, IPrintingDbContext<TKey> db, IHubContext<PrintHub> hubContext)
        {
            Options = options.Value;
            this.db = db;
            this.hubContext = hubContext;
        }

        /// <summary>
        /// Bound in Program from the PrintHelperOptions configuration section;
        /// StorageConnectionString and PrintQueueContainer locate the job store.
        /// </summary>
        public PrintHelperOptions Options { get; init; }

        /// <summary>
        /// The user GetPrinters falls back to when no name is passed; it stays empty until a caller
        /// sets it.
        /// </summary>
        public string UserName { get; set; } = "";

        /// <summary>
        /// Builds a new service client on each call and creates the queue container when it is
        /// absent, so Upload, Download and Delete never meet a missing container.
        /// </summary>
        public Azure.Storage.Blobs.BlobContainerClient GetBlobContainerClient()
        {
            var container = new BlobServiceClient(Options.StorageConnectionString).GetBlobContainerClient(Options.PrintQueueContainer);
            container.CreateIfNotExists();
            return container;
        }

        public async Task Upload(TKey IDPrintQueue, Stream stream, CancellationToken cancellationToken = default)
        {
            // The true argument overwrites any blob with the same key, so uploading again replaces
            // a job's document.
            await GetBlobContainerClient().GetBlobClient(IDPrintQueue.ToString()).UploadAsync(stream, true, cancellationToken);
        }

        public async Task<Stream> Download(TKey IDPrintQueue, CancellationToken cancellationToken = default)
        {
            var result = await GetBlobContainerClient().GetBlobClient(IDPrintQueue.ToString()).DownloadStreamingAsync(cancellationToken: cancellationToken);
            // The caller receives the network content stream and is responsible for disposing it.
            return result.Value.Content;
        }

        public async Task Delete(TKey IDPrintQueue, CancellationToken cancellationToken = default)
        {
            await GetBlobContainerClient().GetBlobClient(IDPrintQueue.ToString()).DeleteIfExistsAsync(cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Takes any container name and, unlike GetBlobContainerClient, never creates the
        /// container.
        /// </summary>
        public async Task<List<string>> ListFiles(string container, string prefix = "", CancellationToken cancellationToken = default)
        {
            var names = new List<string>();
            var client = new BlobServiceClient(Options.StorageConnectionString).GetBlobContainerClient(container);
            // A container that does not exist yet holds no files.
            if (!await client.ExistsAsync(cancellationToken))
                return names;
            await foreach (var blob in client.GetBlobsAsync(BlobTraits.None, BlobStates.None, prefix, cancellationToken))
                names.Add(blob.Name);
            return names;
        }

        public async Task<DownloadFileResult> DownloadFile(string container, string FileName, CancellationToken cancellationToken = default)
        {
            var blob = new BlobServiceClient(Options.StorageConnectionString).GetBlobContainerClient(container).GetBlobClient(FileName);
            // A missing blob makes the Azure SDK throw RequestFailedException, which propagates to
            // the caller.
            var result = (await blob.DownloadStreamingAsync(cancellationToken: cancellationToken)).Value;
            // ContentType falls back to application/octet-stream when the blob has none stored.
            return new DownloadFileResult
            {
                Stream = result.Content,
                FileName = FileName,
                ContentType = result.Details.ContentType ?? "application/octet-stream",
                Length = result.Details.ContentLength
            };
        }

        /// <summary>
        /// Filters settings by user name, and by report type only when one is given, then
        /// inner-joins each setting to its client printer, so settings whose printer row is gone
        /// drop out. With reportType null, the user's settings for every report type match.
        /// </summary>
        public async Task<List<GetPrinterResult<TKey>>> GetPrinters(string? reportType = null, string? UserName = null, CancellationToken cancellationToken = default)
        {
            // The parameter shadows the property, so this.UserName supplies the default.
            UserName ??= this.UserName;
            var settings = db.PrinterSettings.Where(a => a.UserName == UserName);
            if (reportType is not null)
                settings = settings.Where(a => a.ReportType == reportType);

            // The join runs in the database; the pairs are materialized first and only then mapped
            // to GetPrinterResult in memory.
            var printers = await (
                from s in settings
                join p in db.PrintClientPrinter on s.PrintClientPrinterID equals p.IDPrintClientPrinter
                select new { PrinterSettings = s, Printer = p }
            ).ToListAsync(cancellationToken);
            return printers.Select(a => new GetPrinterResult<TKey> { Printer = a.Printer, PrinterSettings = a.PrinterSettings }).ToList();
        }

        public async Task<GetPrinterResult<TKey>?> GetPrinter(string? reportType = null, string? UserName = null, CancellationToken cancellationToken = default)
        {
            // When several settings match, which one comes first depends on database order,
            // because GetPrinters applies no sort.
            return (await GetPrinters(reportType, UserName, cancellationToken)).FirstOrDefault();
        }

        public async Task PrintJob(string ConnectionId, TKey IDPrintQueue, CancellationToken cancellationToken = default)
        {
            // The client receives the queue key as a string through its PrintJob handler.
            await hubContext.Clients.Client(ConnectionId).SendAsync("PrintJob", IDPrintQueue.ToString(), cancellationToken);
        }

        public async Task ProcessPrintJobs(string MachineName, CancellationToken cancellationToken = default)
        {
            // Selects every printer of the client with this machine name, whether Active or not.
            var printers = await (
                from p in db.PrintClientPrinter
                join c in db.PrintClient on p.PrintClientID equals c.IDPrintClient
                where c.MachineName == MachineName
                select p
            ).ToListAsync(cancellationToken);

            foreach (var printer in printers)
            {
                // Printers not mapped to a live connection are skipped, and their jobs stay
                // PENDING for a later run.
                if (!PrintHubLogic<TKey>.ClientPrinters.TryGetValue(printer.IDPrintClientPrinter, out var info) || info.ConnectionId is null)
                    continue;

                var id = printer.IDPrintClientPrinter;
                // Equals is used because the generic TKey has no == operator. Jobs in any other
                // status, such as SENT or PRINTED, are not sent again.
                var jobs = await db.PrintQueue.Where(a => a.PrintClientPrinterID.Equals(id) && a.Status == "PENDING").ToListAsync(cancellationToken);
                foreach (var job in jobs)
                    await PrintJob(info.ConnectionId, job.IDPrintQueue, cancellationToken);
            }
        }

        public async Task PrintTelerikReport(GetPrinterResult<TKey> printer, string reportName, ParameterCollection parameters, short copies = 1, CancellationToken cancellationToken = default)
        {
            var reportSource = new TypeReportSource { TypeName = reportName };
            foreach (var parameter in parameters)
                reportSource.Parameters.Add(parameter);
            // Renders in the IMAGE format with the default image device settings; the resulting
            // bytes become the job's document.
            var rendered = new ReportProcessor().RenderReport("IMAGE", reportSource, ImageDeviceSettings.Default.ToHashtable());

            // New creates the concrete entity behind the interface and runs this initializer, so
            // the Copies set here replaces the entity's default of one.
            var queue = db.PrintQueue.New(a =>
            {
                a.PrintClientPrinterID = printer.Printer.IDPrintClientPrinter;
                a.PaperSource = printer.PrinterSettings.PaperSource;
                a.Copies = copies;
                a.DocumentType = reportName;
                a.Status = "PENDING";
            });
            db.PrintQueue.Add(queue);
            // The row is saved before the upload, so it exists, PENDING and keyed, before its blob
            // does.
            await db.SaveChangesAsync(cancellationToken);

            // The blob is named by the queue key, which is how Download finds it later.
            await Upload(queue.IDPrintQueue, new MemoryStream(rendered.DocumentBytes), cancellationToken);

            // Without a live connection the job waits as PENDING until ProcessPrintJobs sends it.
            if (PrintHubLogic<TKey>.ClientPrinters.TryGetValue(printer.Printer.IDPrintClientPrinter, out var info) && info.ConnectionId is not null)
                await PrintJob(info.ConnectionId, queue.IDPrintQueue, cancellationToken);
        }
    }
}
