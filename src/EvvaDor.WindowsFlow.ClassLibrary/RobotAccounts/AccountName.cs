using System.Collections.Concurrent;
using System.Security.Principal;

namespace EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;

/// <summary>
/// Names a Windows logon account.
/// </summary>
public static class AccountName
{
    /// <summary>
    /// Splits <c>domain\user</c>; the domain is <c>null</c> when there is no backslash.
    /// </summary>
    public static (string Domain, string User) Split(string login)
    {
        var separator = login.LastIndexOf('\\');

        // Splits at the last backslash. Example: "a\b\c" gives domain "a\b" and user "c".
        return separator < 0
            ? (null, login)
            : (login.Substring(0, separator), login.Substring(separator + 1));
    }

    /// <summary>
    /// <c>user@realm</c> with no backslash.
    /// </summary>
    public static bool IsUpn(string login) => login.Contains('@') && !login.Contains('\\');

    /// <summary>
    /// Whether the login names a domain other than <c>.</c>.
    /// </summary>
    public static bool HasDomain(string login)
    {
        var (domain, _) = Split(login);

        return !string.IsNullOrEmpty(domain) && domain != ".";
    }

    /// <summary>The pieces <c>LogonUser</c> takes, for any login shape.</summary>
    /// <remarks>
    /// A UPN is passed whole with no domain; otherwise the user and its domain, <c>.</c> when there is none.
    /// </remarks>
    public static (string User, string Domain) ForLogonUser(string login)
    {
        if (IsUpn(login))
        {
            return (login, null);
        }

        var (domain, user) = Split(login);

        // A missing domain becomes "." so that LogonUser looks up a local account.
        return (user, string.IsNullOrEmpty(domain) ? "." : domain);
    }

    /// <summary>
    /// Case-insensitive keys, so UPNs that differ only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> CanonicalCache =
        new ConcurrentDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A UPN translated through its SID to the account name Windows uses for it.
    /// </summary>
    /// <remarks>
    /// Non-UPN logins are returned as given, and an unresolvable UPN is returned unchanged.
    /// Resolved names are cached.
    /// </remarks>
    public static string Canonical(string login)
    {
        if (string.IsNullOrWhiteSpace(login) || !IsUpn(login))
        {
            return login;
        }

        if (CanonicalCache.TryGetValue(login, out var cached))
        {
            return cached;
        }

        var resolved = TryResolve(login);

        // Failures are not cached, so an unresolvable UPN is looked up again on every call.
        if (resolved is null)
        {
            return login;
        }

        CanonicalCache[login] = resolved;
        return resolved;
    }

    public static string TryResolve(string login)
    {
        try
        {
            var sid = new NTAccount(login).Translate(typeof(SecurityIdentifier));
            return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
        }
        catch (System.SystemException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a session account is the account a launch asked for, across domain forms.
    /// </summary>
    public static bool Matches(string sessionUser, string sessionDomain,
        string requestedUser, Func<string, string> canonical = null)
    {
        if (string.IsNullOrWhiteSpace(sessionUser) || string.IsNullOrWhiteSpace(requestedUser))
        {
            return false;
        }

        var canon = canonical ?? Canonical;
        var requested = canon(requestedUser);

        // A UPN: only the part before '@' is compared with the session user.
        if (AccountName.IsUpn(requested))
        {
            return requested.Substring(0, requested.IndexOf('@')).Equals(sessionUser, StringComparison.OrdinalIgnoreCase);
        }

        var separator = requested.LastIndexOf('\\');
        var domain = separator < 0 ? null : requested.Substring(0, separator);
        var user = separator < 0 ? requested : requested.Substring(separator + 1);

        if (!user.Equals(sessionUser, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A requested name with no domain, or with ".", matches a session in any domain.
        return domain is null or "." || domain.Equals(sessionDomain, StringComparison.OrdinalIgnoreCase);
    }

    public static bool Matches(string sessionQualifiedUser, string requestedUser,
        Func<string, string> canonical = null)
    {
        if (string.IsNullOrWhiteSpace(sessionQualifiedUser))
        {
            return false;
        }

        var (domain, user) = Split(sessionQualifiedUser);

        // A session string with no backslash is given an empty domain, so it matches only requests
        // without a domain or with ".".
        return Matches(user, domain ?? string.Empty, requestedUser, canonical);
    }
}
