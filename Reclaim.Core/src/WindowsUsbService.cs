/*
 * Lists the present USB device nodes through SetupAPI and CfgMgr32 (instance ID, friendly name or
 * description, driver service, node status and problem code) and hands them to
 * SamsungUsbCheck.FromDevices. It only reads device properties. Compiled on every system, called
 * only on Windows.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Reclaim.Core;

public static class WindowsUsbService
{
    /// <summary>
    /// DigcfPresent limits the set to devices attached now, and DigcfAllClasses drops the
    /// setup-class filter, so every present node under the "USB" enumerator is returned.
    /// </summary>
    private const uint DigcfPresent = 0x2, DigcfAllClasses = 0x4;
    private const uint SpdrpDeviceDesc = 0x0, SpdrpService = 0x4, SpdrpFriendlyName = 0xC;

    /// <summary>
    /// The listing blocks on native calls, so it runs on the thread pool; a token already cancelled
    /// stops the task before any device is read.
    /// </summary>
    public static Task<SamsungUsbCheck> CheckSamsungAsync(CancellationToken ct) =>
        Task.Run(() => SamsungUsbCheck.FromDevices(ListUsbDevices(ct)), ct);

    private static List<UsbDeviceSnapshot> ListUsbDevices(CancellationToken ct)
    {
        // Failure comes back as the invalid handle value -1 rather than zero, which is why the
        // check compares against -1.
        var set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DigcfPresent | DigcfAllClasses);
        if (set == new IntPtr(-1)) throw new IOException("Windows did not return its USB device list.");
        try
        {
            var devices = new List<UsbDeviceSnapshot>();
            // SetupAPI requires cbSize to hold the struct's own size before the first call, or
            // each call fails.
            var info = new SpDevinfoData { cbSize = (uint)Marshal.SizeOf<SpDevinfoData>() };
            // The loop ends when SetupDiEnumDeviceInfo returns false, which is how the end of the
            // set is signalled.
            for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
            {
                // A cancel throws between nodes, and the finally below still frees the device
                // list.
                ct.ThrowIfCancellationRequested();
                var id = new StringBuilder(512);
                // A node whose ID can't be read into 512 characters is skipped instead of being
                // listed without an ID.
                if (!SetupDiGetDeviceInstanceId(set, ref info, id, id.Capacity, out _)) continue;
                // A node whose status can't be read keeps zero flags and no problem code.
                if (CM_Get_DevNode_Status(out uint status, out uint problem, info.DevInst, 0) != 0) status = problem = 0;
                var name = Property(set, ref info, SpdrpFriendlyName);
                devices.Add(new UsbDeviceSnapshot(id.ToString(), name.Length > 0 ? name : Property(set, ref info, SpdrpDeviceDesc),
                    Property(set, ref info, SpdrpService), status, problem));
            }
            return devices;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>A string registry property of the node, or "" when it has none.</summary>
    private static string Property(IntPtr set, ref SpDevinfoData info, uint property)
    {
        var buffer = new byte[1024];
        // Returns "" whenever the call fails, such as for a property the node lacks or a value
        // larger than 1024 bytes.
        if (!SetupDiGetDeviceRegistryProperty(set, ref info, property, out _, buffer, (uint)buffer.Length, out uint size)) return "";
        // size counts bytes, and the clamp keeps decoding inside the buffer; for example "ABC"
        // plus its terminator gives 8 bytes, 4 UTF-16 characters, then "ABC" after the trim.
        return Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length)).TrimEnd('\0');
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData
    {
        public uint cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        /// <summary>
        /// As an IntPtr this field takes the pointer width, so the struct size matches the native
        /// layout in both 32-bit and 64-bit processes.
        /// </summary>
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr parent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref SpDevinfoData info);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref SpDevinfoData info, StringBuilder id, int size, out int required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr set, ref SpDevinfoData info, uint property,
        out uint type, byte[] buffer, uint size, out uint required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);
}
