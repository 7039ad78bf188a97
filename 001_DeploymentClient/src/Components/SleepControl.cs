/*
 * Wraps the Win32 SetThreadExecutionState call so the caller can keep the machine awake during
 * work and later release that request, logging each change and any exception instead of throwing.
 */
namespace Deployment_Client.Components
{
    using System;
    using System.Runtime.InteropServices;
    class SleepControl
    {
        #region STATICS
        /// <summary>
        /// The return value (the previous state, or zero on failure) is ignored by both callers.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);
        [FlagsAttribute]
        private enum ExecutionState : uint
        {
            EsAwaymodeRequired = 0x00000040,
            EsContinuous = 0x80000000,
            EsDisplayRequired = 0x00000002,
            EsSystemRequired = 0x00000001,
        }
        #endregion
        internal static void PreventSleep()
        {
            try
            {
                Log.Write("Preventing sleep.");
                // Continuous keeps the system-required flag in force for this thread until the
                // next continuous call; the display may still turn off.
                SetThreadExecutionState(ExecutionState.EsContinuous | ExecutionState.EsSystemRequired);
            }
            catch (Exception ex)
            {
                Log.Write("PreventSleep: " + ex.Message);
            }
        }
        internal static void AllowSleep()
        {
            try
            {
                Log.Write("Allowing sleep.");
                // Continuous alone clears the earlier system-required flag, which only takes
                // effect on the thread that called PreventSleep.
                SetThreadExecutionState(ExecutionState.EsContinuous);
            }
            catch (Exception ex)
            {
                Log.Write("AllowSleep: " + ex.Message);
            }
        }
    }
}
