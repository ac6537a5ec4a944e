/*
 * Manages firm accounts for the admin: listing them with filters, adding one with a generated
 * password sent by email, and changing status, package or profile. Every lookup by id goes through
 * Subscribers, so a staff or admin id gets the shared NotFound response and nothing is changed.
 * Each call writes its changes with a single SaveChangesAsync.
 */
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;

namespace DataLayer.Repository.AdminRepo.AdminSubscriberRepo
{
    // Subscribers are the firm accounts: users that are not admins and have no owner.
    public class AdminSubscriberRepository : RepositoryBase, IAdminSubscriberRepository
    {
        /// <summary>
        /// Hashes the generated password in AddSubscriber.
        /// </summary>
        private readonly IPasswordEncryption _passwordEncryption;
        /// <summary>
        /// Sends the new subscriber the login details.
        /// </summary>
        private readonly IEmailServices _emailServices;

        public AdminSubscriberRepository(PrmsDbContext context, IPasswordEncryption passwordEncryption, IEmailServices emailServices) : base(context)
        {
            _passwordEncryption = passwordEncryption;
            _emailServices = emailServices;
        }

        public async Task<ResponseType> GetAllSubscribers(Guid userId, int pageNo, int pageSize, string firstName, string lastName, string phone, string email, UserStatuses? status)
        {
            // Filters are added only when given. The text filters match anywhere and ignore case,
            // except phone, which is a plain contains. Newest accounts come first, and PagedAsync
            // does the paging.
            var query = Subscribers();
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                query = query.Where(u => u.FirstName.ToLower().Contains(firstName.ToLower()));
            }
            if (!string.IsNullOrWhiteSpace(lastName))
            {
                query = query.Where(u => u.LastName.ToLower().Contains(lastName.ToLower()));
            }
            if (!string.IsNullOrWhiteSpace(phone))
            {
                query = query.Where(u => u.Phone.Contains(phone));
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                query = query.Where(u => u.Email.ToLower().Contains(email.ToLower()));
            }
            if (status.HasValue)
            {
                query = query.Where(u => u.Status == status);
            }

            var subscribers = query
                .OrderByDescending(u => u.CreatedAt)
                .Select(u => new
                {
                    u.Id,
                    u.FirstName,
                    u.LastName,
                    u.Email,
                    u.Phone,
                    u.FirmName,
                    u.Country,
                    u.Status,
                    u.PackageId,
                    PackageName = u.Package.Name,
                    u.PackageExpiry,
                    u.CreatedAt
                });
            return await PagedAsync(subscribers, pageNo, pageSize, "Subscribers found.");
        }

