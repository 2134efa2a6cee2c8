/*
 * Collects image rendering options, with named presets, and flattens them into a Hashtable keyed
 * by property name. Default, HighQuality and Draft each build a new instance on every access, so a
 * caller can change the result without affecting other callers. ToHashtable always writes
 * OutputFormat, DpiX and DpiY, and adds the page range and the two string options only when they
 * are set.
 */
using System.Collections;

namespace Talrenia.Printing.Server;

public class ImageDeviceSettings
{
    public string OutputFormat { get; set; } = "PNG";
    public int? StartPage { get; set; }
    public int? EndPage { get; set; }
    public int DpiX { get; set; } = 300;
    public int DpiY { get; set; } = 300;
    public string? TiffCompression { get; set; }
    public string? TextRenderingHint { get; set; }

    public static ImageDeviceSettings Default => new();

    public static ImageDeviceSettings HighQuality => new()
    {
        DpiX = 300,
        DpiY = 300,
        TextRenderingHint = "AntiAliasGridFit"
    };

    public static ImageDeviceSettings Draft => new()
    {
        DpiX = 96,
        DpiY = 96
    };

    public Hashtable ToHashtable()
    {
        var hashtable = new Hashtable
        {
            ["OutputFormat"] = OutputFormat
        };

        // Unset page bounds are left out of the table rather than stored as null.
        if (StartPage.HasValue) hashtable["StartPage"] = StartPage.Value;
        if (EndPage.HasValue) hashtable["EndPage"] = EndPage.Value;
        hashtable["DpiX"] = DpiX;
        hashtable["DpiY"] = DpiY;

        if (!string.IsNullOrEmpty(TiffCompression))
            hashtable["TiffCompression"] = TiffCompression;

        if (!string.IsNullOrEmpty(TextRenderingHint))
            hashtable["TextRenderingHint"] = TextRenderingHint;

        return hashtable;
    }
}
