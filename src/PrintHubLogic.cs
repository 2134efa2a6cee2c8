using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Talrenia.Common.Models;
using Talrenia.Printing.Data;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Server
{
    /// <summary>
    /// `PrintHubLogic` holds the server-side logic of the print hub, parameterized by a generic type `TKey`.
    /// The `TKey` represents the type of the primary key used by the printing entities.
    /// </summary>
    /// <typeparam name="TKey">The type of the primary key used by the printing entities.</typeparam>
    public class PrintHubLogic<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Represents a ConcurrentDictionary of printer information for the print hub.
        /// </summary>
        /// <typeparam name="TKey">The type of the keys in the dictionary.</typeparam>
        /// <remarks>
        /// This variable is used to store a collection of printer information in the form of a ConcurrentDictionary.
        /// It is defined in the public contract `Talrenia.Printing.Server.PrintHubLogic`.
        /// The keys of the dictionary are of type `TKey` and the values are of type `PrinterInfo`.
        /// This ConcurrentDictionary can be accessed and modified by multiple threads concurrently without the need for explicit synchronization.
        /// </remarks>
        /// <example>
        /// <code>
        /// var clientPrinters = PrintHubLogic.ClientPrinters;
        /// foreach (var kv in clientPrinters)
        /// {
        ///     Console.WriteLine($"Printer Key: {kv.Key}");
        ///     Console.WriteLine($"Printer Name: {kv.Value.Name}");
        ///     Console.WriteLine($"Printer Connection ID: {kv.Value.ConnectionId}");
        /// }
        /// </code>
        /// </example>
        public static ConcurrentDictionary<TKey, PrinterInfo> ClientPrinters = new();

        private readonly IPrintingDbContext<TKey> db;
        private readonly IPrintHelper<TKey> printHelper;
        private readonly ILogger logger;

        /// <summary>
        /// Represents a logic for a Print Hub.
        /// </summary>
        /// <typeparam name="TKey">The type of the key used in the print client printers.</typeparam>
        /// <remarks>
        /// This class encapsulates the logic for a Print Hub, which registers client printers, runs print jobs and records their status.
        /// It requires the printing database context, the print helper and a logger as constructor parameters.
        /// </remarks>
        public PrintHubLogic(IPrintingDbContext<TKey> db, IPrintHelper<TKey> printHelper, ILogger logger)
        {
            this.db = db;
            this.printHelper = printHelper;
            this.logger = logger;
        }

        /// <summary>
        /// RegisterPrinters registers or updates the printers for a client based on the provided RegisterPrintersData.
        /// </summary>
        /// <param name="Context">The HubCallerContext.</param>
        /// <param name="data">The RegisterPrintersData containing the machine name and printers.</param>
        /// <returns>A string representing the registration result.</returns>
        public virtual async Task<string> RegisterPrinters(HubCallerContext Context, RegisterPrintersData data)
        {
            const string c_exclude_regex = @"\(redirected \d+\)";

            var machineName = Context.User.FindFirst(System.Security.Claims.ClaimTypes.Name).Value;

            var printClient = await db.PrintClient.Where(a => a.MachineName == machineName).FirstOrDefaultAsync();
            if (printClient is null)
            {
                printClient = db.PrintClient.New(a => a.MachineName = machineName);
                db.PrintClient.Add(printClient);
            }

            printClient.LastConnection = DateTime.Now;
            printClient.Version = Context.User.Claims.Where(a => a.Type == System.Security.Claims.ClaimTypes.Version).Select(a => a.Value).FirstOrDefault() ?? "Unknown";

            var registeredPrinters = await db.PrintClientPrinter.Where(a => a.PrintClientID.Equals(printClient.IDPrintClient)).ToListAsync();

            Regex regex = new(c_exclude_regex);

            // Filtrar las impresoras que no coinciden con el patrón
            var filteredPrinters = data.printers.Where(a => !string.IsNullOrWhiteSpace(a.Name) && !regex.IsMatch(a.Name)).ToList();

            // Para cada impresora en `registeredPrinters` que no están en `filteredPrinters`, establecer `Active` en `false`
            var inactivePrinters = registeredPrinters.Where(a => !filteredPrinters.Select(b => b.Name).Contains(a.PrinterName)).ToList();
            foreach (var printer in inactivePrinters)
            {
                printer.Active = false;
            }

            await db.SaveChangesAsync();

            // Procesar las impresoras filtradas
            foreach (var p in filteredPrinters)
            {
                p.ConnectionId = Context.ConnectionId;
                var registeredPrinter = registeredPrinters.FirstOrDefault(a => a.PrinterName == p.Name);
                if (registeredPrinter is null)
                {
                    registeredPrinter = db.PrintClientPrinter.New(a => {
                        a.PrintClient = printClient;
                        a.PrinterName = p.Name;
                    });
                    db.PrintClientPrinter.Add(registeredPrinter);
                    registeredPrinters.Add(registeredPrinter);
                }
                registeredPrinter.Active = true;

                await db.SaveChangesAsync();
                ClientPrinters[registeredPrinter.IDPrintClientPrinter] = p;
            }

            db.SaveChanges();
            return "OK";
        }

        /// <summary>
        /// Runs the print jobs for the specified context.
        /// </summary>
        /// <param name="Context">The hub caller context.</param>
        public virtual async Task RunPrintJobs(HubCallerContext Context)
        {
            var machineName = Context.User.FindFirst(System.Security.Claims.ClaimTypes.Name).Value;

            await printHelper.ProcessPrintJobs(machineName);
        }

        /// <summary>
        /// Updates the print job status.
        /// </summary>
        /// <param name="Context">The hub caller context; only its own jobs are updated.</param>
        /// <param name="result">The print job result.</param>
        public virtual async Task SetPrintJobStatus(HubCallerContext Context, PrintJobResult result)
        {
            var key = Common.EFCore.KeyHelper.ParseKeyValue<TKey>(result.IDPrintQueue);
            var machineName = Context.User.FindFirst(System.Security.Claims.ClaimTypes.Name).Value;

            var printQueue = await (
                from q in db.PrintQueue
                join p in db.PrintClientPrinter on q.PrintClientPrinterID equals p.IDPrintClientPrinter
                join c in db.PrintClient on p.PrintClientID equals c.IDPrintClient
                where q.IDPrintQueue.Equals(key) && c.MachineName == machineName
                select q
            ).FirstOrDefaultAsync();
            if (printQueue is not null)
            {
                printQueue.Status = result.Success ? "PRINTED" : "ERROR";
                printQueue.Message = result.Message?.Length > 500 ? result.Message[..500] : result.Message;
                await db.SaveChangesAsync();

                logger.LogInformation($"IDPrintQueue: {result.IDPrintQueue}\nStatus: {printQueue.Status}\nMessage: {result.Message}");
            }
        }

        /// <summary>
        /// This method is called when a client disconnects from the print hub. It removes all the printers associated
        /// with the client from the client printers list by looking up the connection ID.
        /// </summary>
        /// <param name="Context">The HubCallerContext instance.</param>
        /// <returns>Returns nothing.</returns>
        public virtual void OnDisconnected(HubCallerContext Context)
        {
            lock (ClientPrinters)
            {
                // Get all the printer keys associated with the connection ID
                var printerKeys = ClientPrinters.Where(a => a.Value.ConnectionId == Context.ConnectionId).Select(a => a.Key).ToList();

                // Loop through each printer key and remove it from the client printers list
                foreach (var key in printerKeys)
                {
                    ClientPrinters.TryRemove(key, out var value);
                }
            }
        }
    }
}
