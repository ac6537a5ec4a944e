/*
 * Creates, lists, edits and deletes staff accounts, which are users whose OwnerId points at the
 * account that made them. AddStaff checks the owner, the e-mail and the optional role, copies firm
 * details from the owner, stores a hash of a generated password and then e-mails the plain
 * password. ViewStaff and ViewAllStaff share StaffOf for the owner and text filters and Project
 * for ordering and shape, then page through RepositoryBase.PagedAsync. Results are ResponseType
 * with 200, 404 or 409.
 */
using DataLayer.Dtos.StaffDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.StaffRepo
{
    // Staff are users whose OwnerId is the firm owner (or admin) that made them.
    public class StaffRepository : RepositoryBase, IStaffRepository, DataLayer.Repository.AdminRepo.AdminStaffRepo.IAdminStaffRepository
    {
        /// <summary>
        /// Hashes the generated password before it is stored.
        /// </summary>
        private readonly IPasswordEncryption _passwordEncryption;
        /// <summary>
        /// Sends the new staff member their login details.
        /// </summary>
        private readonly IEmailServices _emailServices;

        public StaffRepository(PrmsDbContext context, IPasswordEncryption passwordEncryption, IEmailServices emailServices) : base(context)
        {
            _passwordEncryption = passwordEncryption;
            _emailServices = emailServices;
        }

        public async Task<ResponseType> AddStaff(AddStaffDto addStaffDto, Guid userId)
        {
            // The owner must exist, because the new staff member copies its firm name, country and
            // admin flag.
            var owner = await GetUserAsync(userId);
            if (owner is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "User not found."
                };
            }
            // E-mail must be unique across all users, not only this owner's staff; the comparison
            // is an exact match.
            if (await _context.Users.AnyAsync(u => u.Email == addStaffDto.Email))
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Email already exists."
                };
            }
            // A role, if given, must belong to this owner. Leaving RoleId empty is allowed and
            // creates the staff member without a role.
            if (addStaffDto.RoleId.HasValue && !await _context.Roles.AnyAsync(r => r.Id == addStaffDto.RoleId && r.UserId == userId))
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Role not found."
                };
            }

            // The plain password lives only in this local so it can go into the e-mail; the stored
            // value is its hash.
            var password = CredentialsEmail.GeneratePassword();
            // Staff are created already verified, active and flagged as a new profile. IsAdmin is
            // inherited, so an admin's staff are admins too.
            var staff = new User
            {
                Id = Guid.NewGuid(),
                FirstName = addStaffDto.FirstName,
                LastName = addStaffDto.LastName,
                Email = addStaffDto.Email,
                Phone = addStaffDto.Phone,
                Password = _passwordEncryption.Hash(password),
                FirmName = owner.FirmName,
                Country = owner.Country,
                Status = UserStatuses.Verified,
                StaffStatus = StaffStatus.Active,
                IsAdmin = owner.IsAdmin,
                IsNewProfile = true,
                OwnerId = owner.Id,
                RoleId = addStaffDto.RoleId
            };
            _context.Users.Add(staff);
            await _context.SaveChangesAsync();

            // The e-mail is sent after the save, so the account already exists when its
            // credentials go out.
            await _emailServices.SendEmailAsync(staff.Email, CredentialsEmail.Subject, CredentialsEmail.EmailTemplate(staff.FirstName, staff.Email, password));
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Staff added successfully.",
                Data = new { staff.Id, staff.Email }
            };
        }

        public async Task<ResponseType> ViewStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone, string role, StaffStatus? status)
        {
            var query = StaffOf(userId, name, email, phone);
            if (!string.IsNullOrWhiteSpace(role))
            {
                // The role filter is a case-insensitive substring match on the role name.
                query = query.Where(u => u.Role.Name.ToLower().Contains(role.ToLower()));
            }
            if (status.HasValue)
            {
                // Only staff with exactly this status are kept; null status means no filter.
                query = query.Where(u => u.StaffStatus == status);
            }
            return await PagedAsync(Project(query), pageNo, pageSize, "Staff found.");
        }

        public async Task<ResponseType> ViewAllStaff(int pageNo, int pageSize, Guid userId, string name, string email, string phone)
        {
            // The same listing as ViewStaff, but without the role and status filters.
            return await PagedAsync(Project(StaffOf(userId, name, email, phone)), pageNo, pageSize, "Staff found.");
        }

        public async Task<ResponseType> DeleteStaff(Guid staffId)
        {
            // OwnerId != null limits the match to staff, so an owning account cannot be deleted
            // through this method.
            var staff = await _context.Users.FirstOrDefaultAsync(u => u.Id == staffId && u.OwnerId != null);
            if (staff is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Staff not found."
                };
            }

            _context.Users.Remove(staff);
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Staff deleted successfully."
            };
        }

        public async Task<ResponseType> UpdateStaff(UpdateStaffDto updateStaffDto)
        {
            var staff = await _context.Users.FirstOrDefaultAsync(u => u.Id == updateStaffDto.Id && u.OwnerId != null);
            if (staff is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Staff not found."
                };
            }

            staff.FirstName = updateStaffDto.FirstName;
            staff.LastName = updateStaffDto.LastName;
            staff.Phone = updateStaffDto.Phone;
            // RoleId is taken as sent, so sending null clears the staff member's role.
            staff.RoleId = updateStaffDto.RoleId;
            // The status changes only when one is given; otherwise the current status is kept.
            staff.StaffStatus = updateStaffDto.Status ?? staff.StaffStatus;
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Staff updated successfully."
            };
        }

        private IQueryable<User> StaffOf(Guid userId, string name, string email, string phone)
        {
            var query = _context.Users.Where(u => u.OwnerId == userId);
            if (!string.IsNullOrWhiteSpace(name))
            {
                // The name is matched against "First Last", so a search that spans the space, such
                // as the end of the first name and the start of the last, still matches.
                query = query.Where(u => (u.FirstName + " " + u.LastName).ToLower().Contains(name.ToLower()));
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                query = query.Where(u => u.Email.ToLower().Contains(email.ToLower()));
            }
            if (!string.IsNullOrWhiteSpace(phone))
            {
                // Phone is matched as a substring exactly as given, with no trimming or case
                // folding.
                query = query.Where(u => u.Phone.Contains(phone));
            }
            return query;
        }

        private static IQueryable<object> Project(IQueryable<User> query)
        {
            // Newest staff come first. The role name is read through the Role navigation in the
            // same query.
            return query
                .OrderByDescending(u => u.CreatedAt)
                .Select(u => new
                {
                    u.Id,
                    u.FirstName,
                    u.LastName,
                    u.Email,
                    u.Phone,
                    u.RoleId,
                    RoleName = u.Role.Name,
                    Status = u.StaffStatus,
                    u.CreatedAt
                });
        }
    }
}
