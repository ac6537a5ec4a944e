/*
 * Stores a user's police templates (a file with a logo, a page count and placed coordinates) and
 * uses TemplateHelper to filter them and keep their coordinates in step. Uploading builds the
 * template together with its coordinates and saves them in one call. Updating loads the template
 * with its coordinates and lets TemplateHelper.UpdateCoordinates add or change them. It then
 * renames the template and stamps UpdatedAt. Reads, updates and deletes match both the template id
 * and the user id, so another user's template answers 404.
 */
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.PoliceTemplateRepo
{
    public class PoliceTemplateRepository : RepositoryBase, IPoliceTemplateRepository
    {
        public PoliceTemplateRepository(PrmsDbContext context) : base(context)
        {
        }

        public async Task<ResponseType> UploadPoliceTemplate(CreatePoliceTemplateDto createPoliceTemplateDto, Guid userId, string templateName)
        {
            var template = new PoliceTemplate
            {
                Name = string.IsNullOrWhiteSpace(createPoliceTemplateDto.Name) ? templateName : createPoliceTemplateDto.Name,
                FilePath = createPoliceTemplateDto.FilePath,
                LogoPath = createPoliceTemplateDto.LogoPath,
                TotalPages = createPoliceTemplateDto.TotalPages,
                UserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Coordinates = (createPoliceTemplateDto.Coordinates ?? new List<CoordinateDto>()).Select(TemplateHelper.NewCoordinate).ToList()
            };
            _context.PoliceTemplates.Add(template);
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Template uploaded successfully.",
                Data = template
            };
        }

        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            // Removes a single coordinate by its own id and answers 404 when none has it; the
            // owning template is neither loaded nor stamped.
            return await TemplateHelper.DeleteCoordinate(_context, coordinateid);
        }

        public async Task<ResponseType> GetTemplateById(Guid templateId, Guid userId)
        {
            var template = await _context.PoliceTemplates
                .Include(t => t.Coordinates.OrderBy(c => c.PageNo).ThenBy(c => c.CreatedAt))
                .ThenInclude(c => c.PlaceHolder)
                .FirstOrDefaultAsync(t => t.Id == templateId && t.UserId == userId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Template not found." };
            }

            return new ResponseType { StatusCode = 200, Title = "Template found.", Data = template };
        }

        public async Task<ResponseType> GetAllTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            var templates = TemplateHelper.Filter(_context.PoliceTemplates.Where(t => t.UserId == userId), query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate)
                .OrderByDescending(t => t.CreatedAt)
                .Select(t => new { t.Id, t.Name, t.FilePath, t.LogoPath, t.TotalPages, t.CreatedAt, t.UpdatedAt });
            return await PagedAsync(templates, pageNo, pageSize, "Templates found.");
        }

        public async Task<ResponseType> DeleteTemplateById(Guid templateId, string password, Guid userId)
        {
            // The coordinates are loaded with the template, so they are tracked in the context
            // when the template is removed.
            var template = await _context.PoliceTemplates.Include(t => t.Coordinates)
                .FirstOrDefaultAsync(t => t.Id == templateId && t.UserId == userId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Template not found." };
            }

            _context.PoliceTemplates.Remove(template);
            await _context.SaveChangesAsync();

            // The file and logo paths are returned in a DeletePoliceTemplateDto after the row is
            // gone.
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Template deleted successfully.",
                Data = new DeletePoliceTemplateDto { FilePath = template.FilePath, LogoPath = template.LogoPath }
            };
        }

        public async Task<ResponseType> UpdatePoliceTemplate(DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto.UpdatePoliceTemplateDto updatePoliceTemplateDto, Guid userId)
        {
            var template = await _context.PoliceTemplates.Include(t => t.Coordinates)
                .FirstOrDefaultAsync(t => t.Id == updatePoliceTemplateDto.Id && t.UserId == userId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Template not found." };
            }
            // UpdateCoordinates checks every listed id before it changes anything. A list with one
            // new coordinate and one unknown id therefore returns false, adds nothing, and nothing
            // is saved here. Coordinates left out of the list stay as they are.
            if (!TemplateHelper.UpdateCoordinates(template.Coordinates, updatePoliceTemplateDto.Coordinates))
            {
                return new ResponseType { StatusCode = 404, Title = "Coordinate not found." };
            }

            // A blank name keeps the current one; UpdatedAt is stamped either way.
            if (!string.IsNullOrWhiteSpace(updatePoliceTemplateDto.Name))
            {
                template.Name = updatePoliceTemplateDto.Name;
            }
            template.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Template updated successfully." };
        }
    }
}
