/*
 * Drives the owner and admin services for roles, staff, subscribers, packages, Stripe settings and
 * paid plans through the shared AppFixture. The helpers turn a response's Data into a JToken, so
 * totalCount, items and their fields can be checked without the DTO types. Stored reads a user row
 * by address without tracking. MailedPassword pulls the credentials sent to new staff and
 * subscribers from the captured SMTP output so they can be checked against the stored hash. The
 * payment test points the app's Stripe:ApiBase setting at a local payment-intents server that
 * first declines and then pays.
 */
using System.Text.RegularExpressions;
using BusinessLayer.Services.AdminServices.AdminMembershipServices;
using BusinessLayer.Services.AdminServices.AdminPaymentsServices;
using BusinessLayer.Services.AdminServices.AdminStripeServices;
using BusinessLayer.Services.AdminServices.AdminSubscriberServices;
using BusinessLayer.Services.AuthServices;
using BusinessLayer.Services.BillingServices;
using BusinessLayer.Services.RoleServices;
using BusinessLayer.Services.StaffServices;
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Dtos.AdminDtos.MembershipDto;
using DataLayer.Dtos.AdminDtos.SubscriberDto;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.PermissionsDto;
using DataLayer.Dtos.RoleDto;
using DataLayer.Dtos.RoleDto.UpdateRoleDto;
using DataLayer.Dtos.StaffDto;
using DataLayer.Utils;
using EzPrms.Configurations;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Stubs.Stripe;
using Xunit;
using static BusinessLayer.Tests.AppFixture;

namespace BusinessLayer.Tests
{
    [Collection("app")]
    public class AdministrationTests
    {
        private readonly AppFixture _app;
        public AdministrationTests(AppFixture app) => _app = app;

        private static string Mail(string who) => $"{who}-{Guid.NewGuid():N}@prms.test";
        /// <summary>
        /// Data is converted with JToken.FromObject so lists and paged results can be read by key.
        /// </summary>
        private static JToken D(ResponseType r) => JToken.FromObject(r.Data);
        private static int Total(ResponseType r) => (int)D(r)["totalCount"];
        /// <summary>
        /// Takes one field of each entry in a paged result's "items", as a string.
        /// </summary>
        private static IEnumerable<string> Items(ResponseType r, string field) => D(r)["items"].Select(x => (string)x[field]);
        private static PrmsDbContext Db(IServiceScope scope) => Get<PrmsDbContext>(scope);
        /// <summary>
        /// Single expects exactly one user with the address, which holds because every test makes
        /// its addresses unique.
        /// </summary>
        private static User Stored(IServiceScope scope, string email) => Db(scope).Users.AsNoTracking().Single(u => u.Email == email);

        // The password that the credentials mail to this address carries.
        private async Task<string> MailedPassword(string email)
        {
            // The password is everything between the bold tag after "Password: " and the next '<',
            // in the paragraph that follows the bold address.
            var pattern = new Regex(Regex.Escape(email) + @"</b></p>\s*<p>Password: <b>([^<]+)</b>");
            await WaitUntil(() => Task.FromResult(pattern.IsMatch(_app.SmtpOutput)), 10);
            // Matching the whole output is enough because the address is unique, so only one
            // credentials mail can carry it.
            return pattern.Match(_app.SmtpOutput).Groups[1].Value;
        }

