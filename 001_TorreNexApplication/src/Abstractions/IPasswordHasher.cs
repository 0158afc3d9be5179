/*
 * Hashing yields a hash, salt, algorithm name and iteration count; verification needs the stored
 * hash, salt and iterations back.
 */
namespace TorreNex.Application.Abstractions;

public interface IPasswordHasher
{
    PasswordHashResult HashPassword(string password);
    bool VerifyPassword(string password, string hash, string salt, int iterations);
}

public sealed record PasswordHashResult(
    string Hash,
    string Salt,
    string Algorithm,
    int Iterations);
