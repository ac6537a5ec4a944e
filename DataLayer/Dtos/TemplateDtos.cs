/*
 * Input shapes for placeholders and for the three template kinds. Police and cover templates
 * arrive as an uploaded file plus a list of CoordinateDto boxes, each tying one placeholder to an
 * area on one page. Update shapes carry a name and coordinates but no file, and delete shapes
 * carry only the stored paths. CoverLetterViewDto pairs a cover template with a case.
 */
using Microsoft.AspNetCore.Http;

namespace DataLayer.Dtos.PlaceHolderDto
{
    public class CreatePlaceHolderDto
    {
        public string Name { get; set; }
        /// <summary>
        /// The owner id comes from the request body.
        /// </summary>
        public Guid UserId { get; set; }
    }

    public class UpdatePlaceHolderDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace DataLayer.Dtos.PoliceTemplateDto
{
    // A placeholder's box on a template page; Id is set when an existing coordinate is updated.
    public class CoordinateDto
    {
        public Guid? Id { get; set; }
        public int PageNo { get; set; }
        /// <summary>
        /// Every box value is nullable, so a coordinate can be sent with only a page number and a
        /// placeholder.
        /// </summary>
        public double? X1 { get; set; }
        public double? Y1 { get; set; }
        public double? X2 { get; set; }
        public double? Y2 { get; set; }
        public double? CanvasWidth { get; set; }
        public double? CanvasHeight { get; set; }
        public double? BoxWidth { get; set; }
        public double? BoxHeight { get; set; }
        /// <summary>
        /// The placeholder whose value belongs in this box, matching Coordinate.PlaceHolderId.
        /// </summary>
        public Guid PlaceHolderId { get; set; }
    }

    public class CreatePoliceTemplateDto
    {
        public string Name { get; set; }
        public IFormFile PoliceTemplate { get; set; }
        public string FilePath { get; set; }
        public string LogoPath { get; set; }
        public int TotalPages { get; set; }
        public List<CoordinateDto> Coordinates { get; set; } = new();
    }

    /// <summary>
    /// Holds stored paths only, with no template id.
    /// </summary>
    public class DeletePoliceTemplateDto
    {
        public string FilePath { get; set; }
        public string LogoPath { get; set; }
    }
}

namespace DataLayer.Dtos.PoliceTemplateDto.UpdatePoliceTemplateDto
{
    public class UpdatePoliceTemplateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<DataLayer.Dtos.PoliceTemplateDto.CoordinateDto> Coordinates { get; set; } = new();
    }
}

namespace DataLayer.Dtos.CoverTemplateDto
{
    public class CreateCoverTemplateDto
    {
        public string Name { get; set; }
        public IFormFile CoverTemplate { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Cover templates reuse the police template's coordinate shape.
        /// </summary>
        public List<DataLayer.Dtos.PoliceTemplateDto.CoordinateDto> Coordinates { get; set; } = new();
    }

    public class DeleteCoverTemplateDto
    {
        public string FilePath { get; set; }
    }

    public class CoverLetterViewDto
    {
        public Guid CoverTemplateId { get; set; }
        public Guid CaseId { get; set; }
    }
}

namespace DataLayer.Dtos.CoverTemplateDto.UpdateCoverTemplateDtos
{
    public class UpdateCoverTemplateDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<DataLayer.Dtos.PoliceTemplateDto.CoordinateDto> Coordinates { get; set; } = new();
    }
}

namespace DataLayer.Dtos.MarketingLibraryDto
{
    public class CreateMarketingLibraryDto
    {
        public string Name { get; set; }
        public IFormFile MarketingLibraryTemplate { get; set; }
        public string FilePath { get; set; }
    }

    public class DeleteMarketingLibraryDto
    {
        public string FilePath { get; set; }
    }
}
