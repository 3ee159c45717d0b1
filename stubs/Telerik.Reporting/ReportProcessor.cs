// Stand-in for the Telerik Reporting library: a renderer that writes a plain PDF of the report's title and its parameters.
using System.Collections;
using StandIn;

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; init; }
    }

    public class ReportProcessor
    {
        public RenderingResult RenderReport(string format, InstanceReportSource reportSource, Hashtable deviceInfo)
        {
            if (!string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only PDF rendering is available: " + format);
            string title = reportSource.ReportDocument.Title;
            var lines = new[] { title, "" }.Concat(reportSource.Parameters.Select(p => p.Name + "=" + p.Value));
            return new RenderingResult { DocumentBytes = PlainPdf.Write(title, lines) };
        }
    }
}
