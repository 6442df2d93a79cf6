// Stand-in for the event log service's query evaluation (see EventLogFolder.cs): the structured XPath
// of a query (e.g. *[System[(EventID=4625 or EventID=4740) and TimeCreated[@SystemTime>='...']]],
// or timediff(@SystemTime) <= ms) is run as XPath 1.0 over each event without its XML namespace.
// SystemTime values and the date-time literals of the query are turned into milliseconds since 1970
// so that they compare as times, as the Windows service compares them.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>One compiled query, tested against events.</summary>
internal sealed partial class EventQueryFilter
{
    private readonly XPathExpression? _expression;

    public EventQueryFilter(string? query)
    {
        if (string.IsNullOrWhiteSpace(query) || query.Trim() == "*") return;
        var numeric = TimeLiteral().Replace(query, m => ToMilliseconds(m.Groups["time"].Value));
        try
        {
            _expression = XPathExpression.Compile(numeric);
            _expression.SetContext(new WindowsFunctions());
        }
        catch (XPathException ex)
        {
            throw new EventLogException($"The specified query is invalid: {ex.Message}", ex);
        }
    }

    /// <summary>True when <paramref name="evt"/> (an Event element as the file holds it) is selected.</summary>
    public bool Matches(XElement evt)
    {
        if (_expression is null) return true;
        var navigator = new XDocument(WithoutNamespace(evt)).CreateNavigator();
        try
        {
            return navigator.Evaluate(_expression) switch
            {
                XPathNodeIterator nodes => nodes.MoveNext(),
                bool value => value,
                double number => number != 0 && !double.IsNaN(number),
                string text => text.Length > 0,
                _ => false,
            };
        }
        catch (XPathException ex)
        {
            throw new EventLogException($"The specified query is invalid: {ex.Message}", ex);
        }
    }

    private static XElement WithoutNamespace(XElement element) => new(
        element.Name.LocalName,
        element.Attributes()
            .Where(attribute => !attribute.IsNamespaceDeclaration)
            .Select(attribute => new XAttribute(
                attribute.Name.LocalName,
                attribute.Name.LocalName == "SystemTime" ? ToMilliseconds(attribute.Value) : attribute.Value)),
        element.Nodes().Select(node => node is XElement child ? WithoutNamespace(child) : node));

    private static string ToMilliseconds(string time)
    {
        if (!DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
            return time;
        return ToMilliseconds(utc).ToString("R", CultureInfo.InvariantCulture);
    }

    private static double ToMilliseconds(DateTime utc) => (utc - DateTime.UnixEpoch).Ticks / (double)TimeSpan.TicksPerMillisecond;

    [GeneratedRegex("""(?<q>['"])(?<time>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?Z?)\k<q>""")]
    private static partial Regex TimeLiteral();

    /// <summary>The query functions the Windows service adds to XPath: timediff(@SystemTime[, @SystemTime]).</summary>
    private sealed class WindowsFunctions : XsltContext
    {
        public override bool Whitespace => true;

        public override int CompareDocument(string baseUri, string nextbaseUri) => 0;

        public override bool PreserveWhitespace(XPathNavigator node) => true;

        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes) =>
            name == "timediff" && prefix.Length == 0
                ? new TimeDifference()
                : throw new XPathException($"Unknown function {name}().");

        public override IXsltContextVariable ResolveVariable(string prefix, string name) =>
            throw new XPathException($"Unknown variable ${name}.");
    }

    /// <summary>timediff(a[, b]): milliseconds from time a to time b (now when absent).</summary>
    private sealed class TimeDifference : IXsltContextFunction
    {
        public int Minargs => 1;

        public int Maxargs => 2;

        public XPathResultType ReturnType => XPathResultType.Number;

        public XPathResultType[] ArgTypes => [XPathResultType.Any, XPathResultType.Any];

        public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            var to = args.Length > 1 ? Number(args[1]) : ToMilliseconds(DateTime.UtcNow);
            return to - Number(args[0]);
        }

        private static double Number(object value) => value switch
        {
            XPathNodeIterator nodes => nodes.MoveNext() ? XmlConvert.ToDouble(nodes.Current!.Value) : double.NaN,
            double number => number,
            _ => double.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture),
        };
    }
}
