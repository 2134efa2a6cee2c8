namespace Talrenia.Printing.DTO
{
    /// <summary>
    /// The printers a print client has installed, sent to RegisterPrinters.
    /// </summary>
    public class RegisterPrintersData
    {
        public List<PrinterInfo> printers { get; set; } = new();
    }

    public class PrinterInfo
    {
        public string? Name { get; set; }
        public string? ConnectionId { get; set; }
    }

    /// <summary>
    /// What a print client reports to SetPrintJobStatus once it has printed a job, or failed to.
    /// </summary>
    public class PrintJobResult
    {
        public string IDPrintQueue { get; set; } = "";
        public bool Success { get; set; }
        public string? Message { get; set; }
    }
}
