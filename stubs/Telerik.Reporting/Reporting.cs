// Stand-in for Telerik Reporting, which no registry here serves. It holds only the members the
// server calls, and its "rendering" writes the report name and the parameter values as text.
using System.Collections;
using System.Collections.ObjectModel;
using System.Text;

namespace Telerik.Reporting
{
    public class Parameter
    {
        public Parameter(string name, object? value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object? Value { get; set; }
    }

    public class ParameterCollection : Collection<Parameter>
    {
        public void Add(string name, object? value) => Add(new Parameter(name, value));
    }

    public abstract class ReportSource
    {
        public ParameterCollection Parameters { get; } = new();
    }

    /// <summary>
    /// Names the report by its type name.
    /// </summary>
    public class TypeReportSource : ReportSource
    {
        public string TypeName { get; set; } = "";
    }
}

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public RenderingResult(byte[] documentBytes, string mimeType)
        {
            DocumentBytes = documentBytes;
            MimeType = mimeType;
        }

        public byte[] DocumentBytes { get; }
        public string MimeType { get; }
    }

    public class ReportProcessor
    {
        /// <summary>
        /// Writes the format, the device info's OutputFormat, the report name and each parameter
        /// as "name=value" lines.
        /// </summary>
        public RenderingResult RenderReport(string format, ReportSource reportSource, Hashtable deviceInfo)
        {
            var text = new StringBuilder();
            text.AppendLine($"{format} {deviceInfo["OutputFormat"]}");
            text.AppendLine((reportSource as TypeReportSource)?.TypeName);
            foreach (var parameter in reportSource.Parameters)
                text.AppendLine($"{parameter.Name}={parameter.Value}");
            return new RenderingResult(Encoding.UTF8.GetBytes(text.ToString()), "text/plain");
        }
    }
}
