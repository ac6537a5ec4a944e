/*
 * Handles sign-up, login, password reset and account lookups by hashing or checking passwords and
 * then handing the work to the auth repository, whose ResponseType results are mostly passed back
 * unchanged. Login is the method with its own logic. The repository finds the user,
 * PasswordConfigurations checks the password, the account status is checked and a JWT is created.
 * For users with email or phone authentication, a two-step OTP exchange then decides whether the
 * token is released. PasswordConfigurations holds the password format shared across services: new
 * passwords become salted PBKDF2 hashes, and values stored AES-encrypted are still accepted by
 * decrypting them.
 */
using DataLayer.Repository.AuthRepo;
using EzPrms.Models;
using System.Security.Cryptography;
using System.Text;
using DataLayer.Dtos.UserDto;
using Microsoft.Extensions.Configuration;
using DataLayer.Utils.TokenClaims;
using DataLayer.Utils;

namespace BusinessLayer.Services.AuthServices
{
    public class AuthService : IAuthservice
    {
        private readonly IAuthRepository _authRepository;
        private readonly IConfiguration _config;
        private readonly IJwtToken _jwtToken;

        public AuthService(IAuthRepository authRepository, IConfiguration config, IJwtToken jwtToken)
        {
            _authRepository = authRepository;
            _config = config;
            _jwtToken = jwtToken;
        }

        public async Task<ResponseType> RegisterUser(User user)
        {
            // The plain password is replaced on the entity before the repository sees it, so the
            // stored value is the "salt$hash" string and the caller's User object no longer holds
            // the plain text.
            user.Password = PasswordConfigurations.Hash(user.Password);
            return await _authRepository.RegisterUser(user);
        }
        
        public async Task<ResponseType> Login(LoginUserDto loginUserDto)
        {
            // A non-200 result from the repository is returned as it is; on 200 its Data is
            // expected to be the User entity.
            var response = await _authRepository.Login(loginUserDto);
            if (response.StatusCode != 200)
            {
                return response;
            }
            var user = (User)response.Data;

            // Verify accepts both stored formats; a mismatch returns 403 with a message that does
            // not say whether the username or the password was wrong.
            if (!PasswordConfigurations.Verify(loginUserDto.Password, user.Password))
            {
                return new ResponseType
                {
                    StatusCode = 403,
                    Title = "Either the username or password you are trying to log in with are incorrect."
                };
            }

            // The password is checked first, so the 409 unverified message reaches only someone
            // who supplied the right password.
            if (user.Status != EzPrms.Configurations.UserStatuses.Verified)
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Title = "Account unverified! Please verify your account."
                };
            } 

            // Create and sign a JWT token
            var token = _jwtToken.GenerateToken(user);

