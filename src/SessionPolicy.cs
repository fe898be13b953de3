/*
 * Decides whether the launcher may set its own session execution policy. It allows this only when
 * the PSExecutionPolicyPreference environment variable and the ExecutionPolicy values under the
 * current-user and local-machine Microsoft.PowerShell ShellIds keys are all unset or Undefined.
 */
using System;
using Microsoft.Win32;

namespace PrimeBooster
{
    static class SessionPolicy
    {
        // «Undefined» — штатное отсутствие постоянной политики, а не отказ.
        internal static bool IsUndefined(string value)
        {
            // Null, blank, or Undefined in any letter case with surrounding spaces all count as
            // unset.
            return string.IsNullOrWhiteSpace(value) ||
                string.Equals(value.Trim(), "Undefined", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool UseLocalScriptPolicy(string process, string user, string machine)
        {
            return IsUndefined(process) && IsUndefined(user) && IsUndefined(machine);
        }

        internal static bool UseLocalScriptPolicy()
        {
            try
            {
                using (RegistryKey currentUser=Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"))
                using (RegistryKey localMachine=Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell"))
                {
                    // A missing key or a non-string value reads as null and counts as unset, while
                    // any exception yields false and leaves the session policy untouched. For
                    // example, a machine value of Restricted makes this return false.
                    return UseLocalScriptPolicy(
                        Environment.GetEnvironmentVariable("PSExecutionPolicyPreference"),
                        currentUser==null ? null : currentUser.GetValue("ExecutionPolicy") as string,
                        localMachine==null ? null : localMachine.GetValue("ExecutionPolicy") as string);
                }
            }
            catch { return false; }
        }
    }
}
