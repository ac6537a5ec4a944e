using EzPrms.Models;

namespace DataLayer.Models
{
    public class DashboardReport
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        // "csvUrl,pdfUrl" once renamed; the stored file's link when added.
        public string URL { get; set; }
        // Comma-joined ReportTypes names.
        public string ReportTypes { get; set; }
        public DateTime GeneratedAt { get; set; }
        public Guid UserId { get; set; }
        public List<User> Firms { get; set; } = new();
    }
}
