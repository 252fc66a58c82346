using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using CloudStorageService;

internal partial class Module1
{
    /// <summary>
    /// unloadState is what IsPendingUnload reads. The process exit list is encoded like
    /// nativeBufferStart, and processExitListCapacity counts its slots.
    /// </summary>
    [FixedAddressValueType]
    internal static uint unloadState;

    [FixedAddressValueType]
    internal static bool unloadEnabled;

    [FixedAddressValueType]
    internal static bool nativeInitialized;

    [FixedAddressValueType]
    internal static bool nativeShutdownPending;

    [FixedAddressValueType]
    internal static bool perProcessInitialized;

    [FixedAddressValueType]
    internal static int loadCount;

    [FixedAddressValueType]
    internal static NativeStartupState nativeStartupState;

    [FixedAddressValueType]
    internal static unsafe void** processExitListStart;

    [FixedAddressValueType]
    internal static unsafe void** processExitListPosition;

    [FixedAddressValueType]
    internal static ulong processExitListCapacity;

    /// <summary>
    /// The module initializer, so the first use of Module1 loads the module. The key is a string
    /// slot for the message of the load step being run.
    /// </summary>
    [SecuritySafeCritical]
    static unsafe Module1()
    {
        NativeKey8 key;
        Module1.AllocLoadMessageHandle(&key);
        try {
            Module1.LoadModuleSafely(&key);
        } finally {
            Module1.FreeLoadMessageHandle(&key);
        }
    }

    [SecurityCritical]
    internal static unsafe void LoadModule(NativeKey8* key)
    {
        Module1.InitializeDefaultAppDomain(key);
        Module1.InitializeNativeBuffer();
        Module1.isLoaded = true;
        Module1.unloadRegistered = 1;
        Module1.unloadEnabled = true;
        Module1.RegisterUnloadEvents(key);
    }

    [SecurityCritical]
    internal static void InitializeNativeAndPerProcess()
    {
        Module1.InitializeProcessExitList();
        Module1.nativeInitialized = true;
        Module1.perProcessInitialized = true;
        Module1.nativeShutdownPending = true;
        Module1.nativeStartupState = NativeStartupState.Started;
    }

    /// <summary>
    /// Whether the module has per-process state.
    /// </summary>
    internal static bool HasPerProcessState()
    {
        return true;
    }

    /// <summary>
    /// Whether the module has a native part to start.
    /// </summary>
    internal static bool HasNativePart()
    {
        return true;
    }

    /// <summary>
    /// Releases the app-domain exit list and leaves the init scope that InitializeNativeBuffer
    /// entered when it allocated the list.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void ReleaseNativeBuffer()
    {
        Module1.ReleaseExitList(ref Module1.nativeBufferStart, ref Module1.nativeBufferPosition, ref Module1.nativeBufferCapacity);
    }

    /// <summary>
    /// The same as ReleaseNativeBuffer for the process exit list of InitializeProcessExitList.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void ReleaseProcessExitList()
    {
        Module1.ReleaseExitList(ref Module1.processExitListStart, ref Module1.processExitListPosition, ref Module1.processExitListCapacity);
    }

    /// <summary>
    /// Frees an exit list allocated by InitializeProcessExitList or InitializeNativeBuffer,
    /// clears its fields and leaves the init scope entered with it. With no list there is nothing
    /// to release.
    /// </summary>
    [SecurityCritical]
    private static unsafe void ReleaseExitList(ref void** start, ref void** position, ref ulong capacity)
    {
        if (start != null) {
            Marshal.FreeHGlobal(new IntPtr(Module1.DecodePointer(start)));
            start = null;
            position = null;
            capacity = 0ul;
            Module1.ExitInitScopeChecked();
        }
    }

    /// <summary>
    /// The last domain that loaded the module is gone.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void OnLastDomainUnloaded()
    {
        Module1.OnUnloadCleanup(null);
    }

    [SecurityCritical]
    internal static unsafe void StoreInHandleSlot(object value)
    {
        if (Module1.handleSlot == null) {
            Module1.handleSlot = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
        } else {
            var gcHandle = GCHandle.FromIntPtr(new IntPtr(Module1.handleSlot));
            gcHandle.Target = value;
        }
    }

    [SecurityCritical]
    internal static unsafe void FreeHandleSlot()
    {
        var gcHandle = GCHandle.FromIntPtr(new IntPtr(Module1.handleSlot));
        gcHandle.Free();
        Module1.handleSlot = null;
    }

    /// <summary>
    /// Tells the native owner what failed: its first eight bytes are a string slot.
    /// </summary>
    internal static unsafe void ReportException(dcp* owner, Exception exception)
    {
        Module1.SetStringHandle((NativeHeader8*)owner, exception.Message);
    }

    internal static unsafe void ReportException(deo* owner, Exception exception)
    {
        Module1.SetStringHandle((NativeHeader8*)owner, exception.Message);
    }

    /// <summary>
    /// Leaves the picked entry in the context's string slot as one record:
    /// creatorId;authId;nickName;path;flag.
    /// </summary>
    internal static unsafe void StorePickedEntry(int creatorId, string authId, string nickName, ICloudEntry entry, bool flag, dcm* context)
    {
        Module1.SetStringHandle((NativeHeader8*)context, Module1.PickedEntryRecord(creatorId, authId, nickName, entry, flag));
    }

    internal static unsafe void StorePickedEntry(int creatorId, string authId, string nickName, ICloudEntry entry, bool flag, deg* context)
    {
        Module1.SetStringHandle((NativeHeader8*)context, Module1.PickedEntryRecord(creatorId, authId, nickName, entry, flag));
    }

    internal static string PickedEntryRecord(int creatorId, string authId, string nickName, ICloudEntry entry, bool flag)
    {
        return string.Join(";", creatorId, authId, nickName, entry.Path, flag);
    }

    /// <summary>
    /// The native host's own handler of a picker request.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe extern bool HandlePickerRequest(dcp* owner, df7* source, df7* destination, char* text, db5* entry, char* firstText, char* secondText, [MarshalAs(UnmanagedType.U1)] bool option1, [MarshalAs(UnmanagedType.U1)] bool option2, [MarshalAs(UnmanagedType.U1)] bool option3, [MarshalAs(UnmanagedType.U1)] bool option4, [MarshalAs(UnmanagedType.U1)] bool option5,
    [MarshalAs(UnmanagedType.U1)] bool option6, [MarshalAs(UnmanagedType.U1)] bool option7, int mode, char* extraText1, char* extraText2);
}
