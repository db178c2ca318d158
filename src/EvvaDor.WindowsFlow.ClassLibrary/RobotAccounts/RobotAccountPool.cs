using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using EvvaDor.WindowsFlow.ClassLibrary.AMQ.Model;
using EvvaDor.WindowsFlow.ClassLibrary.Processes.Model;

namespace EvvaDor.WindowsFlow.ClassLibrary.RobotAccounts
{
    /// <summary>
    /// Picks the robot account one scenario runs under.
    ///
    /// Several tasks can reach here for their next account at the same moment, and two of them must never be handed the same account - one's session
    /// would take the other's.
    ///
    /// So choosing an account is serialised in this process, and a free account is one that neither runs nor is about to run a task on this machine.
    /// </summary>
    public static class RobotAccountPool
    {
        private static readonly object AssignLock = new object();

        /// <summary>
        /// Decides the account this scenario runs under and updates the task file. Returns false when no account in the pool is free: the task stays in the
        /// queue and is taken again later, when one of the running tasks has finished.
        /// </summary>
        public static bool TryAssign(TaskObject taskObject, ILogger logger, string logPath)
        {
            // A task without RDP credentials needs no robot account, so it is always allowed to
            // run.
            if (taskObject.Credentials?.Rdp == null)
            {
                return true;
            }

            var rdp = taskObject.Credentials.Rdp;

            // Loading the pool, reading other tasks' reservations and saving this task's choice
            // all happen under one lock; split apart, two handlers could both see the same account
            // as free.
            lock (AssignLock)
            {
                // Read again on every call, so passwords changed in the configurator apply to the
                // next task without a restart.
                var pool = RobotAccountStore.Load();

                if (pool.IsEmpty)
                {
                    // No accounts are stored: keep the old behaviour - the login and password the task brought - and say so.
                    LoggingUtils.Log(logPath, "No robot account passwords stored in Windows Flow - using the login and password sent in the task.", logger, LogLevel.Information);
                    return true;
                }

                // Only an account this pool chose earlier is kept; a login the task brought itself
                // is replaced by a pool account.
                if (rdp.AssignedByWindowsFlow && !string.IsNullOrEmpty(rdp.Login))
                {
                    // The task file keeps the login encrypted, so it is decrypted before being
                    // compared with the pool.
                    var assigned = CryptoUtils.Decypher(rdp.Login);

                    // The task file can be read again for a task that already has an account; the account chosen the first time is kept.
                    if (pool.Contains(assigned))
                    {
                        LoggingUtils.Log(logPath, $"Task {taskObject.ProcessId} keeps robot account '{assigned}' assigned earlier.", logger, LogLevel.Information);
                        return true;
                    }

                    // The account left the list while the task was queued - choose afresh.
                    LoggingUtils.Log(logPath, $"Robot account '{assigned}' assigned earlier is no longer configured - choosing again.", logger, LogLevel.Warning);
                }

                // This task's own file is skipped, otherwise a task reading its own file again
                // would find its own account reserved.
                var reserved = ReservedByOtherTasks(taskObject.ProcessId);
                var login = ChooseFree(pool.Logins, HasSession, reserved);
                if (login == null)
                {
                    // The pool's logins are logged but never its passwords.
                    LoggingUtils.Log(logPath, $"No free robot account for task {taskObject.ProcessId} (pool: {string.Join(", ", pool.Logins)}; busy or reserved) - the task waits in the queue.", logger, LogLevel.Warning);

                    // Back to the empty state, so the credentials shown on the task are never a stale account's.
                    rdp.Login = string.Empty;
                    rdp.Password = string.Empty;
                    rdp.AssignedByWindowsFlow = false;
                    // Saved so a later read of the task file finds the cleared state and not the
                    // earlier account.
                    Utils.SaveToJson(taskObject, Utils.TempTaskObjectPath(taskObject.ProcessId));

                    return false;
                }

                // Only the login is written; the password stays empty and is looked up from the
                // store by ResolvePassword when the session opens.
                rdp.Login = CryptoUtils.Cypher(login);
                rdp.Password = string.Empty;
                rdp.AssignedByWindowsFlow = true;
                Utils.SaveToJson(taskObject, Utils.TempTaskObjectPath(taskObject.ProcessId));

                LoggingUtils.Log(logPath, $"Task {taskObject.ProcessId} assigned to robot account '{login}'.", logger, LogLevel.Information);
                return true;
            }
        }

