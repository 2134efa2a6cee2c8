/*
 * Defines the EF Core entities behind the printing tables, each implementing its printing
 * interface with Guid keys, so logic written against IPrintingDbContext<TKey> works on them. [Key]
 * marks each primary key. PrintQueue also implements the duplex and file interfaces, which add
 * text columns to the same row.
 */
using System.ComponentModel.DataAnnotations;
using Talrenia.Common.Models;

namespace Talrenia.Printing.Data
{
    public class PrintClient : IPrintClient<Guid>
    {
        [Key]
        public Guid IDPrintClient { get; set; }
        public string? MachineName { get; set; }
        public string? ClientSecret { get; set; }
        public string? Version { get; set; }
        public DateTime? LastConnection { get; set; }
        public string? AddUser { get; set; }
        public string? ChangeUser { get; set; }
    }

    public class PrintClientPrinter : IPrintClientPrinter<Guid>
    {
        [Key]
        public Guid IDPrintClientPrinter { get; set; }
        public Guid PrintClientID { get; set; }
        public PrintClient? PrintClient { get; set; }
        public string? PrinterName { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// This explicit implementation exposes the typed navigation through the interface. The
        /// setter casts, so assigning an IPrintClient&lt;Guid&gt; of any other class throws
        /// InvalidCastException, while null passes through.
        /// </summary>
        IPrintClient<Guid>? IPrintClientPrinter<Guid>.PrintClient
        {
            get => PrintClient;
            set => PrintClient = (PrintClient?)value;
        }
    }

    public class PrintQueue : IPrintQueue<Guid>, IPrintQueueDuplex<Guid>, IPrintQueueFile<Guid>
    {
        [Key]
        public Guid IDPrintQueue { get; set; }
        public Guid PrintClientPrinterID { get; set; }
        public string? PaperSource { get; set; }
        /// <summary>
        /// Defaults to one copy, so a job made by new PrintQueue() or by New without setting Copies
        /// prints once.
        /// </summary>
        public short Copies { get; set; } = 1;
        public string? DocumentType { get; set; }
        public string? Status { get; set; }
        public string? Message { get; set; }
        public string? ChangeUser { get; set; }
        /// <summary>
        /// Stored as text in any case; the download test stores "vertical" and expects Vertical in
        /// the X-Duplex header.
        /// </summary>
        public string? Duplex { get; set; }
        public string? FileName { get; set; }
        public string? SaveTarget { get; set; }
    }

    public class PrinterSettings : IPrinterSettings<Guid>
    {
        [Key]
        public Guid IDPrinterSettings { get; set; }
        public string? UserName { get; set; }
        public string? ReportType { get; set; }
        public Guid PrintClientPrinterID { get; set; }
        public string? PaperSource { get; set; }
    }
}
