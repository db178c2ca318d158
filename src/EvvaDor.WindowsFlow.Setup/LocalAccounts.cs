using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts;

namespace EvvaDor.WindowsFlow.Setup;

/// <summary>
/// Plain Windows accounts as seen by the Setup wizard. Accounts are addressed by SID rather
/// than by name, so the well-known accounts are found in every language of Windows.
/// </summary>
public static class LocalAccounts
{
    /// <summary>The "Remote Desktop Users" group - the only group a robot account has to belong
    /// to, as the robot service always logs on through Remote Desktop.</summary>
    public const string RemoteDesktopUsersSid = "S-1-5-32-555";

    /// <summary>The local "Administrators" group.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";

    public const string UsersSid = "S-1-5-32-545";

    // LogonUser's logon types (WinBase.h).
    private const int LogonNetwork = 3;

    // ERROR_LOGON_TYPE_NOT_GRANTED: the account and the password are right, but the local
    // *policy* refuses this *kind* of logon.
    private const int ErrorLogonTypeNotGranted = 1385;

    private const string OobePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\OOBE";
    private const string SystemPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    // Built-in accounts, which are never the subject of our wizard.
    private static readonly string[] HiddenRids = ["-501", "-503", "-504"];

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out nint token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The machine's local accounts, plus any domain accounts the robots may be logging in as.
    /// </summary>
    public static List<LocalAccount> List(IEnumerable<string>? domainLogins = null)
    {
        // Both memberships are read once, up front, and shared by every local and domain account
        // below, so the groups are not enumerated again for each account.
        var remoteDesktopUsers = GroupMemberSids(RemoteDesktopUsersSid);
        var administrators = GroupMemberSids(AdministratorsSid);

        var accounts = new List<LocalAccount>();
        using var context = new PrincipalContext(ContextType.Machine);
        using var searcher = new PrincipalSearcher(new UserPrincipal(context));
        using var principals = searcher.FindAll();

        foreach (var principal in principals)
        {
            using (principal)
            {
                if (principal is not UserPrincipal user || user.Sid is null)
                    continue;

                var sid = user.Sid.Value;

                // These SIDs end in the RIDs of built-in accounts (501, 503, 504) that are never
                // offered in the wizard. The leading dash stops a longer RID such as 1501 from
                // matching.
                if (HiddenRids.Any(rid => sid.EndsWith(rid, StringComparison.Ordinal)))
                    continue;

                accounts.Add(new LocalAccount(
                    user.SamAccountName ?? user.Name ?? sid,
                    sid,
                    user.Enabled ?? false,
                    user.PasswordNeverExpires,
                    InRemoteDesktopUsers: remoteDesktopUsers.Contains(sid),
                    IsAdministrator: administrators.Contains(sid)));
            }
        }

        // Only logins that point into a domain are added. Local logins are already listed from the
        // SAM, and duplicates that differ only in case are collapsed to one entry.
        foreach (var login in (domainLogins ?? []).Where(IsDomainLogin).Distinct(StringComparer.OrdinalIgnoreCase))
            accounts.Add(DescribeDomainAccount(login, remoteDesktopUsers, administrators));

        // Local accounts come first (false sorts before true), then accounts are ordered by name,
        // ignoring case.
        return [.. accounts
            .OrderBy(a => a.IsDomain)
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Whether a login account lives in a domain rather than on this machine - `FIRMA\robot` and
    /// `robot@firma.pl` do, `.\robot`, `PC1\robot` and a bare `robot` do not.
    /// </summary>
    public static bool IsDomainLogin(string login)
    {
        var (domain, _) = AccountName.Split(login);

        // A prefix equal to this machine's name, as in PC1\robot, is a local account written in
        // domain form.
        return AccountName.HasDomain(login) &&
               !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The machine's own DNS domain, or `null` when it is not on a domain - the one case in which
    /// a *domain* account cannot be used at all (see <see cref="ResolveDomainAccount"/>).
    /// </summary>
    public static string? ComputerDomain()
    {
        var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

        return string.IsNullOrWhiteSpace(domain) ? null : domain;
    }

    /// <summary>
    /// What a domain login account means on *this* machine - resolved from Windows itself
    /// rather than guessed from the suffix, and confirmed to be a domain account. The string
    /// returned is what is stored, so the service logon and the wizard cannot disagree about
    /// the account.
    /// </summary>
    public static string ResolveDomainAccount(string input)
    {
        if (ComputerDomain() is null)
            throw new InvalidOperationException(
                "Ten komputer nie należy do domeny, więc nie może logować kont domenowych. Dołącz go do domeny albo użyj konta lokalnego.");

        var resolved = AccountName.TryResolve(input.Trim())
            ?? throw new InvalidOperationException(
                   $"Windows nie zna konta „{input}”. Sprawdź nazwę (FIRMA\\login albo login@firma.pl) i czy kontroler domeny jest osiągalny.");

        // TryResolve can map a name to an account of this machine. Such an account must go through
        // the local path, not be stored as a domain login.
        if (!IsDomainLogin(resolved))
            throw new InvalidOperationException(
                $"„{resolved}” to konto lokalne tego komputera - wybierz je z listy i użyj „Użyj zaznaczonego do automatyzacji”.");

        return resolved;
    }

    /// <summary>
    /// The remote desktop and administrator flags of a *domain* account - taken from the
    /// memberships the domain reports (which include nested groups), plus the account's own
    /// SID for an account that is a direct member of the local group.
    /// </summary>
    private static LocalAccount DescribeDomainAccount(string login, HashSet<string> remoteDesktopUsers, HashSet<string> administrators)
    {
        SecurityIdentifier sid;
        try
        {
            sid = (SecurityIdentifier)new NTAccount(login).Translate(typeof(SecurityIdentifier));
        }
        catch (Exception ex) when (ex is SystemException)
        {
            // The SID is empty here. The account still appears in the list, with every flag off
            // and a reason, so a stored login that no longer resolves stays visible.
            return new LocalAccount(login, "", false, false, false, false, true,
                $"nie udało się odczytać konta z domeny ({ex.Message}) - usunięte albo kontroler domeny jest nieosiągalny");
        }

        // The account's own SID is seeded into the set so that a direct member of a local group is
        // found even when the group walk below fails or finds nothing.
        var domainGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { sid.Value };
        var enabled = true;
        var passwordNeverExpires = true;
        string? issue = null;

        try
        {
            var (domain, user) = AccountName.Split(login);

            using var context = new PrincipalContext(ContextType.Domain, domain);
            using var principal = UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid.Value);

            if (principal is not null)
            {
                // The flags keep their hopeful defaults when the domain cannot be asked. The issue
                // text below is what marks the state as unknown.
                enabled = principal.Enabled ?? true;
                passwordNeverExpires = principal.PasswordNeverExpires;

                // GetAuthorizationGroups walks the *whole* membership - groups nested in other
                // groups included.
                foreach (var group in principal.GetAuthorizationGroups())
                {
                    using (group)
                        if (group.Sid is not null)
                            domainGroups.Add(group.Sid.Value);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure to reach the domain only downgrades the row to "state unknown". The
            // account stays listed with the groups gathered so far.
            issue = $"stan konta w domenie nieznany ({ex.Message})";
        }

        return new LocalAccount(login, sid.Value, enabled, passwordNeverExpires,
            InRemoteDesktopUsers: domainGroups.Overlaps(remoteDesktopUsers),
            IsAdministrator: domainGroups.Overlaps(administrators),
            IsDomain: true, Note: issue);
    }

    /// <summary>
    /// The restrictions of a local Windows account name.
    /// </summary>
    public static string? ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Podaj nazwę konta.";

        // Twenty characters is the Windows limit for a local account name (the SAM account name).
        if (name.Length > 20)
            return "Nazwa konta Windows może mieć najwyżej 20 znaków.";

        if (name.IndexOfAny(ForbiddenNameChars) >= 0)
            return "Nazwa konta nie może zawierać spacji ani znaków \" / \\ [ ] : ; | = , + * ? < > @.";

        if (name.EndsWith('.'))
            return "Nazwa konta nie może kończyć się kropką.";

        return null;
    }

    /// <summary>
    /// A domain account login: `DOMAIN\login` or `login@domain.tld` - anything else is a local
    /// account, which the wizard creates rather than accepts.
    /// </summary>
    public static string? ValidateDomainLogin(string login)
    {
        if (string.IsNullOrWhiteSpace(login))
            return "Podaj konto domenowe.";

        // A login without a domain part is turned away here because local accounts are created or
        // chosen from the list, never typed in.
        if (!login.Contains('\\') && !login.Contains('@'))
            return "Podaj konto z domeną: FIRMA\\login albo login@firma.pl. Konto bez domeny to konto lokalne - wybierz je z listy.";

        if (login.Contains(' ') || login.Contains('"'))
            return "Login nie może zawierać spacji ani cudzysłowu.";

        return null;
    }

    public static string? ValidatePassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            return "Podaj hasło.";

        // The service passes the password inside quotes to the RDP client - a quote inside
        // the password would end that quote early.
        if (password.Contains('"'))
            return "Hasło nie może zawierać cudzysłowu (\") - usługa przekazuje je w cudzysłowie do klienta RDP.";

        return null;
    }

    public static void Create(string name, string password)
    {
        using var context = new PrincipalContext(ContextType.Machine);

        // The check is done before Save so the user gets a clear message instead of a low-level
        // directory error.
        if (UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name) is not null)
            throw new InvalidOperationException($"Konto '{name}' już istnieje.");

        var user = new UserPrincipal(context, name, password, true)
        {
            DisplayName = name,
            Description = "Konto robota Evvador Agent",
            PasswordNeverExpires = true,
            UserCannotChangePassword = true
        };

        using (user)
        {
            // The account must be saved before it has a SID, and adding it to the groups needs
            // that SID.
            user.Save();

            // The security SIDs, never names: built-in groups such as "Users" or
            // "Remote Desktop Users" are localised, and a robot account must end up in the
            // same groups on a Polish and an English version of Windows.
            AddToGroup(user.SamAccountName!, user.Sid!.Value, UsersSid);
            AddToGroup(user.SamAccountName!, user.Sid!.Value, RemoteDesktopUsersSid);

            // A machine prepared for robots is for robots - the first logon and its
            // privacy screens would otherwise wait for a human
            // (see QuietFirstLogon below).
            QuietFirstLogon();
        }
    }

    /// <summary>
    /// Whether this machine logs its users on without the first-experiences screens
    /// ("Choose privacy settings for your device", "Optional diagnostic data") - a robot
    /// account must end up at the desktop by itself after every restart.
    /// </summary>
    public static bool IsFirstLogonQuiet
    {
        get
        {
            using var oobe = Registry.LocalMachine.OpenSubKey(OobePolicyKey);
            using var system = Registry.LocalMachine.OpenSubKey(SystemPolicyKey);

            // Both policies must be set. A missing key or a value of another type counts as not
            // quiet.
            return oobe?.GetValue("DisablePrivacyExperience") is 1
                   && system?.GetValue("EnableFirstLogonAnimation") is 0;
        }
    }

    /// <summary>
    /// Sets the machine-wide policies of a first-logon that needs no human: no privacy
    /// questions (which themselves wait for a click), no first-run animation.
    /// </summary>
    public static void QuietFirstLogon()
    {
        using (var oobe = Registry.LocalMachine.CreateSubKey(OobePolicyKey))
            oobe.SetValue("DisablePrivacyExperience", 1, RegistryValueKind.DWord);

        using (var system = Registry.LocalMachine.CreateSubKey(SystemPolicyKey))
            system.SetValue("EnableFirstLogonAnimation", 0, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Prepares an account for robots. Enables the account, gives it the group memberships a
    /// robot account needs and sets the logon policies of an unattended first login
    /// (<see cref="QuietFirstLogon"/>).
    /// </summary>
    public static void Prepare(string name)
    {
        if (IsDomainLogin(name))
        {
            PrepareDomain(name);
            return;
        }

        using var context = new PrincipalContext(ContextType.Machine);
        using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name)
            ?? throw new InvalidOperationException($"Nie ma konta '{name}'.");

        // An account chosen from the list may be disabled, and a disabled account cannot log on.
        user.Enabled = true;

        // The password becomes part of the automation's configuration and must survive
        // routine maintenance - an expiry would otherwise take a robot down weeks later.
        user.PasswordNeverExpires = true;

        user.Save();

        AddToGroup(user.SamAccountName!, user.Sid!.Value, UsersSid);
        AddToGroup(user.SamAccountName!, user.Sid!.Value, RemoteDesktopUsersSid);

        QuietFirstLogon();
    }

    /// <summary>
    /// Prepares a *domain* account: looks up its SID, gives it the local group memberships a
    /// robot account needs and sets the machine up for an unattended first login.
    /// </summary>
    public static void PrepareDomain(string login)
    {
        // Translate throws when the domain cannot resolve the login. That error reaches the
        // caller, and no group is changed before it.
        var sid = ((SecurityIdentifier)new NTAccount(login).Translate(typeof(SecurityIdentifier))).Value;

        AddToGroupBySid(sid, UsersSid);
        AddToGroupBySid(sid, RemoteDesktopUsersSid);

        QuietFirstLogon();
    }

    public static void SetPassword(string name, string password)
    {
        using var context = new PrincipalContext(ContextType.Machine);
        using var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name)
            ?? throw new InvalidOperationException($"Nie ma konta '{name}'.");

        // Through PrincipalContext rather than `net user` - on the command line the password
        // travels in the process's arguments, which other processes can read.
        user.SetPassword(password);
        user.Save();
    }

    /// <summary>
    /// A random password with at least one upper-case letter, lower-case letter, digit and
    /// symbol, without characters that are easily confused with one another.
    /// </summary>
    public static string GeneratePassword(int length = 20)
    {
        // Visually confusable characters are left out of every pool (I, O, l, 0, 1), and so is the
        // double quote, which ValidatePassword rejects because the service passes the password in
        // quotes.
        const string allChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#$%&*+-=?@_";
        string[] requiredSets = ["ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!#$%&*+-=?@_"];

        var chars = new char[length];

        for (var i = 0; i < length; i++)
        {
            // The first four positions take one character from each required set in turn, so every
            // class is present. A length below 4 drops the later classes, and a length of 0 gives
            // an empty string.
            var pool = i < requiredSets.Length ? requiredSets[i] : allChars;
            chars[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        }

        // The shuffle is needed because otherwise the password would always start with an
        // upper-case letter, a lower-case letter, a digit and a symbol, in that order, which makes
        // those positions predictable.
        RandomNumberGenerator.Shuffle(chars.AsSpan());

        return new string(chars);
    }

    private static string GroupName(string groupSid)
    {
        // The group is translated from its SID because ADSI addresses the group by its localised
        // name, for example "Użytkownicy pulpitu zdalnego" on Polish Windows.
        var account = new SecurityIdentifier(groupSid).Translate(typeof(NTAccount)).Value;
        var separator = account.IndexOf('\\');

        // Only the part after the backslash is kept, because Translate returns BUILTIN\Name and
        // the WinNT path wants the bare name.
        return separator < 0 ? account : account.Substring(separator + 1);
    }

    /// <summary>The members of a local group, by SID - read through ADSI rather than by parsing `net localgroup` output.</summary>
    private static HashSet<string> GroupMemberSids(string groupSid)
    {
        var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var group = new DirectoryEntry($"WinNT://{Environment.MachineName}/{GroupName(groupSid)},group");

        // If Invoke returns no enumerable, the result is an empty set, the same as a group with no
        // members.
        if (group.Invoke("Members") is not System.Collections.IEnumerable members)
            return sids;

        foreach (var member in members)
        {
            using var entry = new DirectoryEntry(member);

            // Members without a readable objectSid, such as some orphaned entries, are skipped and
            // not counted as members.
            if (entry.Properties["objectSid"].Value is byte[] raw)
                sids.Add(new SecurityIdentifier(raw, 0).Value);
        }

        return sids;
    }

    private static void AddToGroup(string userName, string userSid, string groupSid)
    {
        // Membership is checked first because Add fails when the account is already a member, so
        // calling Prepare again on a prepared account stays harmless.
        if (GroupMemberSids(groupSid).Contains(userSid))
            return;

        using var group = new DirectoryEntry($"WinNT://{Environment.MachineName}/{GroupName(groupSid)},group");
        // A local account is addressed by name, since it lives in this machine's SAM.
        group.Invoke("Add", $"WinNT://{Environment.MachineName}/{userName},user");
    }

    /// <summary>
    /// Adds a domain account to a local group. The ADSI member is addressed by SID - the
    /// directory entry of a *domain* account cannot be opened as `WinNT://MACHINE/name`, it is
    /// not in this machine's SAM.
    /// </summary>
    private static void AddToGroupBySid(string userSid, string groupSid)
    {
        if (GroupMemberSids(groupSid).Contains(userSid))
            return;

        using var group = new DirectoryEntry($"WinNT://{Environment.MachineName}/{GroupName(groupSid)},group");
        group.Invoke("Add", $"WinNT://{userSid}");
    }

    private static readonly char[] ForbiddenNameChars = " \"/\\[]:;|=,+*?<>@".ToCharArray();

    /// <summary>
    /// Proves that a username/password pair really logs on to this machine - through the same
    /// Win32 LogonUser call Windows logs users on with, rather than by guessing from group
    /// memberships.
    /// </summary>
    /// <remarks>
    /// Returns `null` when the password is right - also when the local policy refuses this kind
    /// of logon - otherwise the reason.
    /// </remarks>
    public static string? CheckPassword(string name, string password)
    {
        var (user, domain) = AccountName.ForLogonUser(name);

        // A network logon is used because it only checks the credentials. It gives no interactive
        // session and shows no profile or first-logon screens.
        if (LogonUser(user, domain, password, LogonNetwork, 0 /* LOGON32_PROVIDER_DEFAULT */, out var token))
        {
            // The token is only proof of success. It is closed at once so the handle does not
            // leak.
            CloseHandle(token);
            return null;
        }

        // This has to be read straight after LogonUser. SetLastError on the import keeps the code,
        // but any later interop call could overwrite it.
        var error = Marshal.GetLastWin32Error();

        return error switch
        {
            // See the comment on ErrorLogonTypeNotGranted.
            ErrorLogonTypeNotGranted => null,
            1326 => "Złe hasło (albo nie ma takiego konta).",
            1327 => "Konto ma ograniczenia logowania (np. puste hasło jest zabronione).",
            1330 => "Hasło wygasło.",
            1311 => "Nie ma kontrolera domeny, który mógłby sprawdzić hasło.",
            1331 => "Konto jest wyłączone.",
            1909 => "Konto jest zablokowane po zbyt wielu nieudanych próbach.",
            _ => new Win32Exception(error).Message
        };
    }
}