        /// <summary>Whether an account in the pool is free now. An empty pool counts as free, since the task's own credentials are used then.</summary>
        public static bool HasFreeAccount(out int poolSize)
        {
            // Takes the same lock as TryAssign, so the answer agrees with what an assignment
            // running at that moment sees.
            lock (AssignLock)
            {
                var pool = RobotAccountStore.Load();
                poolSize = pool.Logins.Count;

                if (pool.IsEmpty)
                {
                    // No passwords to choose between, so nothing to decide - the old single-account behaviour applies and waiting cannot help.
                    return true;
                }

                // An empty process id matches no task, so every unfinished assigned task counts as
                // reserved.
                return ChooseFree(pool.Logins, HasSession, ReservedByOtherTasks(string.Empty)) != null;
            }
        }

        /// <remarks>
        /// The first login in the pool that is neither reserved by another task nor has a session on this machine.
        /// </remarks>
        public static string? ChooseFree(IEnumerable<string> pool, Func<string, bool> hasSession, ISet<string> reserved)
            => pool.FirstOrDefault(login => !reserved.Contains(login) && !hasSession(login));

        /// <summary>
        /// The password the session opens with: the pool's password for the login when one is stored, otherwise the password the task itself carried.
        /// An account assigned from the pool without a stored password cannot be opened.
        /// </summary>
        public static string ResolvePassword(RDP rdp)
        {
            // rdp.Login is always stored encrypted, whether the task brought it or the pool
            // assigned it.
            var login = CryptoUtils.Decypher(rdp.Login);

            // A stored password wins even over one the task carried for the same login.
            var configured = RobotAccountStore.Load().GetPassword(login);
            if (configured != null)
            {
                return configured;
            }

            // A pool assignment never carries a password of its own, so with none stored there is
            // nothing to open with.
            if (rdp.AssignedByWindowsFlow || string.IsNullOrEmpty(rdp.Password))
            {
                throw new InvalidOperationException($"No password stored for robot account '{login}'. Set it in the configurator (Robot accounts tab).");
            }

            return CryptoUtils.Decypher(rdp.Password);
        }

        /// <summary>
        /// Accounts other unfinished tasks on this machine were assigned. Reading them under the pool lock is what keeps two handlers from taking the same
        /// account.
        /// </summary>
        private static HashSet<string> ReservedByOtherTasks(string processId)
        {
            // Case-insensitive, matching the store's comparer, so "Robot1" and "robot1" count as
            // the same account.
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in Utils.GetTempTaskObjects())
            {
                try
                {
                    var other = Utils.LoadFromJson<TaskObject>(file);
                    var login = other.Credentials?.Rdp;

                    // Accounts the task supplied itself are not reserved here; only pool
                    // assignments are counted.
                    if (other.ProcessId == processId || login is null || !login.AssignedByWindowsFlow || string.IsNullOrEmpty(login.Login))
                    {
                        continue;
                    }

                    var account = CryptoUtils.Decypher(login.Login);

                    // A task keeps its account until its own progress record says it is completed or failed.
                    if (!IsFinished(Utils.RobotPath(other), other.ProcessId))
                    {
                        reserved.Add(account);
                    }
                }
                catch
                {
                    // One unreadable file does not decide the choice: the other tasks still reserve theirs.
                }
            }

            return reserved;
        }

        /// <remarks>
        /// The task's own record of its progress: finished once its overall state is completed or failed.
        /// </remarks>
        private static bool IsFinished(string robotPath, string processId)
        {
            var progressPath = Path.Combine(robotPath, "status_" + processId + ".json");
            // A task that has not written its progress yet has not started, but it still holds its
            // account.
            if (!File.Exists(progressPath))
            {
                return false;
            }

            // A record that cannot be read (one being written, say) keeps the account as well.
            try
            {
                var state = Utils.LoadFromJson<ProcessProgress>(progressPath).OverallStatus.State;
                return state == EvvaDorTaskState.Completed || state == EvvaDorTaskState.Failed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <remarks>
        /// Whether the account already has a session on this machine.
        /// </remarks>
        public static bool HasSession(string login)
            => WindowsSessions.SessionIdsOf(WindowsSessions.Enumerate(), login).Count > 0;
    }
}
