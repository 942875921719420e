using System;
using Cafeina.Native;

namespace Cafeina.Services;

/// <summary>Locks the Windows session, as Win+L would.</summary>
internal static class SecurityLockService
{
    /// <summary>
    /// Returns true when the lock request succeeded. False when it failed or user32 is not there
    /// at all (e.g. on Linux without the stand-in library).
    /// </summary>
    public static bool Lock()
    {
        try
        {
            return User32.LockWorkStation();
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }
}
