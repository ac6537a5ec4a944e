/*
 * Drives the account flows of IAuthservice, IAdminAuthService, IProfileService and
 * IAdminProfileService through the shared AppFixture and checks the status codes with Is and the
 * login tokens with AssertToken. Each test makes its own users with fresh addresses and phone
 * numbers, so the tests in the "app" collection don't collide on unique fields. One-time codes are
 * read back from what the fixture captured, the SMTP output for mail and the log lines for SMS,
 * not from the database. Edit and Load each open their own scope, so a change is saved before the
 * service under test reads it.
 */
using System.Text.RegularExpressions;
using BusinessLayer.Services.AdminServices.AdminAuthServices;
using BusinessLayer.Services.AdminServices.AdminProfileServices;
using BusinessLayer.Services.AuthServices;
using BusinessLayer.Services.ProfileServices;
using DataLayer.Dtos.AdminDtos.AdminProfileDto;
using DataLayer.Dtos.AdminDtos.AuthDto;
using DataLayer.Dtos.ProfileDto;
using DataLayer.Dtos.UserDto;
using DataLayer.Utils;
using EzPrms.Models;
using EzPrms.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Xunit;
using static BusinessLayer.Tests.AppFixture;

namespace BusinessLayer.Tests
{
    /// <summary>
    /// xUnit gives every class in the "app" collection the same AppFixture instance and does not
    /// run that collection's tests in parallel with each other.
    /// </summary>
    [Collection("app")]
    public class AccountTests
    {
        private readonly AppFixture _app;
        public AccountTests(AppFixture app) => _app = app;

        [Fact]
        public async Task RegisterVerifyAndLogIn()
        {
            var email = Email("reg");
            using var scope = _app.NewScope();
            var auth = Get<IAuthservice>(scope);
            // Registration answers 200, and its Data carries the new account's userId.
            var reg = await auth.RegisterUser(new User { FirstName = "Reg", Email = email, Password = "Pass1!" });
            Assert.Equal(200, reg.StatusCode);
            // Only the address matters here: a second registration with the same email is refused
            // with 409 even though the name and password differ.
            await Is(409, auth.RegisterUser(new User { FirstName = "Two", Email = email, Password = "x" }));
            // Data is turned into a JObject so the id can be read by key without knowing the
            // response type.
            var id = (Guid)JObject.FromObject(reg.Data)["userId"];
            // Waits through the fixture until mail mentioning the new id has been seen, so the
            // verification mail has gone out before the flow continues.
            await _app.WaitForMail(id.ToString());
            // Stored as a one-way hash: the key doesn't give the password back.
            var stored = await _app.Call<PrmsDbContext, string>(c => c.Users.Where(u => u.Id == id).Select(u => u.Password).SingleAsync());
            Assert.ThrowsAny<FormatException>(() => PasswordConfigurations.Decrypt(stored));

            var login = Creds(email, "Pass1!");
            // Until the account is verified, the right password still gets 409 instead of a token.
            await Is(409, auth.Login(login));
            // Resending is allowed while the account is unverified but gets 409 once it is
            // verified; an unknown id can't be verified and gets 404.
            await Is(200, auth.ResendEmail(new ResendEmailDto { Email = email }));
            await Is(404, auth.VerifyAccount(Guid.NewGuid()));
            await Is(200, auth.VerifyAccount(id));
            await Is(409, auth.ResendEmail(new ResendEmailDto { Email = email }));
            AssertToken(await auth.Login(login));
        }

        [Fact]
        public async Task MeHasRoleAndPermissionsButNoPassword()
        {
            var user = await _app.CreateUserAsync(Email("me"), "Pass1!");
            // Gives the user a role with one permission directly in the database, since the test
            // needs a role before Me is called.
            await Edit(user.Id, u => u.Role = new Role
            {
                Name = "Clerk",
                UserId = user.Id,
                Permissions = { new Permission { AppServiceId = new Guid("00000000-0000-0000-0000-000000000001") } }
            });
            using var scope = _app.NewScope();
            var me = await Get<IAuthservice>(scope).Me(user.Id);
            var data = JObject.FromObject(me.Data);
            Assert.Equal(user.Email, (string)data["Email"]);
            // Me must leave the password out of its data entirely, not just blank it.
            Assert.Null(data["Password"]);
            Assert.Equal("Clerk", (string)data["Role"]["Name"]);
            // Me is expected to resolve the permission's service id to the service's name, here
            // Files.
            Assert.Equal("Files", (string)data["Role"]["Permissions"][0]["AppServiceName"]);
            await Is(404, Get<IAuthservice>(scope).Me(Guid.NewGuid()));
        }

