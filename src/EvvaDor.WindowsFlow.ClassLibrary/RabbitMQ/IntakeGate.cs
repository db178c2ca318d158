using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvaDor.WindowsFlow.ClassLibrary.RabbitMQ
{
    /// <summary>
    /// Whether another task may be taken from RabbitMQ now, and whether a task taken a moment ago may stand at all.
    ///
    /// While every slot is busy or no RDS licence is free, an offering waits on the broker rather than on this machine.
    /// </summary>
    public static class IntakeGate
    {
        /// <summary>
        /// The reason to leave the task on the broker instead of taking it on, or null when it may be taken on.
        /// </summary>
        public static string? ReasonNotToPull(int tasksInFlight, int capacity, int activeRdpSessions, int rdsLicences)
        {
            // A capacity of 0 or less means no task is ever pulled.
            if (tasksInFlight >= capacity)
            {
                return $"all {capacity} slot(s) busy";
            }

            // Another RDP session on this PC would push out the session a running robot works in, so a task lands beside another only when a licence is still free.
            if (activeRdpSessions >= rdsLicences)
            {
                return $"no free RDS licence ({activeRdpSessions}/{rdsLicences} in use)";
            }

            return null;
        }

        /// <summary>
        /// The reason to hand a task already taken back, or null when it may run: its robot account is already running a task on this machine or already has a
        /// session.
        /// </summary>
        public static string? ReasonToReturn(string? robotLogin, IEnumerable<string> loginsInFlight, bool loginHasSession)
        {
            // A null login matches nothing in the list, so it is only returned when it has a
            // session.
            if (loginsInFlight.Contains(robotLogin, StringComparer.OrdinalIgnoreCase))
            {
                return $"robot user '{robotLogin}' is already running a task on this machine";
            }

            // Opening a session under the account a running robot uses would end its session, so a task of the same account waits until that one is finished.
            if (loginHasSession)
            {
                return $"robot user '{robotLogin}' already has an RDP session";
            }

            return null;
        }
    }
}
