/*
 * Hashes passwords with PBKDF2 over SHA-512 and checks a password against a stored hash. Hash
 * draws a fresh 16-byte salt, derives a 32-byte key through Derive and joins the algorithm tag,
 * iteration count, salt and key with '$'. Verify splits that string back apart and re-derives the
 * key with the stored salt and count. Both methods therefore depend on Derive's settings staying
 * the same.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SchoolMS.Core.Auth;

/// Passwords and recovery keys are never stored or logged in the clear (§7.2).
public static class PasswordHasher
{
    private const string Algorithm = "pbkdf2-sha512";
    private const int SaltSize = 16;
    private const int HashSize = 32;
    public const int DefaultIterations = 210_000;

    // "pbkdf2-sha512$210000$base64salt$base64hash"
    public static string Hash(string password, int iterations = DefaultIterations)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Derive(password, salt, iterations);
        return string.Join('$', Algorithm, iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public static bool Verify(string password, string stored)
    {
        string[] parts = stored.Split('$');
        // Verify returns false instead of throwing when the string does not have four parts,
        // carries another algorithm tag, or holds a count with a sign, spaces or non-digits, which
        // NumberStyles.None rejects.
        if (parts.Length != 4 || parts[0] != Algorithm ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int iterations))
            return false;

        try
        {
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The stored count is used here, so hashes made before a change to DefaultIterations
            // still verify.
            return CryptographicOperations.FixedTimeEquals(Derive(password, salt, iterations), expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA512, HashSize);
}
