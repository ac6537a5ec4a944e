/*
 * Declares dashboard report operations: paged listing, renaming, deletion, recording a generated
 * report and sending a generation email.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataLayer.Dtos.AdminDtos.DashboardDto;
using DataLayer.Utils;
using DataLayer.Enums;

namespace BusinessLayer.Services.ReportService
{
    public interface IDashboardReportService
    {
        /// <summary>
        /// When only userId is passed, the defaults give pageNo 0, pageSize 10, filterBy 0 and an
        /// empty search term.
        /// </summary>
        Task<ResponseType> GetAllReports(Guid userId, int pageNo = 0, int pageSize = 10, int filterBy = 0, string searchTerm = "");
        
        Task<ResponseType> UpdateReportName(UpdateReportDto updateReportDto, Guid userId);

        Task<ResponseType> DeleteReport(Guid id, Guid userId);
        /// <summary>
        /// Returns Task of bool rather than ResponseType. generatedAt is a DateTime here but a
        /// string in SendReportGenerationEmail.
        /// </summary>
        Task<bool> AddDashboardReportRecord(string filePath, List<ReportTypes> reportTypes, List<Guid> firms, DateTime generatedAt, string title, Guid userIds);

        Task<bool> SendReportGenerationEmail(Guid userId, string baseFileName, List<string> firmNames, List<string> reportTypes, string generatedAt);


    }
}
