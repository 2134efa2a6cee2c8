/*
 * Pairs a print client printer with its printer settings; both are required and share one key
 * type.
 */
using Talrenia.Common.Models;

namespace Talrenia.Printing.Server;

public class GetPrinterResult<TKey> where TKey : struct, IEquatable<TKey>
{
    public required IPrintClientPrinter<TKey> Printer { get; set; }
    public required IPrinterSettings<TKey> PrinterSettings { get; set; }
}
