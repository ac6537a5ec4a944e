/*
 * Builds the HTML body sent when a dashboard report is ready. Every inserted value is
 * HTML-encoded, and firm names, sections and time arrive already formatted as single strings.
 */
using System.Net;

namespace DataLayer.EmailTemplatesHTML
{
    public static class ReportGenerated
    {
        public static string EmailTemplate(string baseFileName, string firmNames, string reportTypes, string generatedAt)
        {
            return $@"<html><body>
<h2>Your report is ready</h2>
<p>Report: <b>{WebUtility.HtmlEncode(baseFileName)}</b></p>
<p>Firms: {WebUtility.HtmlEncode(firmNames)}</p>
<p>Sections: {WebUtility.HtmlEncode(reportTypes)}</p>
<p>Generated at: {WebUtility.HtmlEncode(generatedAt)}</p>
</body></html>";
        }
    }
}
