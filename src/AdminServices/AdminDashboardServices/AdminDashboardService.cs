/*
 * Serves admin dashboard figures from the dashboard repository and turns the file and case counts
 * into CSV text. The stats call forwards its filters and adds no organization. The CSV export maps
 * each repository count to a labelled row, serializes the rows with CsvHelper, and returns the
 * text as the Data of a 200 response.
 */
using CsvHelper.Configuration;
using CsvHelper;
using DataLayer.Repository.AdminRepo.AdminDashboardRepo;
using DataLayer.Utils;
using System.Globalization;

namespace BusinessLayer.Services.AdminServices.AdminDashboardServices
{
    public class AdminDashboardService : IAdminDashboardService
    {
        private readonly IAdminDashboardRepository _adminDashboardRepository;
        public AdminDashboardService(IAdminDashboardRepository adminDashboardRepository)
        {
            _adminDashboardRepository = adminDashboardRepository;
        }

        public async Task<ResponseType> DashboardStats(string type = null, DateTime? from = null, DateTime? to = null)
        {
            // The fourth argument is always null here, so these stats are never narrowed to an
            // organization, unlike the CSV export, which forwards organizationId.
            return await _adminDashboardRepository.DashboardStats(type, from, to, null);
        }


        public async Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? organizationId)
        {
            var data = await _adminDashboardRepository.DownloadFileCountsCsv(type, from, to, organizationId);

            // Each anonymous object becomes one CSV row. The property names Stat and Value become
            // the header, and list order is row order. Some labels differ from their source
            // fields, such as "Extracted Cases" from UploadedCasesCount and "Finalized Cases" from
            // FinalizedDocumentCount.
            var csvRecords = new List<object>
            {
                new { Stat = "Uploaded Files", Value = data.UploadedFiles },
                new { Stat = "Total Pages", Value = data.TotalPages },
                new { Stat = "Extracted Automatically", Value = data.ExtractedAutomatically },
                new { Stat = "Extracted Manually", Value = data.ExtractedManually },
                new { Stat = "Extracted Cases", Value = data.UploadedCasesCount },
                new { Stat = "Verified Cases", Value = data.VerifiedCases },
                new { Stat = "Unverified Cases", Value = data.UnVerifiedCases },
                new { Stat = "Qualified Cases", Value = data.Qualified },
                new { Stat = "Unqualified Cases", Value = data.UnQualified },
                new { Stat = "Standby Cases", Value = data.StandBy },
                new { Stat = "Finalized Cases", Value = data.FinalizedDocumentCount },
                new { Stat = "Converted Cases", Value = data.Converted }
            };

            var csvData = WriteCsv(csvRecords);
            return new ResponseType
            {
                StatusCode = 200,
                Data = csvData
            };
        }


        /// <summary>
        /// Writes a header row and then one line per record into a string, for example "Stat,Value"
        /// followed by "Uploaded Files,12". InvariantCulture keeps number formatting the same
        /// whatever the server's locale. The catch block only rethrows, so any CsvHelper exception
        /// reaches the caller unchanged.
        /// </summary>
        private string WriteCsv(IEnumerable<object> data)
        {
            try
            {
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = ",",
                };

                using var writer = new StringWriter();
                using var csv = new CsvWriter(writer, config);

                csv.WriteRecords(data);

                return writer.ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
