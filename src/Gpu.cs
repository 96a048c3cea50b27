/*
 * Lists adapters by creating a DXGI factory through dxgi.dll and then calling COM methods through
 * raw vtable pointers. No interop interface types are declared for this. The factory enumerates
 * adapters by index until a call fails. Each adapter's description struct is read and filtered,
 * and the adapter is released in a finally. The factory is released last. Any exception is
 * swallowed, and the names gathered so far are returned.
 */
namespace UFC3Launcher;

using System.Runtime.InteropServices;

/// <summary>
/// The adapter picker's source: lists the real GPUs (software and remote adapters excluded),
/// enumerated over DXGI's COM interfaces directly.
/// </summary>
public static class Gpu
{
    /// <summary> The ufc3.toml key of the chosen adapter. </summary>
    public const string TomlKey = "ufc3_native_adapter";

    /// <summary>
    /// These bits are tested against DXGI_ADAPTER_DESC1.Flags to drop remote and software adapters.
    /// </summary>
    private const uint FlagRemote = 1;
    private const uint FlagSoftware = 2;
    /// <summary>
    /// Vtable slot indices. Release is slot 2 because every COM interface begins with
    /// QueryInterface, AddRef and Release.
    /// </summary>
    private const int SlotRelease = 2;
    private const int SlotEnumAdapters1 = 12;
    private const int SlotGetDesc1 = 10;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);

    /// <summary>
    /// The field order and sizes must match the native struct exactly, because GetDesc1 writes
    /// straight into it. The description is a fixed 128-character UTF-16 buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Fn(nint self, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Fn(nint self, out DXGI_ADAPTER_DESC1 desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint ReleaseFn(nint self);

    /// <summary>
    /// The object's first word points to its vtable, and the method is read at slot times the
    /// pointer size. For example, slot 12 on 64-bit sits at byte offset 96.
    /// </summary>
    private static T Method<T>(nint obj, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size));

    /// <summary> Real adapter names in enumeration order, software and remote ones dropped. </summary>
    public static List<string> AdapterNames()
    {
        var names = new List<string>();
        try
        {
            var iid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");   // IDXGIFactory1
            if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory == 0) return names;
            try
            {
                var enumAdapters = Method<EnumAdapters1Fn>(factory, SlotEnumAdapters1);
                // A negative HRESULT ends the loop, which is how enumeration reports that no
                // adapter exists at index i.
                for (uint i = 0; enumAdapters(factory, i, out var adapter) >= 0 && adapter != 0; i++)
                {
                    try
                    {
                        // Adapters with the same description are listed once.
                        if (Method<GetDesc1Fn>(adapter, SlotGetDesc1)(adapter, out var desc) >= 0
                            && (desc.Flags & (FlagRemote | FlagSoftware)) == 0
                            && !string.IsNullOrWhiteSpace(desc.Description)
                            && !names.Contains(desc.Description)) names.Add(desc.Description);
                    }
                    finally { Method<ReleaseFn>(adapter, SlotRelease)(adapter); }
                }
            }
            finally { Method<ReleaseFn>(factory, SlotRelease)(factory); }
        }
        catch { }
        return names;
    }
}
