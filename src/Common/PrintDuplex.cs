namespace Talrenia.Common
{
    /// <summary>
    /// The duplex mode of a print job, as the print client's printer settings name it.
    /// </summary>
    public enum PrintDuplex
    {
        Default,
        Simplex,
        Vertical,
        Horizontal
    }

    public static class PrintDuplexExtensions
    {
        /// <summary>
        /// Parses a stored duplex name, ignoring case; null or an unknown name gives Default.
        /// </summary>
        public static PrintDuplex ParsePrintDuplex(this string? value)
        {
            return Enum.TryParse(value, true, out PrintDuplex duplex) && Enum.IsDefined(duplex) ? duplex : PrintDuplex.Default;
        }
    }
}