            // Return the token in the response
            if (user != null && !user.IsEmailAuth && !user.IsPhoneAuth)
            {
                // Accounts without email or phone authentication get the token at once, together
                // with the server's local date written month/day/year with slashes.
                return new ResponseType
                {
                    StatusCode = 200,
                    Title = "Logged in successfully",
                    Data = new
                    {
                        token = token,
                        date = DateTime.Now.ToString("MM/dd/yyyy")
                    }
                };
            }
            else
            {

                // Two-step login takes two calls: the first, without Is2Fa, sends an OTP and
                // returns 201 with no token; the second, with Is2Fa and the received OtpCode,
                // returns the token only if the repository accepts the code.
                if (!loginUserDto.Is2Fa)
                {
                    await _authRepository.GenerateOtp(user, GenerateOtp());

                    return new ResponseType
                    {
                        StatusCode = 201,
                        Title = "Otp code has been sent to your register email/phone number."
                    };
                }

                else
                {
                    var otpValidation = await _authRepository.validateOtp(user, loginUserDto.OtpCode);
                    if (otpValidation.StatusCode == 200)
                    {

                        return new ResponseType
                        {
                            StatusCode = 200,
                            Title = "Otp verified and logged in successfully",
                            Data = new { token = token }
                        };
                    }
                    else
                    {
                        // The repository's failure title is kept, but the status is reported as
                        // 403 whatever code validateOtp returned.
                        return new ResponseType
                        {
                            StatusCode = 403,
                            Title = otpValidation.Title,
                        };
                    }
                }



            }
        }


        public async Task<ResponseType> ResetPassword(string email)
        {
            // A new five-digit code is generated for every reset request and passed to the
            // repository with the email.
            return await _authRepository.ResetPassword(email, GenerateOtp());
        }


        public async Task<ResponseType> ResendEmail(ResendEmailDto resendEmailDto)
        {
            return await _authRepository.ResendEmail(resendEmailDto);
        }

        public async Task<ResponseType> VerifyResetPasswordOtp(ResetPasswordDto resetPasswordDto)
        {
            // The new password is hashed in place on the DTO before the repository checks the OTP
            // and stores it.
            resetPasswordDto.Password = PasswordConfigurations.Hash(resetPasswordDto.Password);
            return await _authRepository.VerifyResetPasswordOtp(resetPasswordDto);
        }

        private int GenerateOtp()
        {
            // GetInt32's upper bound is exclusive, so codes run from 10000 to 99999 and always
            // have five digits with no leading zero; the value comes from a cryptographic random
            // source.
            return RandomNumberGenerator.GetInt32(10000, 100000);
        }

        public async Task<ResponseType> VerifyAccount(Guid userId)
        {
            return await _authRepository.VerifyAccount(userId);
        }

        public async Task<ResponseType> Me(Guid userId)
        {
            return await _authRepository.Me(userId);


        }



    }

    /// <summary>
    /// CoverTemplateService also calls Verify; the only state is the AES key, computed once when
    /// the type is first used.
    /// </summary>
    public class PasswordConfigurations
    {
        /// <summary>
        /// The key is the SHA-256 digest of a fixed string's UTF-8 bytes, which is always 32 bytes
        /// and so selects AES-256 whatever the string's length.
        /// </summary>
        private static readonly byte[] encryptionKey = PadKeyTo256Bits(Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));

        private static byte[] PadKeyTo256Bits(byte[] key)
        {
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(key);
            }
        }

        public static string Encrypt(string plainText)
        {
            byte[] cipherTextBytes;

            // Aes.Create gives each call a fresh random IV, so encrypting the same text twice
            // gives different output; Decrypt can still undo it because the IV is stored in front
            // of the ciphertext.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = encryptionKey;
                aesAlg.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The output is the 16-byte IV followed by the ciphertext. For a 5-byte
                    // plaintext the PKCS7-padded ciphertext is 16 bytes, 32 bytes in all, which
                    // gives a 44-character Base64 string.
                    memoryStream.Write(aesAlg.IV, 0, aesAlg.IV.Length);

                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    }

                    // ToArray is read only after the CryptoStream is disposed, because disposing
                    // writes the final padded block.
                    cipherTextBytes = memoryStream.ToArray();
                }
            }

            return Convert.ToBase64String(cipherTextBytes);
        }

        // Passwords are stored as a salted PBKDF2 hash, "salt$hash", which can't be turned back into the password.
        public static string Hash(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
            // Base64 never contains '$', so the separator is unambiguous: the 16-byte salt encodes
            // to 24 characters and the 32-byte hash to 44, giving a 69-character stored value.
            return Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        // Checks a password against its stored hash; a value stored encrypted before hashing is decrypted to compare.
        public static bool Verify(string password, string stored)
        {
            string[] parts = stored.Split('$');
            // A PBKDF2 value always splits into two parts. An encrypted value is plain Base64 and
            // splits into one, which sends it to Decrypt. A stored value that is neither valid
            // Base64 nor in salt$hash form makes Convert.FromBase64String throw.
            if (parts.Length != 2)
            {
                return password == Decrypt(stored);
            }
            // The salt comes from the stored value. The iteration count, algorithm and length must
            // match Hash, or no password will verify. A null password is hashed as an empty
            // string.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password ?? string.Empty, Convert.FromBase64String(parts[0]), 100000, HashAlgorithmName.SHA256, 32);
            // FixedTimeEquals takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
        }

        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = encryptionKey;
                aesAlg.Mode = CipherMode.CBC;

                // The first 16 bytes are the IV written by Encrypt, and input shorter than that
                // makes Array.Copy throw. A wrong key or damaged data fails on padding when the
                // CryptoStream is disposed.
                byte[] iv = new byte[aesAlg.IV.Length];
                Array.Copy(cipherTextBytes, iv, aesAlg.IV.Length);
                aesAlg.IV = iv;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        // Only the bytes after the IV go to the decryptor.
                        cryptoStream.Write(cipherTextBytes, aesAlg.IV.Length, cipherTextBytes.Length - aesAlg.IV.Length);
                    }

                    byte[] plainTextBytes = memoryStream.ToArray();

                    return Encoding.UTF8.GetString(plainTextBytes);
                }
            }
        }
    }
}
