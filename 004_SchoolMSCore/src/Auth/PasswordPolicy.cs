namespace SchoolMS.Core.Auth;

public static class PasswordPolicy
{
    public const int MinLength = 8;

    /// Returns null when the password is acceptable, otherwise the reason it is not.
    public static string? Validate(string? password)
    {
        // Length counts UTF-16 characters, so the minimum of eight is checked on chars, not on
        // letters as a reader sees them.
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            return $"Password must be at least {MinLength} characters.";
        // Any Unicode letter or digit counts, not only ASCII.
        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            return "Password must contain both letters and numbers.";
        return null;
    }
}