        [Fact]
        public async Task RoleIsCreatedListedRenamedGrantedAndDeleted()
        {
            var owner = await _app.CreateUserAsync(Mail("roles"), "Owner1!");
            var other = await _app.CreateUserAsync(Mail("other"), "Other1!");
            using var scope = _app.NewScope();
            var roles = Get<IRoleService>(scope);
            var services = D(await roles.GetAppServices());
            // The app has ten services that permissions can be given for.
            Assert.Equal(10, services.Count());
            var filesId = (Guid)services.Single(s => (string)s["Name"] == "Files")["Id"];
            var dto = new CreateRoleDto { Name = "Reviewer", Permissions = { new CreatePermissionDto { AppServiceId = filesId, View = true } } };
            // Role names are unique per owner: the same name gets 409 for the same owner but 200
            // for another owner.
            await Is(200, roles.CreateRole(dto, owner.Id));
            await Is(409, roles.CreateRole(dto, owner.Id));
            await Is(200, roles.CreateRole(dto, other.Id));
            await roles.CreateRole(new CreateRoleDto { Name = "Clerk" }, owner.Id);

            // The search is case-insensitive on the name: "VIEW" matches Reviewer but not Clerk,
            // so the count is 1.
            var page = await roles.GetRoles(0, 10, owner.Id, "VIEW");
            Assert.Equal(1, Total(page));
            var role = D(page)["items"][0];
            var roleId = (Guid)role["Id"];
            // The role lists one permission for each of the ten services, though only Files was
            // given, and only Files has View set.
            Assert.Equal(10, role["Permissions"].Count());
            Assert.Equal(new[] { "Files" }, role["Permissions"].Where(p => (bool)p["View"]).Select(p => (string)p["AppServiceName"]));

            await Is(200, roles.UpdateRole(new UpdateRoleDto { Id = roleId, Name = "Senior" }));
            await Is(404, roles.UpdateRole(new UpdateRoleDto { Id = Guid.NewGuid(), Name = "X" }));
            var casesPermission = (Guid)role["Permissions"].Single(p => (string)p["AppServiceName"] == "Cases")["Id"];
            // An unknown permission id in the list gets 404.
            await Is(404, roles.UpdatePermissions(new() { new UpdatePermissionsDto { Id = Guid.NewGuid() } }));
            await Is(200, roles.UpdatePermissions(new() { new UpdatePermissionsDto { Id = casesPermission, View = true, Edit = true } }));
            var cases = D(await roles.GetRoles(0, 10, owner.Id, "senior"))["items"][0]["Permissions"].Single(p => (Guid)p["Id"] == casesPermission);
            // Only the flags given in the update are set, so Add and Delete stay false.
            Assert.True((bool)cases["View"] && (bool)cases["Edit"] && !(bool)cases["Add"] && !(bool)cases["Delete"]);
            // Both of the owner's remaining roles are expected, in this order.
            Assert.Equal(new[] { "Clerk", "Senior" }, D(await roles.ViewRolesForDDL(owner.Id)).Select(r => (string)r["Name"]));

            // A role in use is dropped from its staff member.
            var staffEmail = Mail("holder");
            await Get<IStaffService>(scope).AddStaff(new AddStaffDto { FirstName = "Hal", Email = staffEmail, RoleId = roleId }, owner.Id);
            // Deleting needs the owner's password: a wrong one gets 403, and deleting an already
            // deleted role gets 404.
            await Is(403, roles.DeleteRole(roleId, "wrong", owner.Id));
            await Is(200, roles.DeleteRole(roleId, "Owner1!", owner.Id));
            await Is(404, roles.DeleteRole(roleId, "Owner1!", owner.Id));
            Assert.Equal(new[] { "Clerk" }, D(await roles.ViewRolesForDDL(owner.Id)).Select(r => (string)r["Name"]));
            Assert.Null(Stored(scope, staffEmail).RoleId);
        }

