/*
 * Declares asynchronous access to finalized documents, covering single and bulk downloads, two
 * paged listings and an Excel export, each returning a Task of ResponseType.
 */
using DataLayer.Dtos.FinalizedDocumentsDto;
using DataLayer.Utils;
using System;
using System.Threading.Tasks;
using EzPrms.Configurations;

namespace BusinessLayer.Services.FinalizedDocumentsServices
{
    public interface IFinalizedDocumentsService
    {
        Task<ResponseType> DownlaodSingleFile(Guid caseId, string path);
        /// <summary>
        /// finalizedDate is a nullable DateTime, so a call may pass null for it.
        /// </summary>
        Task<ResponseType> GetAllFinalizedDocuments(Guid userId, int pageNo, int pageSize, string fileName, DateTime? finalizedDate, string templateName);
        Task<ResponseType> GetAllFinalizedIndividualDocuments(Guid userId, int pageNo, int pageSize, string fileName);

        Task<ResponseType> DownloadBulkDocuments(Guid reportId, string type);
        Task<ResponseType> ExportExcellData(Guid reportId);
    }
}
