/*
 * Lists and updates membership packages by handing each call straight to the membership
 * repository. No validation is done here.
 */
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Repository.AdminRepo.AdminMembershipRepo;
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminMembershipServices
{
    public class AdminMembershipService : IAdminMembeshipService
    {
        private readonly IAdminMembershipRepository _membershipRepository;
        public AdminMembershipService(IAdminMembershipRepository membershipRepository)
        {
            _membershipRepository = membershipRepository;
        }

        public async Task<ResponseType> ViewAllPackages()
        {
            return await _membershipRepository.ViewAllPackages();
        }

        /// <summary>
        /// The whole list goes to the repository in one call, so one request can update several
        /// packages.
        /// </summary>
        public async Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto)
        {
            return await _membershipRepository.Updatepackage(updatePackageMemeberShipDto);
        }
    }
}