        // The right code works once.
        [Fact]
        public async Task LogInWithEmailCode()
        {
            var user = await _app.CreateUserAsync(Email("2fa"), "Pass1!");
            // With email authentication on, a right password alone answers 201 and mails a code
            // instead of returning a token.
            await Edit(user.Id, u => u.IsEmailAuth = true);
            using var scope = _app.NewScope();
            var auth = Get<IAuthservice>(scope);
            var login = Creds(user.Email, "Pass1!");
            int code = await Mailed(user.Email, () => Is(201, auth.Login(login)));

            login.Is2Fa = true;
            // Any other number, for example the code plus one, is refused with 403.
            login.OtpCode = code + 1;
            await Is(403, auth.Login(login));
            login.OtpCode = code;
            AssertToken(await auth.Login(login));
            // After a successful login the same code is refused, so it can be used only once.
            await Is(403, auth.Login(login));
        }

        [Fact]
        public async Task ExpiredCodeIsRefused()
        {
            var user = await _app.CreateUserAsync(Email("exp"), "Pass1!");
            var phone = Phone();
            await Edit(user.Id, u => { u.IsPhoneAuth = true; u.Phone = phone; });
            var login = Creds(user.Email, "Pass1!");
            // The first login runs in its own scope that is disposed before the expiry is edited,
            // so the later login reads the edited row afresh.
            using (var first = _app.NewScope())
            {
                await Is(201, Get<IAuthservice>(first).Login(login));
            }
            login.Is2Fa = true;
            login.OtpCode = Texted(phone);
            // The code is still correct, but its expiry is moved one minute into the past, so the
            // refusal must be for age alone.
            await Edit(user.Id, u => u.OtpExpiry = DateTime.UtcNow.AddMinutes(-1));
            using var scope = _app.NewScope();
            var refused = await Get<IAuthservice>(scope).Login(login);
            Assert.Equal(403, refused.StatusCode);
            Assert.Contains("expired", refused.Title);
        }

        [Fact]
        public async Task ResetPasswordWithMailedCode()
        {
            var user = await _app.CreateUserAsync(Email("reset"), "Old1!");
            using var scope = _app.NewScope();
            var auth = Get<IAuthservice>(scope);
            // An address with no account gets 404 and no mail.
            await Is(404, auth.ResetPassword(Email("nobody")));
            int code = await Mailed(user.Email, () => auth.ResetPassword(user.Email));

            // A wrong code leaves the password unchanged, the right one sets it, and after that
            // the old password gets 403 while the new one logs in.
            await Is(403, auth.VerifyResetPasswordOtp(Reset(user.Email, code + 1, "New1!")));
            await Is(200, auth.VerifyResetPasswordOtp(Reset(user.Email, code, "New1!")));
            await Is(403, auth.Login(Creds(user.Email, "Old1!")));
            AssertToken(await auth.Login(Creds(user.Email, "New1!")));
        }

        [Fact]
        public async Task AdminAuthIsForAdminsOnly()
        {
            var user = await _app.CreateUserAsync(Email("plain"), "Pass1!");
            var admin = await _app.CreateUserAsync(Email("admin"), "Admin1!", isAdmin: true);
            using var scope = _app.NewScope();
            var adminAuth = Get<IAdminAuthService>(scope);
            var auth = Get<IAuthservice>(scope);
            // User and admin accounts are kept apart: each service answers 404 for the other kind,
            // both for login and for password reset.
            await Is(404, adminAuth.Login(new AdminLoginDto { Email = user.Email, Password = "Pass1!" }));
            await Is(404, auth.Login(Creds(admin.Email, "Admin1!")));
            await Is(404, auth.ResetPassword(admin.Email));
            await Is(404, adminAuth.ResetPassword(user.Email));

            // An admin resets through the admin service with a mailed code and can then log in
            // there with the new password.
            int code = await Mailed(admin.Email, () => adminAuth.ResetPassword(admin.Email));
            await Is(200, adminAuth.VerifyResetPasswordOtp(Reset(admin.Email, code, "Admin2!")));
            AssertToken(await adminAuth.Login(new AdminLoginDto { Email = admin.Email, Password = "Admin2!" }));
        }

