/*
 * Converts logical sizes to physical pixels using the primary monitor's effective DPI, read
 * through native Windows calls. ConvertLogicalToPixels queries the DPI on every call, so there is
 * no cached value.
 */
using System;
using System.Runtime.InteropServices;

public static class DpiHelper
{
    [DllImport("User32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hMonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY);

    private enum MonitorDpiType
    {
        MDT_EFFECTIVE_DPI = 0,
        MDT_ANGULAR_DPI = 1,
        MDT_RAW_DPI = 2,
        MDT_DEFAULT = MDT_EFFECTIVE_DPI
    }

    /// <summary>
    /// Makes MonitorFromWindow fall back to the primary monitor, because a null window handle
    /// matches no window.
    /// </summary>
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    private static (uint dpiX, uint dpiY) GetPrimaryMonitorDpi()
    {
        var monitor = MonitorFromWindow(IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
        if (monitor == IntPtr.Zero)
            throw new InvalidOperationException("Can't get primary monitor dpi");

        GetDpiForMonitor(monitor, MonitorDpiType.MDT_EFFECTIVE_DPI, out var dpiX, out var dpiY);
        return (dpiX, dpiY);
    }

    public static (double width, double height) ConvertLogicalToPixels(double logicalWidth, double logicalHeight)
    {
        var (dpiX, dpiY) = GetPrimaryMonitorDpi();

        // 96 DPI is the unscaled baseline, so at 144 DPI a logical width of 100 becomes 150
        // pixels.
        var width = logicalWidth * dpiX / 96.0;
        var height = logicalHeight * dpiY / 96.0;

        return (width, height);
    }
}
