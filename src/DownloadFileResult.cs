/*
 * Bundles a file's stream with its name, content type and byte length; only Length may be left
 * unset.
 */
namespace Talrenia.Printing.Server;

public class DownloadFileResult
{
    public required Stream Stream { get; set; }

    public required string FileName { get; set; }

    public long Length { get; set; }

    public required string ContentType { get; set; }
}
