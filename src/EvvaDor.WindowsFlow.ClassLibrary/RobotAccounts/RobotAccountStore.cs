using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts
{
    /// <summary>
    /// The passwords of the robot accounts one RDS server can run robots under.
    ///
    /// Stored under ProgramData, protected with DPAPI in its LocalMachine scope so that it can be read from any session on the machine,
    /// and restricted to the machine's own account and the administrators. The entropy below separates this file from anything else DPAPI protects on the machine.
    /// </summary>
    public sealed class RobotAccountStore
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _passwords;

        private RobotAccountStore(string path, Dictionary<string, string> passwords)
        {
            _path = path;
            _passwords = passwords;
        }

        /// <summary>The logins that have a password stored, sorted case-insensitively.</summary>
        public IReadOnlyList<string> Logins => _passwords.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Whether no password is stored - the whole server then runs robots under the login and password the task brings.</summary>
        public bool IsEmpty => _passwords.Count == 0;

        /// <summary>
        /// A missing file gives an empty store, which callers treat as "use the task's own
        /// credentials".
        /// </summary>
        public static RobotAccountStore Load(string path = null)
        {
            path ??= DefaultPath;

            // Case-insensitive keys, so logins differing only in case share one entry and the
            // later one wins on load.
            var passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (File.Exists(path))
            {
                // LocalMachine scope plus the same entropy is needed to read what Save wrote; the
                // wrong entropy or a different machine makes Unprotect throw.
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.LocalMachine);
                var stored = JsonSerializer.Deserialize<Dictionary<string, string>>(plain);

                if (stored is not null)
                {
                    foreach (var (login, password) in stored)
                    {
                        passwords[login] = password;
                    }
                }
            }

            return new RobotAccountStore(path, passwords);
        }

        public bool Contains(string login) => _passwords.ContainsKey(login);

        public string? GetPassword(string login)
            => _passwords.TryGetValue(login, out var password) ? password : null;

        /// <summary>
        /// Changes stay in memory until Save is called.
        /// </summary>
        public void SetPassword(string login, string password) => _passwords[login] = password;

        public void Remove(string login) => _passwords.Remove(login);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            var protectedBytes = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(_passwords),
                Entropy,
                DataProtectionScope.LocalMachine);

            // Written away first and swapped in, so the program never reads a half-written file.
            var stagingPath = _path + ".tmp";
            File.WriteAllBytes(stagingPath, protectedBytes);
            // The access rules are set before the move, so the file is never visible under its
            // final name with the inherited, wider rules.
            RestrictToSystemAndAdministrators(stagingPath);
            // Replacing with overwrite means readers see either the old file or the new one, never
            // a mix.
            File.Move(stagingPath, _path, overwrite: true);
        }

        /// <summary>
        /// The file holds account passwords, so only the machine's own account and the administrators may read it - fixed at the moment it is written.
        /// </summary>
        private static void RestrictToSystemAndAdministrators(string path)
        {
            var security = new FileSecurity();

            // Drops the inherited rules, which would otherwise let other accounts read the file.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                // Only LocalSystem and Administrators are granted access; every other account, the
                // one running this code included, is denied unless it is in one of them.
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            }

            new FileInfo(path).SetAccessControl(security);
        }

        public static string DefaultPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EvvaDor",
            "WindowsFlow",
            "robot-accounts.dat");

        /// <summary>
        /// Changing this text makes every stored file unreadable, since Unprotect needs the same
        /// entropy.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaDor.WindowsFlow.RobotAccounts.v1");
    }
}
