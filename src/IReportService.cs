/*
 * Sets out report upload with a stored file path, a PDF check on uploaded files, and the Avoid and
 * Cancel actions on reports.
 */
using DataLayer.Dtos.ReportDto;
using DataLayer.Utils;
using Microsoft.AspNetCore.Http;
public interface IReportService
{
    Task<ResponseType> UploadReport(UploadReportDto uploadReportDto, string reportPath, Guid userId);
    bool IsPdfFile(IFormFile file); 
    Task<ResponseType> Avoid(DataLayer.Dtos.ReportDto.AvoidReportDto dto, Guid userId);
    Task<ResponseType> Cancel(Guid  reportId);
}
