/*
 * Serves dashboard figures from the dashboard repository, either as the repository returns them or
 * as two-column CSV text built here with CsvHelper.
 */
using CsvHelper;
using CsvHelper.Configuration;
using DataLayer.Repository.DashboardRepo;
using DataLayer.Utils;
using System.Globalization;

namespace BusinessLayer.Services.DashboardServices;
public class DashboardService : IDashboardService
{
    private readonly IDashboardRepository _dashboardRepository;

    public DashboardService(IDashboardRepository dashboardRepository)
    {
        _dashboardRepository = dashboardRepository;
    }

    public async Task<ResponseType> DashboardStats(string type, DateTime? from, DateTime? to, Guid? userId)
    {
        return await _dashboardRepository.DashboardStats(type, from, to, userId);
    }

    public async Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? userId)
    {
        // This repository call returns a counts object rather than a ResponseType, and its twelve
        // fields become one row each, in the order listed below.
        var data = await _dashboardRepository.DownloadFileCountsCsv(type, from, to, userId);

        var csvRecords = new List<object>
        {
            new { FieldName = "Uploaded Files", Count = data.UploadedFiles },
            new { FieldName = "Total Pages", Count=data.TotalPages},
            new { FieldName = "Extracted Automatically", Count=data.ExtractedAutomatically},
            new { FieldName = "Extracted Manually", Count=data.ExtractedManually},
            new { FieldName = "Extracted Cases", Count = data.UploadedCasesCount },
            new { FieldName = "Verified Cases", Count=data.VerifiedCases},
            new { FieldName = "Unverified Cases", Count=data.UnVerifiedCases},
            new { FieldName = "Qualified Cases", Count=data.Qualified},
            new { FieldName = "Unqualified Cases", Count=data.UnQualified},
            new { FieldName = "Standby Cases", Count=data.StandBy},
            new { FieldName = "Finalized Cases", Count = data.FinalizedDocumentCount},
            new { FieldName = "Converted Cases", Count = data.Converted},
        };
        

        // CsvHelper takes the header from the anonymous type's property names, so the text starts
        // with "FieldName,Count", followed by rows such as "Uploaded Files,12".
        var csv = WriteCsv(csvRecords);

        // The CSV goes back as a string in Data with status 200.
        return new ResponseType
        {
            StatusCode = 200,
            Data = csv
        };
    }

    private string WriteCsv(IEnumerable<object> data)
    {
        try
        {

            // InvariantCulture keeps number formatting the same on any server culture, and no
            // label contains a comma, so no field needs quoting.
            var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ","
                
                
            };
            using (var stringWriter = new StringWriter())
            using (var csvWriter = new CsvWriter(stringWriter, csvConfiguration))
            {
                csvWriter.WriteRecords(data);
                return stringWriter.ToString();
            }
        }
        catch (Exception)
        {

            throw;
        }
        
    }

    }
