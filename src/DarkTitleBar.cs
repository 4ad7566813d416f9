using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Telsavia.App;

public static class DarkTitleBar
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE is 20 from Windows 10 20H1 on, 19 on the builds before.
    private static readonly int[] Attributes = { 20, 19 };

    /// <summary>Asks DWM for a dark title bar; Windows that do not know the attribute keep theirs.</summary>
    public static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        int on = 1;
        try
        {
            foreach (var attribute in Attributes)
                if (DwmSetWindowAttribute(handle, attribute, ref on, sizeof(int)) == 0) return;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
