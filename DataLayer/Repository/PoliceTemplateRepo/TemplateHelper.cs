using DataLayer.Dtos.PoliceTemplateDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.PoliceTemplateRepo
{
    // What police templates, cover templates and the marketing library share: the list filter and
    // the coordinate handling.
    public static class TemplateHelper
    {
        // filterBy: 2 matches the query against the file path, anything else against the name.
        // The date ranges apply when their strings parse; a "to" date without a time takes in its whole day.
        public static IQueryable<T> Filter<T>(IQueryable<T> query, string text, int filterBy, string fromCreate, string toCreate, string fromUpdate = null, string toUpdate = null)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                var field = filterBy == 2 ? "FilePath" : "Name";
                var lower = text.Trim().ToLower();
                query = query.Where(x => EF.Property<string>(x, field).ToLower().Contains(lower));
            }

            query = InRange(query, "CreatedAt", fromCreate, toCreate);
            return InRange(query, "UpdatedAt", fromUpdate, toUpdate);
        }

        private static IQueryable<T> InRange<T>(IQueryable<T> query, string field, string from, string to)
        {
            if (DateTime.TryParse(from, out var fromDate))
            {
                query = query.Where(x => EF.Property<DateTime>(x, field) >= fromDate);
            }
            if (DateTime.TryParse(to, out var toDate))
            {
                var upTo = toDate.TimeOfDay == TimeSpan.Zero ? toDate.AddDays(1) : toDate;
                query = query.Where(x => EF.Property<DateTime>(x, field) < upTo);
            }
            return query;
        }

        public static Coordinate NewCoordinate(CoordinateDto dto)
        {
            // The id is left empty so that EF makes it and adds the row, also when the coordinate
            // joins a template that is already tracked.
            var coordinate = new Coordinate { CreatedAt = DateTime.UtcNow };
            Copy(dto, coordinate);
            return coordinate;
        }

        // Adds the coordinates without an id and updates the listed ones; false when a listed id
        // is not one of the template's coordinates.
        public static bool UpdateCoordinates(List<Coordinate> coordinates, List<CoordinateDto> dtos)
        {
            dtos ??= new List<CoordinateDto>();
            if (dtos.Any(d => d.Id != null && !coordinates.Any(c => c.Id == d.Id)))
            {
                return false;
            }

            foreach (var dto in dtos)
            {
                if (dto.Id == null)
                {
                    coordinates.Add(NewCoordinate(dto));
                }
                else
                {
                    Copy(dto, coordinates.First(c => c.Id == dto.Id));
                }
            }
            return true;
        }

        public static async Task<ResponseType> DeleteCoordinate(PrmsDbContext context, Guid coordinateId)
        {
            var coordinate = await context.Coordinates.FirstOrDefaultAsync(c => c.Id == coordinateId);
            if (coordinate == null)
            {
                return new ResponseType { StatusCode = 404, Title = "Coordinate not found." };
            }

            context.Coordinates.Remove(coordinate);
            await context.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Title = "Coordinate deleted." };
        }

        private static void Copy(CoordinateDto dto, Coordinate coordinate)
        {
            coordinate.PageNo = dto.PageNo;
            coordinate.X1 = dto.X1;
            coordinate.Y1 = dto.Y1;
            coordinate.X2 = dto.X2;
            coordinate.Y2 = dto.Y2;
            coordinate.CanvasWidth = dto.CanvasWidth;
            coordinate.CanvasHeight = dto.CanvasHeight;
            coordinate.BoxWidth = dto.BoxWidth;
            coordinate.BoxHeight = dto.BoxHeight;
            coordinate.PlaceHolderId = dto.PlaceHolderId;
        }
    }
}
