/*
 * Reference-counts requests to keep Windows from sleeping: the first Acquire sets the
 * system-required flag continuously, and the last matching Release clears it.
 */
using System.Runtime.InteropServices;

namespace ObtaRix.Desktop;

internal static class KeepAwake {
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private static int holders;

    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);

    internal static void Acquire() {
        if (holders++ == 0) SetThreadExecutionState(EsContinuous | EsSystemRequired);
    }

    internal static void Release() {
        // Extra releases are ignored, so the count never goes negative.
        if (holders == 0) return;
        if (--holders == 0) SetThreadExecutionState(EsContinuous);
    }
}