        [Fact]
        public async Task StaffGetEmailedCredentialsAndAreManaged()
        {
            var owner = await _app.CreateUserAsync(Mail("owner"), "Owner1!");
            using var scope = _app.NewScope();
            var staff = Get<IStaffService>(scope);
            // CreateRole returns the new role in Data, so its Id can be used at once.
            var roleId = (Guid)D(await Get<IRoleService>(scope).CreateRole(new CreateRoleDto { Name = "Clerk" }, owner.Id))["Id"];
            var email = Mail("dana");
            await Is(200, staff.AddStaff(new AddStaffDto { FirstName = "Dana", LastName = "Miles", Email = email, Phone = "+15550111", RoleId = roleId }, owner.Id));
            // A second staff member with an address already in use gets 409 whatever the other
            // fields are.
            await Is(409, staff.AddStaff(new AddStaffDto { FirstName = "X", Email = email }, owner.Id));
            await staff.AddStaff(new AddStaffDto { FirstName = "Eli", LastName = "Stone", Email = Mail("eli"), Phone = "+15550112" }, owner.Id);

            var stored = Stored(scope, email);
            // New staff belong to the owner, start with a new profile and are already verified.
            Assert.True(stored.OwnerId == owner.Id && stored.IsNewProfile && stored.Status == UserStatuses.Verified);
            // The mailed password is plain text, and PasswordConfigurations.Verify checks it
            // against the stored hash.
            Assert.True(PasswordConfigurations.Verify(await MailedPassword(email), stored.Password));

            Assert.Equal(2, Total(await staff.ViewStaff(0, 10, owner.Id, null, null, null)));
            // "dana mil" spans the first and last name, so the search is expected to match the
            // full name and find only Dana.
            Assert.Equal(new[] { email }, Items(await staff.ViewStaff(0, 10, owner.Id, "dana mil", null, null), "Email"));
            // The seventh argument filters on the role name, case-insensitively; only Dana has the
            // Clerk role.
            Assert.Equal(1, Total(await staff.ViewStaff(0, 10, owner.Id, null, null, null, "clerk")));

            var update = new UpdateStaffDto { Id = stored.Id, FirstName = "Dana", LastName = "Moss", Phone = "+15550199", RoleId = roleId, Status = StaffStatus.Inactive };
            await Is(200, staff.UpdateStaff(update));
            update.Id = Guid.NewGuid();
            // The same update with an unknown id gets 404.
            await Is(404, staff.UpdateStaff(update));
            var inactive = D(await staff.ViewStaff(0, 10, owner.Id, null, null, null, null, StaffStatus.Inactive))["items"];
            Assert.Equal(new[] { "Moss" }, inactive.Select(s => (string)s["LastName"]));
            Assert.Equal("+15550199", (string)inactive[0]["Phone"]);
            // With Dana now inactive, the active filter leaves only Eli.
            Assert.Equal(new[] { "Eli" }, Items(await staff.ViewStaff(0, 10, owner.Id, null, null, null, null, StaffStatus.Active), "FirstName"));

            // A wrong owner password gets 403, and a successful delete leaves one staff member.
            await Is(403, staff.DeleteStaff(stored.Id, "wrong", owner.Id));
            await Is(200, staff.DeleteStaff(stored.Id, "Owner1!", owner.Id));
            Assert.Equal(1, Total(await staff.ViewStaff(0, 10, owner.Id, null, null, null)));
        }

        [Fact]
        public async Task SubscriberIsAddedAndManaged()
        {
            var admin = await _app.CreateUserAsync(Mail("admin"), "Admin1!", isAdmin: true);
            using var scope = _app.NewScope();
            var subs = Get<IAdminSubscriberService>(scope);
            var email = Mail("firm");
            var add = await subs.AddSubscriber(new AddSubscriberDto { FirstName = "Rita", LastName = "Lane", Email = email, Phone = "+15550122", FirmName = "Lane Law" });
            Assert.Equal(200, add.StatusCode);
            await Is(409, subs.AddSubscriber(new AddSubscriberDto { Email = email }));
            var stored = Stored(scope, email);
            // A subscriber has no owner, is not an admin, starts with a new profile and is
            // verified.
            Assert.True(stored.OwnerId == null && !stored.IsAdmin && stored.IsNewProfile && stored.Status == UserStatuses.Verified);
            Assert.True(PasswordConfigurations.Verify(await MailedPassword(email), stored.Password));

            // Admins and the firm's staff are not subscribers.
            var staffEmail = Mail("firmstaff");
            await Get<IStaffService>(scope).AddStaff(new AddStaffDto { FirstName = "Sam", Email = staffEmail }, stored.Id);
            // Each of these filters is a partial match, for example "rit" on the first name and
            // "555" on the phone, and together they still find Rita.
            Assert.Equal(1, Total(await subs.GetAllSubscribers(admin.Id, 0, 10, "rit", "lan", "555", email, null)));
            Assert.Equal(0, Total(await subs.GetAllSubscribers(admin.Id, 0, 10, null, null, null, admin.Email, null)));
            Assert.Equal(0, Total(await subs.GetAllSubscribers(admin.Id, 0, 10, null, null, null, staffEmail, null)));

            // After blocking, the status filter finds the subscriber as Blocked and no longer as
            // Verified.
            await Is(200, subs.UpdateSubscriberStatus(UserStatuses.Blocked, stored.Id));
            Assert.Equal(1, Total(await subs.GetAllSubscribers(admin.Id, 0, 10, null, null, null, email, UserStatuses.Blocked)));
            Assert.Equal(0, Total(await subs.GetAllSubscribers(admin.Id, 0, 10, null, null, null, email, UserStatuses.Verified)));

            // The package name is matched case-insensitively, "standard" finding Standard, and an
            // unknown name gets 404.
            await Is(200, subs.UpdateSubscriberPackage("standard", 10, stored.Id));
            await Is(404, subs.UpdateSubscriberPackage("Gold", 10, stored.Id));
            stored = Stored(scope, email);
            Assert.Equal("Standard", Db(scope).Packages.Single(p => p.Id == stored.PackageId).Name);
            // The expiry is set ten days from the update, so read back just afterwards it lies
            // between 9.9 and 10 days from now.
            Assert.InRange(stored.PackageExpiry.Value, DateTime.UtcNow.AddDays(9.9), DateTime.UtcNow.AddDays(10));

            var profile = new UpdateSubscriberDto { FirstName = "Rita", LastName = "Ray", Phone = "+15550123", FirmName = "Ray Law", Country = "Canada" };
            await Is(200, subs.UpdateSubscriberProfile(profile, stored.Id));
            var listed = D(await subs.GetAllSubscribers(admin.Id, 0, 10, null, "ray", null, email, null))["items"].Single();
            // The listing reflects the profile edit and also shows the name of the package just
            // assigned.
            Assert.Equal(("Ray Law", "Canada", "Standard"), ((string)listed["FirmName"], (string)listed["Country"], (string)listed["PackageName"]));

            // Deleting needs the admin's password, a second delete gets 404, and the delete also
            // removes the staff the firm had added.
            await Is(403, subs.DeleteSubscriber(stored.Id, "wrong", admin.Id));
            await Is(200, subs.DeleteSubscriber(stored.Id, "Admin1!", admin.Id));
            await Is(404, subs.DeleteSubscriber(stored.Id, "Admin1!", admin.Id));
            Assert.False(Db(scope).Users.Any(u => u.Email == email || u.Email == staffEmail));
        }

