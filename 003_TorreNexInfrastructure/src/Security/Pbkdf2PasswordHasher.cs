/*
 * Derives salted PBKDF2-SHA256 password hashes and checks passwords against them. HashPassword
 * returns the salt, the algorithm label and the iteration count along with the hash, so
 * VerifyPassword can run the derivation again with the stored parameters.
 */
using System.Security.Cryptography;
using TorreNex.Application.Abstractions;

namespace TorreNex.Infrastructure.Security;

public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int SaltSizeBytes = 32;
    private const int HashSizeBytes = 32;
    private const int Iterations = 210000;

    public PasswordHashResult HashPassword(string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        // A fresh 32-byte random salt on each call means the same password gives a different hash
        // every time.
        var saltBytes = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hashBytes = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, Iterations, HashAlgorithmName.SHA256, HashSizeBytes);
        return new PasswordHashResult(Convert.ToBase64String(hashBytes), Convert.ToBase64String(saltBytes), "PBKDF2-SHA256", Iterations);
    }

    public bool VerifyPassword(string password, string hash, string salt, int iterations)
    {
        if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(salt) || iterations <= 0)
        {
            return false;
        }

        var saltBytes = Convert.FromBase64String(salt);
        var expectedHashBytes = Convert.FromBase64String(hash);
        // Uses the stored iteration count and the stored hash's length, not the constants, so
        // records made with other settings still verify. Malformed Base64 above throws
        // FormatException instead of returning false.
        var actualHashBytes = Rfc2898DeriveBytes.Pbkdf2(password, saltBytes, iterations, HashAlgorithmName.SHA256, expectedHashBytes.Length);
        return CryptographicOperations.FixedTimeEquals(actualHashBytes, expectedHashBytes);
    }
}
