/*
 * Declares the asynchronous contract for listing files and for reading, verifying, qualifying,
 * finalizing, editing and converting the cases and reports tied to them. Every member returns a
 * Task of ResponseType, so callers await the call and read results or errors from that wrapper
 * rather than from typed return values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Utils;
using EzPrms.Configurations;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using DataLayer.Dtos.CaseDtos;

namespace BusinessLayer.Services.FileServices
{
    public interface IFileService
    {
        /// <summary>
        /// Only userId, pageNo and pageSize are required; omitted filters default to empty strings
        /// and zero, and the upload date bounds travel as strings.
        /// </summary>
        Task<ResponseType> GetAllFiles(Guid userId, int pageNo, int pageSize, string query = "", int filterBy = 0, string uploadedFrom = "", string uploadedTo = "");
        Task<ResponseType> UpdateQualification(Guid caseId, UpdateQualificationDto updateQualificationDto, Guid userId);
        Task<ResponseType> ViewReportById(Guid reportId, int pageNo, int pageSize);
        Task<ResponseType> VerifyCase(Guid caseId, Guid userId);
        /// <summary>
        /// The explicit public modifier adds nothing, since interface members are public by
        /// default.
        /// </summary>
        public Task<ResponseType> ViewCaseById(Guid caseId);
        public Task<ResponseType> FinalizeCase(List<FinalizeCaseDto2> finalizedCaseDto);
        public Task<ResponseType> FinalizeBulkCases(List<FinalizeBulkDto2> flist);
        public Task<ResponseType> QualifyCase(Guid caseId, EzPrms.Configurations.QualificationStatuses status, Guid userId, string message);

        /// <summary>
        /// Case data arrives as a Newtonsoft JObject, so its shape is not fixed by this signature.
        /// </summary>
        Task<ResponseType> UpdateCaseDetails(Guid caseId, Newtonsoft.Json.Linq.JObject caseData);
        Task<ResponseType> UpdateCaseType(Guid caseId, DataLayer.Dtos.FileDto.UpdateCaseTypeDto updateCaseTypeDto);
        Task<ResponseType> AddNewPassenger(AddNewPassengerDto addNewPassengerDto);
        Task<ResponseType> UpdatePassenger(Guid caseId, UpdatePassengerDto updatePassengerDto);
        Task<ResponseType> RemovePassenger(Guid caseId, RemovePassengerDto removePassengerDto);
        Task<ResponseType> AddManualCase(AddMannualCaseDto dto);

        Task<ResponseType> ViewReportForNewCaseById(Guid reportId);

        Task<ResponseType> ConvertCase(Guid caseId);
    }
}
