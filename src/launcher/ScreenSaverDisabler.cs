/*
 * Keeps the display and system awake through the Win32 SetThreadExecutionState call, then restores
 * the state it replaced. PreventScreensaver(true) stores the previous state in a static field, and
 * PreventScreensaver(false) writes that stored state back, so the calls go in that order.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace launcher
{
    class ScreenSaverDisabler
    {
        private static EXECUTION_STATE mPreviousExecutionState;

        [FlagsAttribute]
        public enum EXECUTION_STATE : uint
        {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(
            EXECUTION_STATE esFlags);

    
        public static void PreventScreensaver(bool value)
        {
            JaldeNia.Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), value);
            if (value)
            {
                mPreviousExecutionState = SetThreadExecutionState(
                   EXECUTION_STATE.ES_CONTINUOUS
                 | EXECUTION_STATE.ES_DISPLAY_REQUIRED
                 | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
                // The API returns zero on failure, so a zero result is logged as an error and also
                // stops the later restore.
                if (mPreviousExecutionState == 0)
                {
                    JaldeNia.Logger.Error("Call to SetThreadExecutionState failed.");
                }
                return;
            }

            // Without a stored nonzero state, nothing is restored and only a debug message is
            // logged.
            if (mPreviousExecutionState != 0)
            {
                SetThreadExecutionState(mPreviousExecutionState);
                return;
            }

            JaldeNia.Logger.Debug("Sleep mode hasn't disabled");

        }
    }
}
