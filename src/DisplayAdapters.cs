using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalleVio.Win;

/// <summary>Which graphics adapter drives a display (Desktop Duplication can't cross adapters).</summary>
internal static class DisplayAdapters
{
    public static bool IsOnDifferentAdapterThanPrimary(Screen screen, out string adapter, out string primaryAdapter)
    {
        adapter = AdapterOf(screen.DeviceName) ?? "";
        primaryAdapter = Screen.PrimaryScreen is { } primary ? AdapterOf(primary.DeviceName) ?? "" : "";
        return adapter.Length > 0 && primaryAdapter.Length > 0 && adapter != primaryAdapter;
    }

    private static string? AdapterOf(string deviceName)
    {
        var device = new DisplayDevice { Size = Marshal.SizeOf(typeof(DisplayDevice)) };
        for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            if (device.DeviceName == deviceName) return device.DeviceString;
        return null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);
}
