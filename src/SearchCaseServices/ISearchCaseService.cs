/*
 * Declares one paged case search whose filters, including the accident date range, all arrive as
 * strings.
 */
using System;
using System.Threading.Tasks;
using DataLayer.Utils;

namespace BusinessLayer.Services.SearchCaseServices
{
    public interface ISearchCaseService
    {
        Task<ResponseType> GetAllCases(Guid userId,int pageNo, int pageSize, string clientName, string accidentdDateFrom, string accidentDateTo, string qualificationStatus, string verificationStatus, string filenName, string caseNo);
    }
}