        public async Task<ResponseType> DeleteSubscriber(Guid subscriberId)
        {
            // Only a firm can be deleted. Its staff are found below by OwnerId, not through this
            // filter.
            var subscriber = await Subscribers().FirstOrDefaultAsync(u => u.Id == subscriberId);
            if (subscriber is null)
            {
                return NotFound();
            }

            // The firm's staff accounts and roles go with it.
            _context.Users.RemoveRange(_context.Users.Where(u => u.OwnerId == subscriberId));
            // Everything is marked first and written in the one SaveChangesAsync below, which EF
            // Core runs as a single transaction, so a failure removes none of these rows.
            _context.Roles.RemoveRange(_context.Roles.Where(r => r.UserId == subscriberId));
            _context.Users.Remove(subscriber);
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Subscriber deleted successfully."
            };
        }

        public async Task<ResponseType> AddSubscriber(AddSubscriberDto addSubscriberDto)
        {
            // The email is checked against every account, admins and staff included.
            if (await _context.Users.AnyAsync(u => u.Email == addSubscriberDto.Email))
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Email already exists."
                };
            }

            // The plain password exists only inside this call: its hash is stored and the plain
            // text goes into the email.
            var password = CredentialsEmail.GeneratePassword();
            // No OwnerId or package is assigned. The account starts Verified, with IsNewProfile
            // set.
            var subscriber = new User
            {
                Id = Guid.NewGuid(),
                FirstName = addSubscriberDto.FirstName,
                LastName = addSubscriberDto.LastName,
                Email = addSubscriberDto.Email,
                Phone = addSubscriberDto.Phone,
                FirmName = addSubscriberDto.FirmName,
                Country = addSubscriberDto.Country,
                Password = _passwordEncryption.Hash(password),
                Status = UserStatuses.Verified,
                IsAdmin = false,
                IsNewProfile = true
            };
            _context.Users.Add(subscriber);
            // The account is saved before the email goes out, so it exists even if sending fails.
            // The result of SendEmailAsync does not change the 200 below.
            await _context.SaveChangesAsync();

            await _emailServices.SendEmailAsync(subscriber.Email, CredentialsEmail.Subject, CredentialsEmail.EmailTemplate(subscriber.FirstName, subscriber.Email, password));
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Subscriber added successfully.",
                Data = new { subscriber.Id, subscriber.Email }
            };
        }

        public async Task<ResponseType> UpdateSubscriberStatus(UserStatuses userStatus, Guid userId)
        {
            var subscriber = await Subscribers().FirstOrDefaultAsync(u => u.Id == userId);
            if (subscriber is null)
            {
                return NotFound();
            }

            // Any status can be set, Blocked included, and the dashboard counts blocked firms from
            // this field. Staff accounts of the firm keep their own status.
            subscriber.Status = userStatus;
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Subscriber status updated successfully."
            };
        }

        public async Task<ResponseType> UpdateSubscriberPackage(string type, int days, Guid userId)
        {
            var subscriber = await Subscribers().FirstOrDefaultAsync(u => u.Id == userId);
            if (subscriber is null)
            {
                return NotFound();
            }
            // The package is chosen by name, ignoring case.
            var package = await _context.Packages.FirstOrDefaultAsync(p => p.Name.ToLower() == type.ToLower());
            if (package is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Title = "Package not found."
                };
            }

            subscriber.PackageId = package.Id;
            // The expiry is counted from now, not from the old expiry: 30 days gives now plus 30
            // days and replaces whatever was left. The dashboard derives the start as this expiry
            // minus the package's Days, not minus this days value. No payment row is added.
            subscriber.PackageExpiry = DateTime.UtcNow.AddDays(days);
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Subscriber package updated successfully.",
                Data = new { PackageName = package.Name, subscriber.PackageExpiry }
            };
        }

        public async Task<ResponseType> UpdateSubscriberProfile(UpdateSubscriberDto updateSubscriberDto, Guid userId)
        {
            var subscriber = await Subscribers().FirstOrDefaultAsync(u => u.Id == userId);
            if (subscriber is null)
            {
                return NotFound();
            }

            // Email, status and package stay as they are. Every other listed field is overwritten,
            // null values included.
            subscriber.FirstName = updateSubscriberDto.FirstName;
            subscriber.LastName = updateSubscriberDto.LastName;
            subscriber.Phone = updateSubscriberDto.Phone;
            subscriber.FirmName = updateSubscriberDto.FirmName;
            subscriber.Country = updateSubscriberDto.Country;
            await _context.SaveChangesAsync();
            return new ResponseType
            {
                StatusCode = 200,
                Title = "Subscriber profile updated successfully."
            };
        }

        /// <summary>
        /// Firms only: accounts that are not admins and have no owner.
        /// </summary>
        private IQueryable<User> Subscribers()
        {
            return _context.Users.Where(u => !u.IsAdmin && u.OwnerId == null);
        }

        /// <summary>
        /// Static and shared by every lookup above, so every subscriber miss returns the same 404
        /// body.
        /// </summary>
        private static ResponseType NotFound()
        {
            return new ResponseType
            {
                StatusCode = 404,
                Title = "Subscriber not found."
            };
        }
    }
}
