/*
 * Sets out the admin dashboard stats query and a CSV export of file counts, both filtered by type
 * and date range.
 */
using DataLayer.Utils;

namespace BusinessLayer.Services.AdminServices.AdminDashboardServices
{
    public interface IAdminDashboardService
    {
        Task<ResponseType> DashboardStats(string type = null, DateTime? from = null, DateTime? to = null);
        Task<ResponseType> DownloadFileCountsCsv(string type, DateTime? from, DateTime? to, Guid? organizationId);
    }
}
