/*
 * Lists the packages with the shortest first, and updates several at once from a list of changes.
 * It checks every id before touching any, so one bad id leaves all packages unchanged.
 */
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Utils;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.AdminRepo.AdminMembershipRepo
{
    // The membership packages (seeded in PrmsDbContext), as the admin sees and prices them.
    public class AdminMembershipRepository : RepositoryBase, IAdminMembershipRepository
    {
        public AdminMembershipRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> ViewAllPackages()
        {
            // Ordered by Days, so the shortest package comes first; only the listed fields are
            // sent out.
            var packages = await _context.Packages
                .OrderBy(p => p.Days)
                .Select(p => new { p.Id, p.Name, p.Price, p.Days, p.Description })
                .ToListAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Packages found.",
                Data = packages
            };
        }

        public async Task<ResponseType> Updatepackage(List<UpdatePackageMemeberShipDto> updatePackageMemeberShipDto)
        {
            var ids = updatePackageMemeberShipDto.Select(p => p.Id).ToList();
            var packages = await _context.Packages.Where(p => ids.Contains(p.Id)).ToListAsync();
            // The ids are compared as a distinct set, so one unknown id gives 404 and nothing is
            // saved. An empty list passes, with 0 found against 0 asked, saves nothing and still
            // returns 200.
            if (packages.Count != ids.Distinct().Count())
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Package not found."
                };
            }

            // If an id appears twice, both entries are applied in order and the last one wins.
            // Name is never changed here.
            foreach (var dto in updatePackageMemeberShipDto)
            {
                var package = packages.First(p => p.Id == dto.Id);
                package.Price = dto.Price;
                package.Days = dto.Days;
                package.Description = dto.Description;
            }
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Packages updated successfully."
            };
        }
    }
}
