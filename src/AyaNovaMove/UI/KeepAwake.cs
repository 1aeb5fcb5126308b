using System;
using System.Runtime.InteropServices;

namespace AyaNovaMove.UI
{
    /// <summary>
    /// Keeps Windows from going to sleep while the records move. Where the Windows call isn't
    /// there (under Mono elsewhere) it does nothing.
    /// </summary>
    internal static class KeepAwake
    {
        const uint Continuous = 0x80000000;
        const uint SystemRequired = 0x00000001;

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint flags);

        public static void On()
        {
            Set(Continuous | SystemRequired);
        }

        /// <summary>Lets the computer sleep again; call it on the thread that called On.</summary>
        public static void Off()
        {
            Set(Continuous);
        }

        static void Set(uint flags)
        {
            try { SetThreadExecutionState(flags); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}
