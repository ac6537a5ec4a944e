/*
 * Serves case searches by passing the user, paging values and optional filters straight to the
 * search repository, with no checks or changes of its own.
 */
using DataLayer.Dtos.CaseDto;
using DataLayer.Repository.SearchCaseRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.SearchCaseServices;

public class SearchCaseService : ISearchCaseService
{
    private readonly ISearchCaseRepo _searchCaseRepo;
    public SearchCaseService(ISearchCaseRepo searchCaseRepo)
    {
        _searchCaseRepo = searchCaseRepo;
    }

    /// <summary>
    /// Arguments are forwarded in their original order, and null filters pass through as given.
    /// </summary>
    public async Task<ResponseType> GetAllCases(Guid userId, int pageNo, int pageSize, string? clientName, string? accidentdDateFrom, string? accidentDateTo, string? qualificationStatus, string? verificationStatus, string? fileName, string? caseNo)
    {
        return await _searchCaseRepo.GetAllCases(userId, pageNo, pageSize, clientName, accidentdDateFrom, accidentDateTo, qualificationStatus,verificationStatus,fileName,caseNo);
    }
}
