/*
 * Inputs for sign-in with optional one-time code, password reset by code, resending email, and
 * profile edits for users and admins.
 */
namespace DataLayer.Dtos.UserDto
{
    public class LoginUserDto
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public bool Is2Fa { get; set; }
        /// <summary>
        /// An int, so a code with leading zeros loses them, and an omitted code binds as 0;
        /// User.OtpCode is likewise an int.
        /// </summary>
        public int OtpCode { get; set; }
    }

    public class ResetPasswordDto
    {
        public string Email { get; set; }
        /// <summary>
        /// Same int code as in login.
        /// </summary>
        public int OtpCode { get; set; }
        public string Password { get; set; }
    }

    public class ResendEmailDto
    {
        public string Email { get; set; }
    }

    public class UpdateUserDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string FirmName { get; set; }
        public string Country { get; set; }
    }
}

namespace DataLayer.Dtos.AdminDtos.AuthDto
{
    public class AdminLoginDto
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public bool Is2Fa { get; set; }
        public int OtpCode { get; set; }
    }
}

namespace DataLayer.Dtos.ProfileDto
{
    public class SetNewProfileDto
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// Profile setup also sets the password in the same request.
        /// </summary>
        public string Password { get; set; }
    }
}

namespace DataLayer.Dtos.AdminDtos.AdminProfileDto
{
    public class ChangePasswordDto
    {
        public string CurrentPassword { get; set; }
        public string Passowrd { get; set; }
    }
}
