/*
 * Validates account-creation input and produces comparison forms for it. Each Check method returns
 * a list of messages, which is empty when the input passes. The username and password checks
 * return early on a length or character-set failure, so those checks give a single message.
 * CheckPassword applies NormalizePassword before it measures length, so the limits count
 * normalized characters.
 */
using System.Linq;

namespace Renvevik.Protocol.Platform;

/// <summary>Validation rules for account creation, shared by client and server (§27.6).
/// Each check returns a plain sentence the client shows verbatim (§0.36).</summary>
public static class AccountRules
{
    public const int UsernameMin = 3;
    public const int UsernameMax = 16;
    public const int EmailMax = 254;
    public const int PasswordMin = 8;
    public const int PasswordMax = 64;
    public const int LoginPasswordMax = 128;

    /// <summary>Reserved exactly (also case-blind).</summary>
    private static readonly string[] ReservedUsernames =
    [
        "gm", "gamemaster", "moderator", "mod", "staff", "support", "help",
        "helpdesk", "system", "server", "realm", "root", "official", "security",
        "null", "undefined", "guest",
    ];

    public static string UsernameHint => $"{UsernameMin} to {UsernameMax} letters, digits or _, starting with a letter.";
    public static string PasswordHint => $"{PasswordMin} to {PasswordMax} characters. Any characters, spaces too; a long phrase is best.";

    public static string NormalizeUsername(string username)
    {
        ArgumentNullException.ThrowIfNull(username);
        return username.ToLowerInvariant();
    }

    public static string NormalizeEmail(string email)
    {
        ArgumentNullException.ThrowIfNull(email);
        return email.Trim().ToLowerInvariant();
    }

    /// <summary>What we hash and what we compare: the typed characters, Unicode-normalized.</summary>
    public static string NormalizePassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // FormC composes sequences such as "e" plus a combining accent into one char, so the
        // password is counted and hashed the same way however it was typed.
        return password.Normalize(System.Text.NormalizationForm.FormC);
    }

    public static List<string> CheckUsername(string username)
    {
        List<string> problems = [];
        // Length is checked first. username[0] on the next check is then always in range.
        if (string.IsNullOrEmpty(username) || username.Length < UsernameMin || username.Length > UsernameMax)
        {
            problems.Add($"Usernames are {UsernameMin} to {UsernameMax} characters.");
            return problems;
        }

        // ASCII only: blocks Cyrillic/Greek lookalikes and invisible characters (§27.6).
        if (!char.IsAsciiLetter(username[0]) || !username.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
        {
            problems.Add("Use only letters, digits and _, starting with a letter.");
            return problems;
        }

        // Usernames that reach this point are ASCII, so lowercasing only folds A to Z. The
        // substring checks reject names like "xAdminx".
        var key = NormalizeUsername(username);
        if (ReservedUsernames.Contains(key) || key.Contains("renvevik", StringComparison.Ordinal) || key.Contains("admin", StringComparison.Ordinal))
            problems.Add("That username is reserved.");

        return problems;
    }

    public static List<string> CheckEmail(string? email)
    {
        List<string> problems = [];
        var value = email?.Trim() ?? string.Empty;
        var at = value.IndexOf('@', StringComparison.Ordinal);
        if (value.Length == 0 || value.Length > EmailMax || at <= 0 || at > PasswordMax || at != value.LastIndexOf('@')
            || value.IndexOf('.', at) <= at + 1 || value.EndsWith('.') || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            problems.Add("Enter an email address like name@example.com.");
        }

        return problems;
    }

    public static List<string> CheckPassword(string? password, string username)
    {
        List<string> problems = [];
        // A null password becomes empty and fails the length check, so it yields one message.
        var value = password is null ? string.Empty : NormalizePassword(password);
        if (value.Length < PasswordMin || value.Length > PasswordMax)
        {
            problems.Add($"Passwords are {PasswordMin} to {PasswordMax} characters.");
            return problems;
        }

        if (value.Any(char.IsControl))
            problems.Add("Passwords can't contain control characters.");
        // Usernames shorter than UsernameMin are not matched. With username "bob", the password
        // "MyBOBpass1" is rejected because the match ignores case.
        if (!string.IsNullOrEmpty(username) && username.Length >= UsernameMin
            && value.Contains(username, StringComparison.OrdinalIgnoreCase))
        {
            problems.Add("Your password must not contain your username.");
        }

        return problems;
    }
}