        [Fact]
        public async Task UpdateProfileKeepsEmail()
        {
            var user = await _app.CreateUserAsync(Email("prof"), "Pass1!");
            using var scope = _app.NewScope();
            var profile = Get<IProfileService>(scope);
            // UpdateUserDto has no email field, and the checks below confirm the stored email is
            // unchanged.
            var dto = new UpdateUserDto { FirstName = "Ann", LastName = "Lee", Phone = "+1555777", FirmName = "Lee Law", Country = "Canada" };
            await Is(200, profile.UpdateProfile(dto, user.Id));
            // Updating an unknown user id gets 404.
            await Is(404, profile.UpdateProfile(dto, Guid.NewGuid()));
            var data = JObject.FromObject((await profile.GetUser(user.Id)).Data);
            Assert.Equal("Lee Law", (string)data["FirmName"]);
            Assert.Equal(user.Email, (string)data["Email"]);
        }

        [Fact]
        public async Task NewProfileIsSetUpOnce()
        {
            var user = await _app.CreateUserAsync(Email("new"), "Temp1!");
            await Edit(user.Id, u => u.IsNewProfile = true);
            using var scope = _app.NewScope();
            var profile = Get<IProfileService>(scope);
            // Called with only the id, SetNewProfile reports the isNewProfile flag, and this stays
            // true until the profile is filled in.
            Assert.True((bool)JObject.FromObject((await profile.SetNewProfile(user.Id)).Data)["isNewProfile"]);
            var dto = new SetNewProfileDto { FirstName = "Sam", LastName = "Roe", Phone = "+1555888", Country = "USA", Password = "Mine1!" };
            // Filling in the new profile also sets the password, clears the flag and lets the user
            // log in with that password.
            await Is(200, profile.SetNewProfile(dto, user.Id));
            Assert.False((bool)JObject.FromObject((await profile.SetNewProfile(user.Id)).Data)["isNewProfile"]);
            AssertToken(await Get<IAuthservice>(scope).Login(Creds(user.Email, "Mine1!")));
        }

        [Fact]
        public async Task ChangePassword()
        {
            var user = await _app.CreateUserAsync(Email("pw"), "Old1!");
            using var scope = _app.NewScope();
            var profile = Get<IProfileService>(scope);
            // A wrong current password gets 403, and a new password equal to the current one gets
            // 409.
            await Is(403, profile.ChangePassword(Pw("Wrong1!", "New1!"), user.Id));
            await Is(409, profile.ChangePassword(Pw("Old1!", "Old1!"), user.Id));
            await Is(200, profile.ChangePassword(Pw("Old1!", "New1!"), user.Id));
            AssertToken(await Get<IAuthservice>(scope).Login(Creds(user.Email, "New1!")));
        }

        [Fact]
        public async Task UserTwoFactorSwitchesOnAndOff()
        {
            var user = await _app.CreateUserAsync(Email("sw"), "Pass1!");
            var phone = Phone();
            await Edit(user.Id, u => u.Phone = phone);
            using var scope = _app.NewScope();
            var profile = Get<IProfileService>(scope);
            // Email 2FA needs a mailed code both to switch on and to switch off, and a wrong code
            // does not switch it on.
            int code = await Mailed(user.Email, () => profile.GenerateTwoFactorEmailOtp(user.Id));
            await Is(403, profile.VerifyTwoFactorEmailOtp(user.Id, code + 1));
            await Is(200, profile.VerifyTwoFactorEmailOtp(user.Id, code));
            Assert.True((await Load(user.Id)).IsEmailAuth);

            code = await Mailed(user.Email, () => profile.DisableTwoFactorEmailOtp(user.Id));
            await Is(200, profile.ConfirmDisableTwoFactorEmailOtp(user.Id, code));
            Assert.False((await Load(user.Id)).IsEmailAuth);

            // Phone 2FA is switched on by a texted code, which Texted reads from the log.
            await Is(200, profile.GenerateTwoFactorPhoneOtp(user.Id));
            await Is(200, profile.VerifyTwoFactorPhoneOtp(user.Id, Texted(phone)));
            Assert.True((await Load(user.Id)).IsPhoneAuth);
        }

