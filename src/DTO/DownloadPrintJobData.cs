/*
 * Carries the queue key, as text, that a print client asks DownloadPrintJob for.
 */
namespace Talrenia.Printing.DTO
{
    public class DownloadPrintJobData
    {
        public string IDPrintQueue { get; set; } = "";
    }
}
