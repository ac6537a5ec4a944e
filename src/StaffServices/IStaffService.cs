/*
 * Declares staff operations: adding, paged viewing with filters, deletion with a password, and
 * updating.
 */
using DataLayer.Dtos.StaffDto;
using DataLayer.Utils;
using System;
using System.Threading.Tasks;
using EzPrms.Configurations;

namespace BusinessLayer.Services.StaffServices
{
    public interface IStaffService
    {
        Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId);

        /// <summary>
        /// role and status are nullable and default to null, so callers may omit them.
        /// </summary>
        Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone, string? role = null, StaffStatus? status = null);

        Task<ResponseType> DeleteStaff(Guid staffId, string passowrd, Guid userId);

        Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto);
    }
}