        [Fact]
        public async Task PackagesAreListedAndUpdated()
        {
            using var scope = _app.NewScope();
            var packages = Get<IAdminMembeshipService>(scope);
            var list = D(await packages.ViewAllPackages());
            // Three packages are expected, listed in this order.
            Assert.Equal(new[] { "Basic", "Standard", "Premium" }, list.Select(p => (string)p["Name"]));
            var premium = list.Single(p => (string)p["Name"] == "Premium");
            var id = (Guid)premium["Id"];
            var change = new UpdatePackageMemeberShipDto { Id = id, Price = 399.5m, Days = 180, Description = "Half a year." };

            // An unknown package in the list: nothing changes.
            await Is(404, packages.Updatepackage(new() { change, new UpdatePackageMemeberShipDto { Id = Guid.NewGuid() } }));
            // Premium's Days are unchanged, so even the valid entry in the rejected list was not
            // applied.
            Assert.Equal((int)premium["Days"], (int)D(await packages.ViewAllPackages()).Single(p => (Guid)p["Id"] == id)["Days"]);

            await Is(200, packages.Updatepackage(new() { change }));
            var updated = D(await packages.ViewAllPackages()).Single(p => (Guid)p["Id"] == id);
            Assert.Equal((399.5m, 180, "Half a year."), ((decimal)updated["Price"], (int)updated["Days"], (string)updated["Description"]));
            // Puts Premium back by mapping its listed values into the DTO, since other tests share
            // the same database.
            await packages.Updatepackage(new() { premium.ToObject<UpdatePackageMemeberShipDto>() });
        }

        [Fact]
        public async Task StripeSettingsAreKeptInOneRow()
        {
            using var scope = _app.NewScope();
            var db = Db(scope);
            // All settings rows are removed first, so the 404 for missing settings can be checked.
            db.StripeSettings.RemoveRange(db.StripeSettings);
            await db.SaveChangesAsync();
            var stripe = Get<IAdminStripeService>(scope);
            await Is(404, stripe.GetSettings());
            await stripe.CreateOrUpdateSettings(new StripeSettingsDto { PublishableKey = "pk_1", SecretKey = "sk_1" });
            await stripe.CreateOrUpdateSettings(new StripeSettingsDto { PublishableKey = "pk_2", SecretKey = "sk_2" });
            var saved = D(await stripe.GetSettings());
            // Two saves leave only one row, holding the values of the second.
            Assert.Equal(("pk_2", "sk_2"), ((string)saved["PublishableKey"], (string)saved["SecretKey"]));
            Assert.Equal(1, db.StripeSettings.Count());
        }

