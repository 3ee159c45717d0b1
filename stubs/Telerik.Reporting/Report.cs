// Stand-in for the Telerik Reporting library: report definitions as read from the plain XML report files this stand-in ships.
using System.Xml.Linq;

namespace Telerik.Reporting
{
    public class ReportItemBase
    {
        public List<ReportItemBase> Items { get; } = new List<ReportItemBase>();
    }

    public class DataItem : ReportItemBase
    {
        public object DataSource { get; set; }
    }

    public class Report : DataItem
    {
        internal string Title { get; set; }

        public List<ReportParameter> ReportParameters { get; } = new List<ReportParameter>();
    }

    public class ReportParameter
    {
        public ReportParameterAvailableValues AvailableValues { get; } = new ReportParameterAvailableValues();
    }

    public class ReportParameterAvailableValues
    {
        public object DataSource { get; set; }
    }

    public class SqlDataSource
    {
        public string ConnectionString { get; set; }
    }

    public class Parameter
    {
        public Parameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class UriReportSource
    {
        public string Uri { get; set; }
        public List<Parameter> Parameters { get; } = new List<Parameter>();
    }

    public class InstanceReportSource
    {
        public Report ReportDocument { get; set; }
        public List<Parameter> Parameters { get; } = new List<Parameter>();
    }

    /// <summary>
    /// Reads a report file of the form &lt;Report Title="..." /&gt;.
    /// </summary>
    public class ReportPackager
    {
        /// <summary>
        /// Telerik's ReportPackager unpacks a zipped .trdp package; here everything but the root's
        /// Title is ignored, so items, parameters and data sources stay empty.
        /// </summary>
        public ReportItemBase UnpackageDocument(Stream stream)
        {
            XElement root = XElement.Load(stream);
            if (root.Name != "Report")
                throw new InvalidDataException("The file holds no report.");
            return new Report { Title = (string)root.Attribute("Title") ?? "" };
        }
    }
}
