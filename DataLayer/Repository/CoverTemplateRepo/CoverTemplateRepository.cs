/*
 * Stores each user's cover templates with their placeholder coordinates. It lists and pages them,
 * updates their name and coordinates, deletes them, and builds a preview that pairs a template's
 * coordinates with a case's extracted data. Creating, filtering, updating and deleting single
 * coordinates are handed to TemplateHelper. The object storage service is used only to produce the
 * template file's URL in the preview. WithCoordinates is the shared query that loads coordinates
 * in page order with their placeholders, and both single-template reads start from it.
 */
using DataLayer.Dtos.CoverTemplateDto;
using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Utils;
using EzPrms.Models;
using Newtonsoft.Json.Linq;
using EzPrms.Models.PrmsPrmsDbContext;
using DataLayer.Repository.PoliceTemplateRepo;
using DataLayer.Utils.ObjectStorage;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.CoverTemplateRepo
{
    public class CoverTemplateRepository : RepositoryBase, ICoverTemplateRepository
    {
        private readonly IObjectStorageService _objectStorageService;

        public CoverTemplateRepository(PrmsDbContext context, IObjectStorageService objectStorageService) : base(context)
        {
            _objectStorageService = objectStorageService;
        }

        public async Task<ResponseType> UploadCoverTemplate(CreateCoverTemplateDto createCoverTemplateDto, Guid userId, string templateName)
        {
            // A null or blank DTO Name falls back to templateName. A null Coordinates list becomes
            // empty, so the template is saved with no coordinates. CreatedAt and UpdatedAt each
            // read the clock separately.
            var template = new CoverTemplate
            {
                Name = string.IsNullOrWhiteSpace(createCoverTemplateDto.Name) ? templateName : createCoverTemplateDto.Name,
                FilePath = createCoverTemplateDto.FilePath,
                UserId = userId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                Coordinates = (createCoverTemplateDto.Coordinates ?? new List<CoordinateDto>()).Select(TemplateHelper.NewCoordinate).ToList()
            };
            _context.CoverTemplates.Add(template);
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = 200,
                Title = "Cover template uploaded successfully.",
                Data = template
            };
        }

        public async Task<ResponseType> GetAllCoverTemplates(Guid userId, int pageNo, int pageSize, string query, int filterBy, string fromCreate, string toCreate, string fromUpdate, string toUpdate)
        {
            // TemplateHelper.Filter is applied after the owner restriction, so it can only narrow
            // this user's templates. The projection leaves coordinates out of the list.
            var templates = TemplateHelper.Filter(_context.CoverTemplates.Where(t => t.UserId == userId), query, filterBy, fromCreate, toCreate, fromUpdate, toUpdate)
                .OrderByDescending(t => t.CreatedAt)
                .Select(t => new { t.Id, t.Name, t.FilePath, t.CreatedAt, t.UpdatedAt });
            return await PagedAsync(templates, pageNo, pageSize, "Cover templates found.");
        }

        public async Task<ResponseType> DeleteCoordinatesForPlaceHolder(Guid coordinateid)
        {
            // Takes only the coordinate id; no template or user is checked here.
            return await TemplateHelper.DeleteCoordinate(_context, coordinateid);
        }

        public async Task<ResponseType> DeleteCoverTemplateById(Guid coverTemplateId)
        {
            // Looked up by id alone, with no user check. Coordinates are loaded so the context
            // tracks them together with the template it removes.
            var template = await _context.CoverTemplates.Include(t => t.Coordinates)
                .FirstOrDefaultAsync(t => t.Id == coverTemplateId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Cover template not found." };
            }

            _context.CoverTemplates.Remove(template);
            await _context.SaveChangesAsync();

            // The template's FilePath is handed back in the response; the stored file itself is
            // not touched here.
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Cover template deleted successfully.",
                Data = new DeleteCoverTemplateDto { FilePath = template.FilePath }
            };
        }

        public async Task<ResponseType> GetCoverTemplateById(Guid coverTemplateId, Guid userId)
        {
            // Filtering by userId means another user's template also yields a 404, the same as a
            // missing one.
            var template = await WithCoordinates().FirstOrDefaultAsync(t => t.Id == coverTemplateId && t.UserId == userId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Cover template not found." };
            }

            return new ResponseType { StatusCode = 200, Title = "Cover template found.", Data = template };
        }

        public async Task<ResponseType> UpdateCoverTemplate(DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos.UpdateCoverTemplateDto updateCoverTemplateDto, Guid userId)
        {
            // Coordinates are loaded because TemplateHelper.UpdateCoordinates works on the
            // template's own collection.
            var template = await _context.CoverTemplates.Include(t => t.Coordinates)
                .FirstOrDefaultAsync(t => t.Id == updateCoverTemplateDto.Id && t.UserId == userId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Cover template not found." };
            }
            // A false result returns before SaveChangesAsync and before the name is changed, so
            // this call writes nothing.
            if (!TemplateHelper.UpdateCoordinates(template.Coordinates, updateCoverTemplateDto.Coordinates))
            {
                return new ResponseType { StatusCode = 404, Title = "Coordinate not found." };
            }

            // A null or blank Name keeps the current name; UpdatedAt moves forward either way.
            if (!string.IsNullOrWhiteSpace(updateCoverTemplateDto.Name))
            {
                template.Name = updateCoverTemplateDto.Name;
            }
            template.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            return new ResponseType { StatusCode = 200, Title = "Cover template updated successfully." };
        }

        // The cover letter preview for a case: the template, a link to its PDF, and for each
        // coordinate the value the case's extracted data holds under the placeholder's name.
        public async Task<ResponseType> GetCoverTemplateByIdWithCaseDetails(CoverLetterViewDto coverLetterViewDto)
        {
            // The template and the case are each found by id alone, with no user scoping.
            var template = await WithCoordinates().FirstOrDefaultAsync(t => t.Id == coverLetterViewDto.CoverTemplateId);
            if (template == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Cover template not found." };
            }
            var caseDetail = await _context.Cases.FirstOrDefaultAsync(c => c.Id == coverLetterViewDto.CaseId);
            if (caseDetail == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Case not found." };
            }

            // Empty or whitespace ExtractedData is parsed as "{}", which leaves every Value null.
            // Text that is not a JSON object still makes JObject.Parse throw.
            var extractedData = JObject.Parse(string.IsNullOrWhiteSpace(caseDetail.ExtractedData) ? "{}" : caseDetail.ExtractedData);
            // GetObject is awaited while the object is built, so the storage call finishes before
            // the coordinates are projected.
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Cover template found.",
                Data = new
                {
                    template.Id,
                    template.Name,
                    template.FilePath,
                    Url = await _objectStorageService.GetObject(template.FilePath),
                    CaseId = caseDetail.Id,
                    caseDetail.CaseName,
                    Coordinates = template.Coordinates.Select(c => new
                    {
                        c.Id,
                        c.PageNo,
                        c.X1,
                        c.Y1,
                        c.X2,
                        c.Y2,
                        c.CanvasWidth,
                        c.CanvasHeight,
                        c.BoxWidth,
                        c.BoxHeight,
                        c.PlaceHolderId,
                        PlaceHolderName = c.PlaceHolder.Name,
                        Value = extractedData.GetValue(c.PlaceHolder.Name, StringComparison.OrdinalIgnoreCase)?.ToString()
                    }).ToList()
                }
            };
        }

        /// <summary>
        /// The filtered Include sorts each template's coordinates by PageNo, then CreatedAt, and
        /// ThenInclude loads each coordinate's PlaceHolder, whose Name the preview reads.
        /// UpdateCoverTemplate and DeleteCoverTemplateById use a plain Include instead, without
        /// ordering or placeholders.
        /// </summary>
        private IQueryable<CoverTemplate> WithCoordinates()
        {
            return _context.CoverTemplates
                .Include(t => t.Coordinates.OrderBy(c => c.PageNo).ThenBy(c => c.CreatedAt))
                .ThenInclude(c => c.PlaceHolder);
        }
    }
}
