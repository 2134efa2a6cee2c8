using Microsoft.AspNetCore.Http;
using Talrenia.Common;

namespace Talrenia.Printing.DTO
{
    /// <summary>
    /// Describes a print job to the print client, as the response headers of DownloadPrintJob.
    /// </summary>
    public class PrintJobRequest
    {
        public string IDPrintQueue { get; set; } = "";
        public string PrinterName { get; set; } = "";
        public string? PaperSource { get; set; }
        public short Copies { get; set; }
        public string? DocumentType { get; set; }
        public PrintDuplex? Duplex { get; set; }
        public string? FileName { get; set; }
        public string? SaveTarget { get; set; }

        /// <summary>
        /// Writes each field that is set as an "X-" header named after it.
        /// </summary>
        public void ToDictionary(IHeaderDictionary headers)
        {
            var values = new Dictionary<string, string?>
            {
                [nameof(IDPrintQueue)] = IDPrintQueue,
                [nameof(PrinterName)] = PrinterName,
                [nameof(PaperSource)] = PaperSource,
                [nameof(Copies)] = Copies.ToString(),
                [nameof(DocumentType)] = DocumentType,
                [nameof(Duplex)] = Duplex?.ToString(),
                [nameof(FileName)] = FileName,
                [nameof(SaveTarget)] = SaveTarget
            };
            foreach (var (name, value) in values)
            {
                if (value is not null)
                    headers["X-" + name] = value;
            }
        }
    }
}