        [Fact]
        public async Task OnlyAPaidPlanGivesThePackage()
        {
            // The local server is disposed at the end of the test through using.
            using var stand = new StripePaymentIntentsStandIn();
            // The app's Stripe:ApiBase setting is pointed at the local server, so ChoosePlan's
            // payment calls go there.
            _app.App.Configuration["Stripe:ApiBase"] = stand.Url;
            var firm = await _app.CreateUserAsync(Mail("pay"), "Firm1!");
            using var scope = _app.NewScope();
            var db = Db(scope);
            // Without any Stripe settings stored, choosing a plan is refused with 404.
            db.StripeSettings.RemoveRange(db.StripeSettings);
            await db.SaveChangesAsync();
            var billing = Get<IBillingService>(scope);
            var basic = db.Packages.AsNoTracking().Single(p => p.Name == "Basic");
            var plan = new SubscribePlanDto { PackageId = basic.Id, PaymentMethodId = "pm_card_visa" };
            await Is(404, billing.ChoosePlan(plan, firm.Id, default));
            await Get<IAdminStripeService>(scope).CreateOrUpdateSettings(new StripeSettingsDto { PublishableKey = "pk_test", SecretKey = "sk_test" });

            var unpaid = await billing.ChoosePlan(plan, firm.Id, default);
            // The server first answers an unpaid intent: ChoosePlan gets 402 with Stripe's status
            // in the title and must not grant the package or record a payment.
            Assert.Equal(402, unpaid.StatusCode);
            Assert.Contains("requires_payment_method", unpaid.Title);
            var sent = stand.LastRequest;
            // The amount is sent in cents: the package price times 100, cast to long, so a price
            // of 19.99 would go out as 1999.
            Assert.Equal(((long)(basic.Price * 100)).ToString(), sent["amount"]);
            // The request uses USD, passes the given payment method and asks Stripe to confirm it
            // at once.
            Assert.Equal(("usd", "pm_card_visa", "true"), (sent["currency"], sent["payment_method"], sent["confirm"]));
            Assert.Null(Stored(scope, firm.Email).PackageId);
            Assert.False(db.Payments.Any(p => p.UserId == firm.Id));

            // Once the server answers paid, the package is granted with an expiry of the package's
            // Days from now, and it is listed as the firm's current package.
            stand.AnswerPaid = true;
            await Is(200, billing.ChoosePlan(plan, firm.Id, default));
            var user = Stored(scope, firm.Email);
            Assert.Equal(basic.Id, user.PackageId);
            Assert.InRange(user.PackageExpiry.Value, DateTime.UtcNow.AddDays(basic.Days - 0.1), DateTime.UtcNow.AddDays(basic.Days));
            var current = D(await billing.ViewAllPackages(firm.Id)).Where(p => (bool)p["IsCurrent"]);
            Assert.Equal(new[] { "Basic" }, current.Select(p => (string)p["Name"]));

            // BillingHistory and ActiveBilling take no user id, so the firm is signed in on this
            // scope first.
            _app.SignIn(scope.ServiceProvider, firm);
            var history = await billing.BillingHistory(0, 10);
            Assert.Equal(new[] { "Basic" }, Items(history, "PackageName"));
            Assert.Equal(basic.Price, (decimal)D(history)["items"][0]["Amount"]);
            Assert.Single(D(await billing.ActiveBilling()));

            var payments = Get<IAdminPaymentsService>(scope);
            var today = DateTime.UtcNow.Date;
            // A range from today to today includes today's payment, and the name, email and
            // package filters are matched case-insensitively.
            Assert.Equal(1, Total(await payments.ViewAllPayments(0, 10, "test user", firm.Email, "basic", today, today)));
            // A different package, a start date of tomorrow or an end date of yesterday each leave
            // nothing.
            Assert.Equal(0, Total(await payments.ViewAllPayments(0, 10, null, firm.Email, "Premium", null, null)));
            Assert.Equal(0, Total(await payments.ViewAllPayments(0, 10, null, firm.Email, null, today.AddDays(1), null)));
            Assert.Equal(0, Total(await payments.ViewAllPayments(0, 10, null, firm.Email, null, null, today.AddDays(-1))));
        }
    }
}
