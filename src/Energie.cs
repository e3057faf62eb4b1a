/*
 * Keeps the system from sleeping by setting or clearing the system-required execution state
 * through SetThreadExecutionState. If the function or library is missing, the call is skipped
 * silently.
 */
using System;
using System.Runtime.InteropServices;

// Wach bleiben, solange ein Mithören läuft.
public static class Energie
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static void Wach(bool an)
    {
        try
        {
            // ES_CONTINUOUS alone clears the earlier requirement.
            SetThreadExecutionState(an ? EsContinuous | EsSystemRequired : EsContinuous);
        }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
    }
}
