using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.CaseDtos;
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.Dashboard;
using DataLayer.Dtos.DownloadDtos;
using DataLayer.Dtos.FileDto.FinalizeBulkDtos;
using DataLayer.Dtos.FileDto.FinalizeCaseDtos;
using DataLayer.Dtos.FileDto;
using DataLayer.Dtos.MarketingLibraryDto;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.ReportDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using Newtonsoft.Json.Linq;
using EzPrms.Models.PrmsPrmsDbContext;

namespace DataLayer.Repository.AdminRepo.AdminPaymentsRepo
{
    public class AdminPaymentsRepository : RepositoryBase, IAdminPaymentsRepository
    {
        public AdminPaymentsRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> ViewAllPayments(int pageNo, int pageSize, string name, string email, string package, DateTime? startDate, DateTime? endDate)
        {
            throw new NotImplementedException();
        }
    }
}
