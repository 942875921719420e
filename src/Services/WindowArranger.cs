using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Cafeina.Models;
using Cafeina.Native;

namespace Cafeina.Services;

/// <summary>A visible top-level window of another app, with the name of the process that owns it.</summary>
internal sealed record AppWindow(IntPtr Handle, string ProcessName, string Title);

/// <summary>
/// The Windows tab's window arranging: lists other apps' windows, puts them on the left or right
/// half of their monitor's work area, or maximises them.
/// </summary>
internal static class WindowArranger
{
    /// <summary>
    /// Returns the visible top-level windows with a non-empty title, in Z order, that belong to
    /// processes other than this one. Windows whose process cannot be resolved are left out.
    /// </summary>
    public static List<AppWindow> ListAppWindows()
    {
        int ownPid;
        using (var self = Process.GetCurrentProcess())
        {
            ownPid = self.Id;
        }

        var windows = new List<AppWindow>();
        // One lookup per process, since an app often owns several windows. Null marks a process
        // that could not be resolved.
        var names = new Dictionary<uint, string?>();
        User32.EnumWindowsProc callback = (hWnd, _) =>
        {
            // An exception must not cross back into native code, so a window that fails to
            // describe is just skipped.
            try
            {
                var window = Describe(hWnd, ownPid, names);
                if (window != null)
                {
                    windows.Add(window);
                }
            }
            catch (Exception)
            {
            }
            return true;
        };
        User32.EnumWindows(callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return windows;
    }

    /// <summary>
    /// Moves each listed window whose process has a rule onto that rule's half of the work area,
    /// restoring it first when minimised or maximised. Returns how many windows were moved.
    /// </summary>
    public static int Arrange(IEnumerable<WindowRule> rules)
    {
        var ruleList = rules.ToList();
        var moved = 0;
        foreach (var window in ListAppWindows())
        {
            var rule = FindRule(ruleList, window.ProcessName);
            if (rule != null && PlaceOnHalf(window.Handle, rule.Side))
            {
                moved++;
            }
        }
        return moved;
    }

    /// <summary>Maximises every listed window and returns how many there were.</summary>
    public static int MaximizeAll()
    {
        var count = 0;
        foreach (var window in ListAppWindows())
        {
            // ShowWindow returns the previous visibility, not success, so every call counts.
            User32.ShowWindow(window.Handle, User32.SW_MAXIMIZE);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The left or right half of a work area. The left half gets half the width rounded down and
    /// the right half the rest, so an odd width leaves no gap.
    /// </summary>
    internal static Rectangle HalfOf(Rectangle workArea, WindowSide side)
    {
        var leftWidth = workArea.Width / 2;
        return side == WindowSide.Left
            ? new Rectangle(workArea.X, workArea.Y, leftWidth, workArea.Height)
            : new Rectangle(workArea.X + leftWidth, workArea.Y, workArea.Width - leftWidth, workArea.Height);
    }

    /// <summary>The first rule for a process, comparing names ignoring case; null when there is none.</summary>
    internal static WindowRule? FindRule(IEnumerable<WindowRule> rules, string processName)
        => rules.FirstOrDefault(r => string.Equals(r.Process, processName, StringComparison.OrdinalIgnoreCase));

    private static AppWindow? Describe(IntPtr hWnd, int ownPid, Dictionary<uint, string?> names)
    {
        if (!User32.IsWindowVisible(hWnd))
        {
            return null;
        }
        var length = User32.GetWindowTextLengthW(hWnd);
        if (length <= 0)
        {
            return null;
        }
        var text = new StringBuilder(length + 1);
        User32.GetWindowTextW(hWnd, text, text.Capacity);
        var title = text.ToString();
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }

        User32.GetWindowThreadProcessId(hWnd, out var pid);
        if (pid == 0 || pid == ownPid)
        {
            return null;
        }
        if (!names.TryGetValue(pid, out var processName))
        {
            processName = ProcessNameOf(pid);
            names[pid] = processName;
        }
        return processName == null ? null : new AppWindow(hWnd, processName, title);
    }

    private static string? ProcessNameOf(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The process has exited or cannot be inspected.
            return null;
        }
    }

    private static bool PlaceOnHalf(IntPtr hWnd, WindowSide side)
    {
        if (User32.IsIconic(hWnd) || User32.IsZoomed(hWnd))
        {
            User32.ShowWindow(hWnd, User32.SW_RESTORE);
        }

        var monitor = User32.MonitorFromWindow(hWnd, User32.MONITOR_DEFAULTTONEAREST);
        var info = new User32.MONITORINFO { cbSize = Marshal.SizeOf(typeof(User32.MONITORINFO)) };
        if (monitor == IntPtr.Zero || !User32.GetMonitorInfoW(monitor, ref info))
        {
            return false;
        }

        var work = Rectangle.FromLTRB(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);
        var half = HalfOf(work, side);
        return User32.MoveWindow(hWnd, half.X, half.Y, half.Width, half.Height, true);
    }
}
