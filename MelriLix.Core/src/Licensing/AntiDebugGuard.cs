using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Détection d'attachement de débogueur — deux couches complémentaires :
    /// 1) <c>Debugger.IsAttached</c> (debugger managé : VS, ReSharper, dotPeek…)
    /// 2) <c>IsDebuggerPresent</c> et <c>CheckRemoteDebuggerPresent</c> (debugger natif : x64dbg, WinDbg, IDA…)
    /// Utilisé pour bloquer les opérations licence, déverrouillage et fonctionnalités premium.
    /// </summary>
    internal static class AntiDebugGuard
    {
        // ── P/Invoke Win32 ──────────────────────────────────────────────

        [DllImport("kernel32.dll")]
        private static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        // ── API publique ─────────────────────────────────────────────────

        /// <summary>
        /// Retourne <c>true</c> si un débogueur managé ou natif est attaché.
        /// Doit retourner false en production ; si debugger détecté, bloquer l'opération.
        /// </summary>
        public static bool IsDebuggerAttached()
        {
            // 1) Debugger managé (classique .NET)
            if (Debugger.IsAttached)
                return true;

            // 2) P/Invoke Win32
            try
            {
                // a) Debugger local attaché à ce processus (x64dbg, WinDbg local, IDA…)
                if (IsDebuggerPresent())
                    return true;

                // b) Debugger distant sur ce processus
                bool isRemoteDebuggerPresent = false;
                // Disposing the Process object releases only the managed wrapper. The handle
                // belongs to the current process and stays valid while CheckRemoteDebuggerPresent
                // is running.
                using (var currentProcess = Process.GetCurrentProcess())
                {
                    IntPtr hProcess = currentProcess.Handle;
                    // The return value is ignored. If the call fails, the flag keeps its initial
                    // false and no debugger is reported.
                    CheckRemoteDebuggerPresent(hProcess, ref isRemoteDebuggerPresent);
                }

                if (isRemoteDebuggerPresent)
                    return true;
            }
            catch
            {
                // Si l'appel P/Invoke lui-même est intercepté (hook), on ne bloque pas
                // mais on laisse traverser pour ne pas bloquer les utilisateurs légitimes.
            }

            // This is reached both when nothing is detected and when a Win32 call throws. A failed
            // check never blocks the user.
            return false;
        }

        /// <summary>
        /// Affirme l'absence de débogueur avant une opération sensible.
        /// Loggue un avertissement et retourne <c>false</c> si détecté.
        /// </summary>
        public static bool EnsureClean(ILogger logger)
        {
            // The logger is optional. With a null logger the detection still returns false, but
            // nothing is written to the log.
            if (IsDebuggerAttached())
            {
                if (logger != null)
                    logger.Warning("Debugger détecté — opération sensible bloquée");
                return false;
            }

            return true;
        }
    }
}
