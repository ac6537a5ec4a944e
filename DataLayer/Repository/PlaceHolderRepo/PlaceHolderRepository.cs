/*
 * Manages a user's named placeholders, with NameTakenAsync enforcing the per-user name rule.
 * Create and update both call NameTakenAsync before saving and answer 409 on a clash. Deleting
 * also removes every coordinate that points at the placeholder, in the same save. The list reads
 * only the given user's placeholders, can narrow them by part of the name, orders them by name and
 * hands them to PagedAsync.
 */
using DataLayer.Dtos.PlaceHolderDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.PlaceHolderRepo
{
    public class PlaceHolderRepository : RepositoryBase, IPlaceHolderRepository
    {
        public PlaceHolderRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> CreatePlaceHolder(CreatePlaceHolderDto createPlaceHolderDto)
        {
            // exceptId is null on create, so p.Id != exceptId holds for every row and any matching
            // name of this user blocks it: if "Client" exists, "client " clashes after trimming
            // and lowering.
            if (await NameTakenAsync(createPlaceHolderDto.UserId, createPlaceHolderDto.Name, null))
            {
                return new ResponseType { StatusCode = 409, Title = "Placeholder already exists." };
            }

            // The name is stored as given, untrimmed; only the comparison in NameTakenAsync trims
            // and lowers it.
            var placeHolder = new PlaceHolder
            {
                Name = createPlaceHolderDto.Name,
                UserId = createPlaceHolderDto.UserId,
                CreatedAt = DateTime.UtcNow
            };
            _context.PlaceHolders.Add(placeHolder);
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Placeholder created successfully.", Data = placeHolder };
        }

        // The placeholder's coordinates on templates go with it.
        public async Task<ResponseType> DeletePlaceHolderById(Guid placeholderId)
        {
            var placeHolder = await _context.PlaceHolders.FirstOrDefaultAsync(p => p.Id == placeholderId);
            if (placeHolder == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Placeholder not found." };
            }

            // ToListAsync loads the matching coordinates so they are tracked. They are then marked
            // for removal together with the placeholder, and the single SaveChangesAsync writes
            // both.
            _context.Coordinates.RemoveRange(await _context.Coordinates.Where(c => c.PlaceHolderId == placeholderId).ToListAsync());
            _context.PlaceHolders.Remove(placeHolder);
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Placeholder deleted successfully." };
        }

        public async Task<ResponseType> UpdatePlaceHolderById(UpdatePlaceHolderDto updatePlaceHolderDto)
        {
            var placeHolder = await _context.PlaceHolders.FirstOrDefaultAsync(p => p.Id == updatePlaceHolderDto.Id);
            if (placeHolder == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Placeholder not found." };
            }
            // The placeholder's own id is excluded, so renaming "Date" to "DATE" passes, while
            // taking another of the user's names gives 409. The owner comes from the stored row,
            // not the dto.
            if (await NameTakenAsync(placeHolder.UserId, updatePlaceHolderDto.Name, placeHolder.Id))
            {
                return new ResponseType { StatusCode = 409, Title = "Placeholder already exists." };
            }

            placeHolder.Name = updatePlaceHolderDto.Name;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Placeholder updated successfully.", Data = placeHolder };
        }

        public async Task<ResponseType> GetAllPlaceHolders(Guid userId, int pageNo, int pageSize, string placeholderName)
        {
            var placeHolders = _context.PlaceHolders.Where(p => p.UserId == userId);
            if (!string.IsNullOrWhiteSpace(placeholderName))
            {
                // The search text is trimmed and lowered, then matched as a substring of the
                // lowered name, so "  cli" finds "Client Name".
                var name = placeholderName.Trim().ToLower();
                placeHolders = placeHolders.Where(p => p.Name.ToLower().Contains(name));
            }

            return await PagedAsync(placeHolders.OrderBy(p => p.Name), pageNo, pageSize, "Placeholders found.");
        }

        public async Task<ResponseType> GetPlaceHolder(Guid userId, Guid placeholderId)
        {
            // Because the query matches both the placeholder id and the user id, another user's
            // placeholder answers 404 just like a missing one.
            var placeHolder = await _context.PlaceHolders.FirstOrDefaultAsync(p => p.Id == placeholderId && p.UserId == userId);
            if (placeHolder == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Placeholder not found." };
            }

            return new ResponseType { StatusCode = 200, Title = "Placeholder found.", Data = placeHolder };
        }

        // Names are unique per user, whatever their case.
        private async Task<bool> NameTakenAsync(Guid userId, string name, Guid? exceptId)
        {
            // A null name is compared as an empty string.
            var lower = (name ?? string.Empty).Trim().ToLower();
            return await _context.PlaceHolders.AnyAsync(p => p.UserId == userId && p.Name.ToLower() == lower && p.Id != exceptId);
        }
    }
}
