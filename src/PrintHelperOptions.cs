/*
 * Nullable, settable settings: a storage connection string plus print queue and installer MSI
 * container names.
 */
namespace Talrenia.Printing.Server
{
    public class PrintHelperOptions
    {
        public string? StorageConnectionString { get; set; }
        public string? PrintQueueContainer { get; set; }
        public string? PrintInstallerMsiContainer { get; set; }
    }
}
