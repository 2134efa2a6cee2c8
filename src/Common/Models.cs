namespace Talrenia.Common.Models
{
    /// <summary>
    /// A machine that runs the print service; keyed by its machine name.
    /// </summary>
    public interface IPrintClient<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDPrintClient { get; set; }
        string? MachineName { get; set; }
        string? ClientSecret { get; set; }
        string? Version { get; set; }
        DateTime? LastConnection { get; set; }
        string? AddUser { get; set; }
        string? ChangeUser { get; set; }
    }

    /// <summary>
    /// A printer that a print client registered.
    /// </summary>
    public interface IPrintClientPrinter<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDPrintClientPrinter { get; set; }
        TKey PrintClientID { get; set; }
        IPrintClient<TKey>? PrintClient { get; set; }
        string? PrinterName { get; set; }
        bool Active { get; set; }
    }

    /// <summary>
    /// A print job for a client printer; its document is the blob named by IDPrintQueue.
    /// </summary>
    public interface IPrintQueue<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDPrintQueue { get; set; }
        TKey PrintClientPrinterID { get; set; }
        string? PaperSource { get; set; }
        short Copies { get; set; }
        string? DocumentType { get; set; }
        string? Status { get; set; }
        string? Message { get; set; }
        string? ChangeUser { get; set; }
    }

    public interface IPrintQueueDuplex<TKey> where TKey : struct, IEquatable<TKey>
    {
        string? Duplex { get; set; }
    }

    public interface IPrintQueueFile<TKey> where TKey : struct, IEquatable<TKey>
    {
        string? FileName { get; set; }
        string? SaveTarget { get; set; }
    }

    /// <summary>
    /// The printer a user prints to, for one report type or, with ReportType null, for any.
    /// </summary>
    public interface IPrinterSettings<TKey> where TKey : struct, IEquatable<TKey>
    {
        TKey IDPrinterSettings { get; set; }
        string? UserName { get; set; }
        string? ReportType { get; set; }
        TKey PrintClientPrinterID { get; set; }
        string? PaperSource { get; set; }
    }
}