        [Fact]
        public async Task AdminTwoFactorToggles()
        {
            var admin = await _app.CreateUserAsync(Email("adm2fa"), "Admin1!", isAdmin: true);
            var phone = Phone();
            await Edit(admin.Id, u => u.Phone = phone);
            using var scope = _app.NewScope();
            var profile = Get<IAdminProfileService>(scope);
            // An unknown method name such as "fax" is refused with 409.
            await Is(409, profile.GenerateTwoFactorOtp(admin.Id, "fax"));
            await Is(200, profile.GenerateTwoFactorOtp(admin.Id, "phone"));
            await Is(200, profile.VerifyTwoFactorOtp(admin.Id, Texted(phone), "phone"));
            Assert.True((await Load(admin.Id)).IsPhoneAuth);

            var adminAuth = Get<IAdminAuthService>(scope);
            var login = new AdminLoginDto { Email = admin.Email, Password = "Admin1!" };
            // With phone 2FA on, the admin's password-only login answers 201, and the texted code
            // completes it.
            await Is(201, adminAuth.Login(login));
            login.Is2Fa = true;
            login.OtpCode = Texted(phone);
            AssertToken(await adminAuth.Login(login));

            // After one more phone round and an email round, the stored row must show email 2FA on
            // and phone 2FA off.
            await Is(200, profile.GenerateTwoFactorOtp(admin.Id, "phone"));
            await Is(200, profile.VerifyTwoFactorOtp(admin.Id, Texted(phone), "phone"));
            int code = await Mailed(admin.Email, () => profile.GenerateTwoFactorOtp(admin.Id, "email"));
            await Is(200, profile.VerifyTwoFactorOtp(admin.Id, code, "email"));
            var stored = await Load(admin.Id);
            Assert.True(stored.IsEmailAuth && !stored.IsPhoneAuth);
        }

        /// <summary>
        /// Passowrd is the DTO's own property name for the new password.
        /// </summary>
        private static ChangePasswordDto Pw(string current, string next) => new() { CurrentPassword = current, Passowrd = next };
        private static LoginUserDto Creds(string email, string password) => new() { Email = email, Password = password };
        private static ResetPasswordDto Reset(string email, int code, string password) => new() { Email = email, OtpCode = code, Password = password };
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, so each address is
        /// unique across runs.
        /// </summary>
        private static string Email(string prefix) => $"{prefix}-{Guid.NewGuid():N}@prms.test";
        /// <summary>
        /// NextInt64's upper bound is exclusive, so the number has ten digits and the result has
        /// the form +1 followed by those ten digits.
        /// </summary>
        private static string Phone() => "+1" + Random.Shared.NextInt64(1000000000, 9999999999);

        /// <summary>
        /// A token counts only with status 200 and a non-empty "token" in Data.
        /// </summary>
        private static void AssertToken(ResponseType response)
        {
            Assert.Equal(200, response.StatusCode);
            Assert.False(string.IsNullOrEmpty((string)JObject.FromObject(response.Data)["token"]));
        }

        /// <summary>
        /// Reads in a fresh scope without tracking, so the result is the stored row and not an
        /// entity another context still holds.
        /// </summary>
        private async Task<User> Load(Guid id)
        {
            using var scope = _app.NewScope();
            return await Get<PrmsDbContext>(scope).Users.AsNoTracking().FirstAsync(u => u.Id == id);
        }

        /// <summary>
        /// Loads, changes and saves the user in its own scope, so the change is in the database
        /// before the next service call.
        /// </summary>
        private async Task Edit(Guid userId, Action<User> change)
        {
            using var scope = _app.NewScope();
            var db = Get<PrmsDbContext>(scope);
            change(await db.Users.FirstAsync(u => u.Id == userId));
            await db.SaveChangesAsync();
        }

        // Runs the call and answers the code from the next mail to that address.
        private async Task<int> Mailed(string email, Func<Task> send)
        {
            // Only output written after this point is searched, so an older mail to the same
            // address cannot supply a stale code.
            int from = _app.SmtpOutput.Length;
            await send();
            Match match = null;
            // WaitUntil calls the check again until it succeeds, with 10 passed as its limit,
            // because the mail may be written after send returns.
            await AppFixture.WaitUntil(() =>
            {
                // The address is escaped because it contains '.' and '-', and the lazy [\s\S]*?
                // takes the first code that follows the address.
                match = Regex.Match(_app.SmtpOutput.Substring(from), Regex.Escape(email) + @"[\s\S]*?Your code: <b>(\d+)</b>");
                return Task.FromResult(match.Success);
            }, 10);
            return int.Parse(match.Groups[1].Value);
        }

        private int Texted(string phone)
        {
            // Last picks the newest SMS to that phone and throws if none was logged; int.Parse
            // throws if the line has no "code: " followed by digits.
            var line = _app.Logs.Last(l => l.StartsWith($"SMS to {phone}:"));
            return int.Parse(Regex.Match(line, @"code: (\d+)").Groups[1].Value);
        }
    }
}
