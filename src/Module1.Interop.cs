/*
 * Bridges native picker code and managed CloudStoragePicker objects by declaring the native entry
 * points and keeping managed objects reachable from native memory as GCHandle values stored in
 * 8-byte slots. Each slot follows one cycle: an Alloc method writes a handle whose target is null,
 * Set and Get methods replace and read that target, and a Free method releases the handle and
 * zeroes the slot. Callback methods turn native wide strings into managed strings, call
 * PickerManager, HandlePickerRequest or StorePickedEntry, and pass any exception to
 * ReportException so it does not reach native callers. The remaining methods drive module load and
 * unload. LoadModuleSafely raises loadCount and records a failure message in a string handle,
 * OnUnloadEvent and HandleUnloadException lower the count and run cleanup, and EnterInitScope and
 * ExitInitScope count nested users of handleSlot while the encoded 32-entry buffers are set up.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using zs;
using CloudStoragePicker;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps this static at one address for its whole lifetime, so native
    /// code can hold a pointer to it. OnUnloadEvent sets it to 1 with Interlocked.Exchange, so only
    /// the first event that gets past the unloadRegistered check runs cleanup. ResetUnloadStarted
    /// puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadStarted;

    /// <summary>
    /// Within this class only ResetAppDomainState writes it, replacing it with default(dhs), a
    /// zero-filled value.
    /// </summary>
    [FixedAddressValueType]
    internal static dhs appDomainState;

    /// <summary>
    /// ResetModuleState is the only writer here and sets it to default(dhs).
    /// </summary>
    [FixedAddressValueType]
    internal static dhs moduleState;

    /// <summary>
    /// OnUnloadEvent does nothing while this is 0, so unload cleanup is reachable from that path
    /// only after some other code stores a nonzero value. ResetUnloadRegistered sets it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadRegistered;

    /// <summary>
    /// Cleared by ResetIsLoaded; no method in this class sets it to true.
    /// </summary>
    [FixedAddressValueType]
    internal static bool isLoaded;

    /// <summary>
    /// Reset to default(dhs) by ResetEventState.
    /// </summary>
    [FixedAddressValueType]
    internal static dhs eventState;

    /// <summary>
    /// Reset to default(dhs) by ResetRegistrationState.
    /// </summary>
    [FixedAddressValueType]
    internal static dhs registrationState;

    /// <summary>
    /// Counts open init scopes. EnterInitScope restarts it at 0 whenever handleSlot is empty, and
    /// ExitInitScope frees handleSlot when the count falls back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int initDepth;

    /// <summary>
    /// Holds the raw GCHandle value for the init scope. While it is non-null, GetHandleSlotValue
    /// returns a boxed GCHandle and IsInitialized reports true.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* handleSlot;

    /// <summary>
    /// InitializeNativeBuffer sets it equal to nativeBufferStart, so a position equal to the start
    /// means no entries are stored yet. Like the start, it holds an EncodePointer result and not a
    /// usable address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** nativeBufferPosition;

    /// <summary>
    /// Measured in entries, not bytes. InitializeNativeBuffer stores 32 for its 256-byte block, at
    /// 8 bytes per entry.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong nativeBufferCapacity;

    /// <summary>
    /// Holds the EncodePointer form of the AllocHGlobal block, so it must go through DecodePointer
    /// before it can be dereferenced or freed.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void** nativeBufferStart;

    /// <summary>
    /// Reverses EncodePointer for a value encoded in this process, giving back the real address
    /// stored in the encoded buffer fields.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public static unsafe extern void* DecodePointer(void* p0);

    /// <summary>
    /// Scrambles a pointer value with a per-process key. InitializeProcessExitList and
    /// InitializeNativeBuffer store only the encoded form of their buffer starts.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    public static unsafe extern void* EncodePointer(void* p0);

    /// <summary>
    /// Each CloudPickerNative import uses the Cdecl convention and SetLastError, so
    /// Marshal.GetLastWin32Error right after the call returns the error code set by the native
    /// side.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int CopyWideString(char* p0, ulong p1, char* p2, ulong p3);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void* InvokeNative(void* p0, int p1, void* p2, void* p3, int p4);

    /// <summary>
    /// Like the other declarations that carry MethodImplOptions.Unmanaged and PreserveSig without
    /// DllImport, this one names no library and captures no last error, and its return value comes
    /// back unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern char* FindWideChar(char* p0, [MarshalAs(UnmanagedType.U2)] char p1);

    /// <summary>
    /// The DestroyNative overloads differ only in the pointer type of their argument, so the static
    /// type at the call site picks the native routine. Casting a pointer changes which one runs, as
    /// ForwardToDea shows.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dce* p0);

    /// <summary>
    /// Its int result is what GetValidatedPointer tests: 0 makes that method return IntPtr.Zero.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int CheckNativeObject(db5* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void FreeNativeSized(void* p0, ulong p1);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void CopyNative(dft* p0, dft* p1);

    /// <summary>
    /// Returns a native wide-string pointer. Whether it is null-terminated and who frees it is
    /// decided by the native side.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern char* TransformWideString(char* p0);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int CompareWideStrings(char* p0, char* p1);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void ReportInvalidParameter(char* p0, char* p1, char* p2, uint p3, ulong p4);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern uint QueryNative(db7* p0, char* p1, uint p2);

    /// <summary>
    /// Both the argument and the return are dfi pointers, so the return can be chained like the
    /// Alloc helpers below.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern dfi* ConstructNativeString(dfi* p0, char* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern dfh* ConstructNative(dfh* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void ReleaseNativeSized(void* p0, ulong p1);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dft* p0);

    /// <summary>
    /// The bool return is marshaled as a single byte (U1), as the native side expects.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe extern bool EqualsNative(db4* p0, db4* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void FreeNative(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void* AllocateNative(ulong p0);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int CompareNative(db4* p0, char* p1, int p2);

    /// <summary>
    /// FormatNative is overloaded on its first pointer type (dgc, dgd, dgp, dgq, dgr, dgs, dgu,
    /// dgv). The other two arguments, a wide-char pointer and an unsigned 64-bit value, are the
    /// same in every overload.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgc* p0, char* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgd* p0, char* p1, ulong p2);

    /// <summary>
    /// Returns a db7 pointer, the same type QueryNative takes as its first argument.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern db7* OpenNative(char* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern ushort GetNativeWord();

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int SetNativeOption(uint p0, ulong p1);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int GetNativeSize(void* p0, ulong* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgp* p0, char* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgq* p0, char* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgr* p0, char* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgs* p0, char* p1, ulong p2);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int GetNativeStatus();

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int InvokeNativeCallback(void* p0);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void SetNativeValue(void* p0, int p1);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int InvokeNative(void* p0, void* p1, int p2, void* p3);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int InvokeNative(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgu* p0, char* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int FormatNative(dgv* p0, char* p1, ulong p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dej* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(ddw* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(ddx* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(ddy* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(ddz* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd0* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd4* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd5* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd6* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd7* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd8* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dd9* p0);

    /// <summary>
    /// Unlike most DestroyNative overloads, this one is bound through DllImport to
    /// CloudPickerNative. ForwardToDea reaches it by casting its den pointer to dea.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dea* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(deb* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dec* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(ded* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dee* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void DestroyNative(dei* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void* GetNativeContext();

    /// <summary>
    /// OnUnloadCleanup calls this only while nativeShutdownPending is set.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ShutdownNative();

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetNativeCode(uint p0);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ResetNative();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void PrepareNative();

    /// <summary>
    /// Takes a pointer to a NativeSlot16 value that the caller provides.
    /// </summary>
    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern int QueryNativeSlot(NativeSlot16* p0);

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void** GetNativeTable();

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void FlushNative();

    [DllImport("CloudPickerNative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe extern void** GetNativeTableAlt();

    /// <summary>
    /// The first 8 bytes at handle must hold a live GCHandle value. Converting IntPtr.Zero to
    /// GCHandle throws InvalidOperationException, so a slot that was already freed and zeroed
    /// cannot be freed a second time.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDct(dct* handle)
    {
        // The slot stores GCHandle.ToIntPtr as a 64-bit integer. Reading it back through long and
        // IntPtr rebuilds the same handle.
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Same release-and-zero sequence as FreeHandleDct, for a dcr slot that AllocHandleDcr filled.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDcr(dcr* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Returns null when the handle's target is null. A target of any type other than dbs makes the
    /// cast throw InvalidCastException.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe dbs GetTargetDcs(dcs* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (dbs)gcHandle.Target;
    }

    /// <summary>
    /// Releases the handle written by AllocHandleDcsNull or CopyHandleDcs. Each of those allocates
    /// its own handle, so each dcs slot must be freed on its own.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDcs(dcs* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Same reader as GetDeqTarget: the deq slot's handle target is returned cast to ddk.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe ddk GetTargetDeq(deq* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (ddk)gcHandle.Target;
    }

    /// <summary>
    /// Releases a deq slot filled by AllocHandleDeq, then writes 0 so the slot reads as empty.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDeq(deq* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    internal static unsafe void IgnoreNativeCallback(void* first, void* second, de9 context)
    {
    }

    internal static unsafe void ReleaseNoOp(dfi* value)
    {
    }

    /// <summary>
    /// A null pointer is returned as zero without a native call. A non-null pointer is passed
    /// through only when CheckNativeObject returns nonzero. Example: a pointer for which
    /// CheckNativeObject returns 0 comes back as IntPtr.Zero, and one for which it returns 1 comes
    /// back unchanged.
    /// </summary>
    internal static unsafe nint GetValidatedPointer(dcp* owner, db5* pointer)
    {
        if ((pointer != null) && (Module1.CheckNativeObject(pointer) == 0)) {
            return IntPtr.Zero;
        }

        return new IntPtr(pointer);
    }

    /// <summary>
    /// Performs the same reads as GetStringHandle, on a NativeHeader8 slot whose target must be a
    /// string or null.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe string GetStringTarget(NativeHeader8* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (string)gcHandle.Target;
    }

    /// <summary>
    /// FreeLoadMessageHandle calls this to release the message handle that AllocStringHandle
    /// created.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeStringHandle(NativeHeader8* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Same code as GetPickerCreatorHandle: the dct slot's target is returned as a PickerCreator,
    /// and a null target gives null.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe PickerCreator GetPickerCreatorTarget(dct* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.PickerCreator)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe PickerCreator GetPickerCreatorHandle(dct* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.PickerCreator)gcHandle.Target;
    }

    /// <summary>
    /// Copies only the target object. No new handle is allocated, and each slot keeps and later
    /// frees its own handle. Both slots must already hold live handles, for example from
    /// AllocHandleDct.
    /// </summary>
    internal static unsafe dct* SetPickerCreatorHandle(dct* target, dct* source)
    {
        var creator = Module1.GetPickerCreatorHandle(source);
        var pointer = new IntPtr(*(long*)target);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = creator;
        return target;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe dct* AllocHandleDct(dct* handle)
    {
        // GCHandle.Alloc(null) creates a Normal handle with no target yet. Any value already in
        // the slot is overwritten without being freed, so the slot must be empty or already
        // released.
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    /// <summary>
    /// Reads the dcr slot's target as a V205.Picker, the same cast GetPickerHandle performs.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe V205.Picker GetPickerTarget(dcr* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.Picker)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe V205.Picker GetPickerHandle(dcr* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.Picker)gcHandle.Target;
    }

    /// <summary>
    /// Points target's existing handle at the picker held by source's handle. The two slots then
    /// share one object but still hold separate handles.
    /// </summary>
    internal static unsafe dcr* SetPickerHandleFromHandle(dcr* target, dcr* source)
    {
        var picker = Module1.GetPickerHandle(source);
        var pointer = new IntPtr(*(long*)target);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = picker;
        return target;
    }

    /// <summary>
    /// Requires a slot already filled by AllocHandleDcr. Only Target changes, so the handle value
    /// native code holds stays valid.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dcr* SetPickerHandle(dcr* handle, V205.Picker value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Fills a dcr slot with a new null-target handle. SetPickerHandle or SetPickerHandleFromHandle
    /// then supply the object, and FreeHandleDcr ends its life.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe dcr* AllocHandleDcr(dcr* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    /// <summary>
    /// Identical to GetTargetDcs.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe dbs GetTargetDcsPlain(dcs* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (dbs)gcHandle.Target;
    }

    /// <summary>
    /// Replaces the target of the handle already in the slot. Passing null leaves a live handle
    /// with no target.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dcs* SetTargetDcs(dcs* handle, dbs value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Allocates a second Normal handle to the same object, so source and target can be freed in
    /// either order without affecting each other. The target slot's previous contents are
    /// overwritten, not freed.
    /// </summary>
    [SpecialName]
    internal static unsafe dcs* CopyHandleDcs(dcs* target, dcs* source)
    {
        var sourcePointer = new IntPtr(*(long*)source);
        var sourceHandle = (GCHandle)sourcePointer;
        var copyPointer = (IntPtr)GCHandle.Alloc(sourceHandle.Target);
        *(long*)target = (long)copyPointer.ToPointer();
        return target;
    }

    /// <summary>
    /// Starts a dcs slot with a null-target handle that SetTargetDcs can fill later.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe dcs* AllocHandleDcsNull(dcs* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    internal static unsafe void ReleaseNoOp(dfk* value)
    {
    }

    /// <summary>
    /// Splits on ';' and drops empty pieces. Example: "a;;b;" gives ["a", "b"], an empty string
    /// gives an empty array, and a null pointer gives null rather than an empty array.
    /// </summary>
    internal static unsafe string[] SplitSemicolonList(char* text)
    {
        if (text == null) {
            return null;
        }

        return new string(text).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Releases a df0 slot, the kind GetMoveCopyListTarget and ReadMoveCopyListTarget read.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDf0(df0* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a df1 slot, whose target is a V205.RenameList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDf1(df1* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a df2 slot, whose target is a V205.SharedList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDf2(df2* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a df3 slot, whose target is a V205.UploadList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDf3(df3* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a df4 slot, whose target is a V205.DownloadList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDf4(df4* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Exceptions must not cross back into the native caller. Any failure goes to
    /// ReportException(owner, exception) and is reported as false, the same answer as a refused
    /// link. A null link is passed on as a null string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryCheckSharedLinkAllowed(dcp* owner, char* link)
    {
        // Declared outside the try, but it is read only inside it.
        string linkText;
        try {
            if (link == null) {
                linkText = null;
            } else {
                // new string(char*) copies characters up to the first null character, so the
                // native buffer must be null-terminated.
                linkText = new string(link);
            }

            return CloudStoragePicker.PickerManager.Instance.EDPCheckSharedLinkAllowed(linkText);
        } catch (Exception exception) {
            Module1.ReportException(owner, exception);
            return false;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ForwardPickerRequest(dcp* owner, dcj* source, dcj* destination, char* text, db5* entry, char* firstText, char* secondText, [MarshalAs(UnmanagedType.U1)] bool option1, [MarshalAs(UnmanagedType.U1)] bool option2, [MarshalAs(UnmanagedType.U1)] bool option3, [MarshalAs(UnmanagedType.U1)] bool option4, [MarshalAs(UnmanagedType.U1)] bool option5,
    [MarshalAs(UnmanagedType.U1)] bool option6, [MarshalAs(UnmanagedType.U1)] bool option7, int mode, char* extraText1, char* extraText2)
    {
        // Reinterprets both dcj pointers as df7 and passes every argument through in its original
        // order. This wrapper catches nothing, so exceptions from HandlePickerRequest reach its
        // caller.
        return Module1.HandlePickerRequest(owner, (df7*)source, (df7*)destination, text, entry, firstText, secondText, option1, option2, option3, option4, option5, option6, option7, mode, extraText1, extraText2);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryQueryNative(dcp* owner, void* context, char* first, char* second, ulong* size)
    {
        // Returns false for every call; none of its arguments are read, and nothing is written
        // through size.
        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryQueryNative(dcp* owner, db5* entry, char* first, char* second, void* result)
    {
        // Returns false for every call without reading entry, the strings, or result.
        return false;
    }

    /// <summary>
    /// Releases a dge slot, whose target is a CloudStoragePicker.MoveCopyList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDge(dge* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a dgf slot, whose target is a CloudStoragePicker.RenameList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDgf(dgf* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a dgg slot, whose target is a CloudStoragePicker.SharedList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDgg(dgg* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a NativeToken8 slot, whose target is a CloudStoragePicker.UploadList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleNativeToken8(NativeToken8* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Releases a dgi slot, whose target is a CloudStoragePicker.DownloadList.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDgi(dgi* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Returns the SynchronizationContext stored by SetSynchronizationContext, or null if none has
    /// been stored.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe SynchronizationContext GetSynchronizationContext(dgk* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (SynchronizationContext)gcHandle.Target;
    }

    /// <summary>
    /// The slot must come from AllocHandleDgk. Native code keeps the same handle value while the
    /// context it points to changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dgk* SetSynchronizationContext(dgk* handle, SynchronizationContext value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Releases a dgk slot and zeroes it.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDgk(dgk* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Starts a dgk slot with an empty handle. The get, set and free methods around it assume this
    /// ran first.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe dgk* AllocHandleDgk(dgk* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    /// <summary>
    /// Returns the CultureInfo held by a dgl slot, or null when none has been set.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CultureInfo GetCultureInfo(dgl* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CultureInfo)gcHandle.Target;
    }

    /// <summary>
    /// Changes the culture a dgl slot refers to without reallocating its handle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dgl* SetCultureInfo(dgl* handle, CultureInfo value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Releases a dgl slot and zeroes it.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandleDgl(dgl* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Free();
        *(long*)handle = 0L;
    }

    /// <summary>
    /// Starts a dgl slot with a null-target handle for SetCultureInfo to fill.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe dgl* AllocHandleDgl(dgl* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    /// <summary>
    /// The df0 slot's target must be a V205.MoveCopyList or null. ReadMoveCopyListTarget performs
    /// the same read.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe V205.MoveCopyList GetMoveCopyListTarget(df0* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.MoveCopyList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe V205.MoveCopyList ReadMoveCopyListTarget(df0* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.MoveCopyList)gcHandle.Target;
    }

    /// <summary>
    /// Reads the V205.RenameList that SetRenameListTarget placed in a df1 slot.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe V205.RenameList GetRenameListTarget(df1* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.RenameList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe V205.RenameList ReadRenameListTarget(df1* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.RenameList)gcHandle.Target;
    }

    /// <summary>
    /// Requires a live df1 handle. Only its target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe df1* SetRenameListTarget(df1* handle, V205.RenameList value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Reads the V205.SharedList that SetSharedListTarget placed in a df2 slot.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe V205.SharedList GetSharedListTarget(df2* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.SharedList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe V205.SharedList ReadSharedListTarget(df2* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.SharedList)gcHandle.Target;
    }

    /// <summary>
    /// Requires a live df2 handle. Only its target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe df2* SetSharedListTarget(df2* handle, V205.SharedList value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Reads a df3 slot's target as a V205.UploadList; ReadUploadListTarget is identical.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe V205.UploadList GetUploadListTarget(df3* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.UploadList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe V205.UploadList ReadUploadListTarget(df3* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.UploadList)gcHandle.Target;
    }

    /// <summary>
    /// Reads the V205.DownloadList that SetDownloadListTarget placed in a df4 slot.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe V205.DownloadList GetDownloadListTarget(df4* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.DownloadList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe V205.DownloadList ReadDownloadListTarget(df4* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.V205.DownloadList)gcHandle.Target;
    }

    /// <summary>
    /// Requires a live df4 handle. Only its target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe df4* SetDownloadListTarget(df4* handle, V205.DownloadList value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Strips one trailing "\*.*" and reports whether it was there. Example: "C:\docs\*.*" has
    /// length 11; removing from index 7 gives "C:\docs" with hadWildcard true. "C:\docs" is
    /// returned unchanged with false. A null text gives null and false. hadWildcard may be null
    /// when the caller does not need the flag.
    /// </summary>
    internal static unsafe string TrimPickerPath(char* text, bool* hadWildcard)
    {
        string path;
        bool endsWithWildcard;
        if (text == null) {
            path = null;
            endsWithWildcard = false;
        } else {
            path = new string(text);
            // The suffix is four characters: backslash, asterisk, dot and asterisk, which is why
            // exactly 4 are removed below.
            endsWithWildcard = path.EndsWith("\\*.*");
            if (endsWithWildcard) {
                path = path.Remove(path.Length - 4);
            }
        }

        if (hadWildcard != null) {
            *hadWildcard = endsWithWildcard;
        }

        return path;
    }

    /// <summary>
    /// The dge slot's target must be a CloudStoragePicker.MoveCopyList, the non-V205 type. Mixing
    /// it up with the V205 readers throws InvalidCastException.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.MoveCopyList GetMoveCopyListPlain(dge* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.MoveCopyList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.MoveCopyList ReadMoveCopyListPlain(dge* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.MoveCopyList)gcHandle.Target;
    }

    /// <summary>
    /// Reads the CloudStoragePicker.RenameList held by a dgf slot.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.RenameList GetRenameListPlain(dgf* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.RenameList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.RenameList ReadRenameListPlain(dgf* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.RenameList)gcHandle.Target;
    }

    /// <summary>
    /// Requires a live dgf handle. Only its target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dgf* SetRenameListPlain(dgf* handle, CloudStoragePicker.RenameList value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Reads the CloudStoragePicker.SharedList held by a dgg slot.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.SharedList GetSharedListPlain(dgg* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.SharedList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.SharedList ReadSharedListPlain(dgg* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.SharedList)gcHandle.Target;
    }

    /// <summary>
    /// Reads a NativeToken8 slot's target as a CloudStoragePicker.UploadList.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.UploadList GetUploadListPlain(NativeToken8* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.UploadList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.UploadList ReadUploadListPlain(NativeToken8* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.UploadList)gcHandle.Target;
    }

    /// <summary>
    /// Reads the CloudStoragePicker.DownloadList held by a dgi slot.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.DownloadList GetDownloadListPlain(dgi* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.DownloadList)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal static unsafe CloudStoragePicker.DownloadList ReadDownloadListPlain(dgi* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (CloudStoragePicker.DownloadList)gcHandle.Target;
    }

    /// <summary>
    /// Requires a live dgi handle. Only its target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dgi* SetDownloadListPlain(dgi* handle, CloudStoragePicker.DownloadList value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Reads PickerCreatorId, PickerAuthId and AuthNickName from picker and forwards them with
    /// entry, flag and context. A null picker throws NullReferenceException before StorePickedEntry
    /// runs.
    /// </summary>
    internal static unsafe void ReportPickedEntry(CloudStoragePicker.Picker picker, CloudStorageService.ICloudEntry entry, [MarshalAs(UnmanagedType.U1)] bool flag, dcm* context)
    {
        Module1.StorePickedEntry(picker.PickerCreatorId, picker.PickerAuthId, picker.AuthNickName, entry, flag, context);
    }

    internal static unsafe void IgnoreNativeCallback(void* first, void* second, dgz context)
    {
    }

    /// <summary>
    /// Returns null whatever owner and context hold.
    /// </summary>
    internal static unsafe void* GetNullContext(deo* owner, void* context)
    {
        return null;
    }

    /// <summary>
    /// Same rule as the dcp overload: null maps to zero, and a non-null pointer survives only when
    /// CheckNativeObject returns nonzero.
    /// </summary>
    internal static unsafe nint GetValidatedPointer(deo* owner, db5* pointer)
    {
        if ((pointer != null) && (Module1.CheckNativeObject(pointer) == 0)) {
            return IntPtr.Zero;
        }

        return new IntPtr(pointer);
    }

    /// <summary>
    /// Identical to GetTargetDeq.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe ddk GetDeqTarget(deq* handle)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (ddk)gcHandle.Target;
    }

    /// <summary>
    /// Requires a deq slot from AllocHandleDeq. Only the ddk target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe deq* SetDeqTarget(deq* handle, ddk value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Starts a deq slot with a null-target handle for SetDeqTarget to fill.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe deq* AllocHandleDeq(deq* handle)
    {
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    /// <summary>
    /// Same splitting rule as SplitSemicolonList: empty pieces are dropped, and a null pointer
    /// gives null.
    /// </summary>
    internal static unsafe string[] SplitSemicolonEntries(char* text)
    {
        if (text == null) {
            return null;
        }

        return new string(text).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The deo counterpart of TryCheckSharedLinkAllowed. A failure is reported to this deo owner
    /// and returned as false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryCheckSharedLinkAllowedDeo(deo* owner, char* link)
    {
        string linkText;
        try {
            if (link == null) {
                linkText = null;
            } else {
                linkText = new string(link);
            }

            return CloudStoragePicker.PickerManager.Instance.EDPCheckSharedLinkAllowed(linkText);
        } catch (Exception exception) {
            Module1.ReportException(owner, exception);
            return false;
        }
    }

    /// <summary>
    /// Same handling as the shared-link check. A null folder is passed on as null, and any
    /// exception goes to ReportException(owner, exception) and reads as not managed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryCheckCloudFolderManaged(deo* owner, char* folder)
    {
        // Declared outside the try, but it is read only inside it.
        string folderText;
        try {
            if (folder == null) {
                folderText = null;
            } else {
                folderText = new string(folder);
            }

            return CloudStoragePicker.PickerManager.Instance.EDPCheckCloudFolderIsManaged(folderText);
        } catch (Exception exception) {
            Module1.ReportException(owner, exception);
            return false;
        }
    }

    /// <summary>
    /// Returns false without reading its arguments, as the dcp overload does.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryQueryNative(deo* owner, void* context, char* first, char* second, ulong* size)
    {
        return false;
    }

    /// <summary>
    /// Returns false without reading entry or writing result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryQueryNative(deo* owner, db5* entry, char* first, char* second, void* result)
    {
        return false;
    }

    /// <summary>
    /// Returns false for every call; size and third are not used.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryQueryNative(deo* owner, char* first, char* second, ulong size, char* third)
    {
        return false;
    }

    /// <summary>
    /// Same trimming rule as TrimPickerPath: "\*.*" is removed from the end when present, and
    /// hadWildcard may be null.
    /// </summary>
    internal static unsafe string TrimPickerPathPlain(char* text, bool* hadWildcard)
    {
        string path;
        bool endsWithWildcard;
        if (text == null) {
            path = null;
            endsWithWildcard = false;
        } else {
            path = new string(text);
            endsWithWildcard = path.EndsWith("\\*.*");
            if (endsWithWildcard) {
                path = path.Remove(path.Length - 4);
            }
        }

        if (hadWildcard != null) {
            *hadWildcard = endsWithWildcard;
        }

        return path;
    }

    /// <summary>
    /// The cast selects the DestroyNative(dea*) overload, which is imported from CloudPickerNative.
    /// The caller must pass memory laid out as a dea.
    /// </summary>
    internal static unsafe void ForwardToDea(den* value)
    {
        Module1.DestroyNative((dea*)value);
    }

    /// <summary>
    /// Requires a live dge handle. Only its CloudStoragePicker.MoveCopyList target changes.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe dge* SetMoveCopyListPlain(dge* handle, CloudStoragePicker.MoveCopyList value)
    {
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Same forwarding as the dcm overload, with a deg context. picker must not be null.
    /// </summary>
    internal static unsafe void ReportPickedEntry(CloudStoragePicker.Picker picker, CloudStorageService.ICloudEntry entry, [MarshalAs(UnmanagedType.U1)] bool flag, deg* context)
    {
        Module1.StorePickedEntry(picker.PickerCreatorId, picker.PickerAuthId, picker.AuthNickName, entry, flag, context);
    }

    /// <summary>
    /// Always throws. The exception carries both the load failure and the failure raised while
    /// cleaning up after it.
    /// </summary>
    internal static void ThrowNestedLoadFailure(Exception primary, Exception nested)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", primary, nested);
    }

    /// <summary>
    /// Always throws ModuleLoadException with the given message and no inner exception.
    /// </summary>
    internal static void ThrowModuleLoadFailure(string message)
    {
        throw new ModuleLoadException(message);
    }

    /// <summary>
    /// Always throws. LoadModuleSafely uses it to attach the original exception as the inner cause.
    /// </summary>
    internal static void ThrowModuleLoadFailureWithCause(string message, Exception cause)
    {
        throw new ModuleLoadException(message, cause);
    }

    /// <summary>
    /// Hands the handler to ModuleUninitializer.Instance. RegisterUnloadEvents uses it to register
    /// OnUnloadEvent.
    /// </summary>
    internal static void RegisterUnloadHandler(EventHandler handler)
    {
        ModuleUninitializer.Instance.AddHandler(handler);
    }

    /// <summary>
    /// Values 0 and 1 of unloadState count as not pending; every other value counts as pending.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsPendingUnload()
    {
        // Example: a state of 2 returns true, and a state of 1 returns false.
        var state = Module1.unloadState;
        if ((state == 0U) || (state == 1U)) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns 0 whatever context holds.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCheck(void* context)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ShouldUnloadNow()
    {
        // True in two cases. First, the native part exists but nativeInitialized is false. Second,
        // per-process state exists, perProcessInitialized is false, and nativeStartupState is
        // still NotStarted. Example: after OnUnloadCleanup clears nativeInitialized, the first
        // case is met whenever HasNativePart returns true.
        return (Module1.HasNativePart() && !Module1.nativeInitialized)
            || (Module1.HasPerProcessState() && !Module1.perProcessInitialized && Module1.nativeStartupState == NativeStartupState.NotStarted);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsUnloadEnabled()
    {
        // Reports unloadEnabled as it is; nothing in this class writes that field.
        return Module1.unloadEnabled;
    }

    internal static void ResetUnloadRegistered()
    {
        // With the flag at 0, a later OnUnloadEvent returns without cleanup.
        Module1.unloadRegistered = 0;
    }

    internal static void ResetUnloadStarted()
    {
        // Lets the next OnUnloadEvent pass the Interlocked.Exchange check again.
        Module1.unloadStarted = 0;
    }

    internal static void ResetIsLoaded()
    {
        Module1.isLoaded = false;
    }

    internal static void ResetEventState()
    {
        // default(dhs) zero-fills every field of the struct.
        Module1.eventState = default(dhs);
    }

    internal static void ResetAppDomainState()
    {
        Module1.appDomainState = default(dhs);
    }

    internal static void ResetRegistrationState()
    {
        Module1.registrationState = default(dhs);
    }

    internal static void ResetModuleState()
    {
        Module1.moduleState = default(dhs);
    }

    [SecuritySafeCritical]
    internal static unsafe void InitializeDefaultAppDomain(NativeKey8* key)
    {
        // The message is stored before InitializeNativeAndPerProcess runs, so a failure inside it
        // is reported with this text by whoever reads the handle.
        Module1.SetStringHandle((NativeHeader8*)key, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        // Any exception propagates to the caller, which can read the message stored above from the
        // same key.
        Module1.InitializeNativeAndPerProcess();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void RegisterUnloadEvents(NativeKey8* key)
    {
        // Stored before registering, so a failure inside RegisterUnloadHandler is reported with
        // registration-specific text.
        Module1.SetStringHandle((NativeHeader8*)key, "The C++ module failed to load during registration for the unload events.\n");
        Module1.RegisterUnloadHandler(new EventHandler(Module1.OnUnloadEvent));
    }

    [SecurityCritical]
    internal static void RunUnloadCleanup()
    {
        // Both OnUnloadEvent and HandleUnloadException reach cleanup through this method.
        Module1.ReleaseNativeBuffer();
    }

    /// <summary>
    /// nativeShutdownPending gates ShutdownNative, so repeated calls shut native code down at most
    /// once until nativeShutdownPending is set again. nativeStartupState is reset at the same time.
    /// The method always returns 0.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int OnUnloadCleanup(void* context)
    {
        // The process-exit list is released before any flags change, so it runs even when no
        // native shutdown is pending.
        Module1.ReleaseProcessExitList();
        // Cleared whether or not a shutdown is pending, which makes the first condition of
        // ShouldUnloadNow true when HasNativePart returns true.
        Module1.nativeInitialized = false;
        if (Module1.nativeShutdownPending) {
            Module1.ShutdownNative();
            Module1.nativeStartupState = NativeStartupState.NotStarted;
            Module1.nativeShutdownPending = false;
        }

        Module1.perProcessInitialized = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnUnloadEvent(object sender, EventArgs e)
    {
        // Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
        // continues. A second unload event, or one arriving while unloadRegistered is 0, does
        // nothing.
        if ((Module1.unloadRegistered != 0) && (Interlocked.Exchange(ref Module1.unloadStarted, 1) == 0)) {
            // The count is decremented before cleanup and its result is captured once. Only the
            // caller that brings loadCount to zero goes on to OnLastDomainUnloaded. Example:
            // loadCount at 1 drops to 0, so lastReference is true and OnLastDomainUnloaded runs
            // after cleanup.
            bool lastReference = Interlocked.Decrement(ref Module1.loadCount) == 0;
            Module1.RunUnloadCleanup();
            if (lastReference) {
                Module1.OnLastDomainUnloaded();
            }
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void HandleUnloadException(NativeKey8* key, Exception primary)
    {
        // Runs the same decrement-and-cleanup sequence as OnUnloadEvent but without the
        // unloadStarted gate, because it serves a load that failed. A cleanup failure goes to
        // ThrowNestedLoadFailure, which throws, so the caller's own throw after this call is not
        // reached in that case.
        try {
            bool lastReference = Interlocked.Decrement(ref Module1.loadCount) == 0;
            Module1.RunUnloadCleanup();
            if (lastReference) {
                Module1.OnLastDomainUnloaded();
            }
        } catch (Exception nested) {
            Module1.ThrowNestedLoadFailure(primary, nested);
        }
    }

    [SecurityCritical]
    internal static unsafe NativeKey8* AllocLoadMessageHandle(NativeKey8* key)
    {
        // The NativeKey8 storage is used as a string handle slot. It must be released with
        // FreeLoadMessageHandle.
        Module1.AllocStringHandle((NativeHeader8*)key);
        return key;
    }

    [SecurityCritical]
    internal static unsafe void FreeLoadMessageHandle(NativeKey8* key)
    {
        // Must run after loading finishes or fails, because the handle allocated by
        // AllocLoadMessageHandle is never released otherwise.
        Module1.FreeStringHandle((NativeHeader8*)key);
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void LoadModuleSafely(NativeKey8* key)
    {
        // Set only after loadCount really rose, so the catch can tell whether a decrement is owed.
        var incremented = false;
        // Prepares the catch and finally code ahead of time, so the failure path does not need to
        // prepare methods after the error has happened.
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
            // The message is stored before LoadModule runs so the catch has text to report. Any
            // later step that stores its own text in the same handle replaces it, and whatever
            // text is present when the failure happens is the one thrown.
            Module1.SetStringHandle((NativeHeader8*)key, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally of an empty try inside a constrained region. A
            // thread abort therefore cannot land between raising loadCount and setting
            // incremented, and the catch knows exactly whether loadCount has to be undone.
            try {
            } finally {
                Interlocked.Increment(ref Module1.loadCount);
                incremented = true;
            }

            // The key's string handle must already exist, from AllocLoadMessageHandle, before this
            // method runs, because SetStringHandle above reads it.
            Module1.LoadModule(key);
        } catch (Exception exception) {
            // HandleUnloadException decrements loadCount, so it may only run when this call's
            // increment actually happened.
            if (incremented) {
                Module1.HandleUnloadException(key, exception);
            }

            // ThrowModuleLoadFailureWithCause always throws, so this method never returns normally
            // from a failed load. The message is read at throw time, so the most recent text
            // stored in the key wins.
            Module1.ThrowModuleLoadFailureWithCause(Module1.GetStringHandle((NativeHeader8*)key), exception);
        }
    }

    [SecuritySafeCritical]
    internal static unsafe string GetStringHandle(NativeHeader8* handle)
    {
        // The slot must hold a handle from AllocStringHandle. A null target returns null.
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        return (string)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe NativeHeader8* SetStringHandle(NativeHeader8* handle, string value)
    {
        // Changes only the target, so the handle value saved in the slot stays valid for later
        // reads.
        var pointer = new IntPtr(*(long*)handle);
        var gcHandle = (GCHandle)pointer;
        gcHandle.Target = value;
        return handle;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe NativeHeader8* AllocStringHandle(NativeHeader8* handle)
    {
        // Starts the slot with an empty handle. SetStringHandle fills it, GetStringHandle reads
        // it, and FreeStringHandle releases it.
        var pointer = (IntPtr)GCHandle.Alloc(null);
        *(long*)handle = (long)pointer.ToPointer();
        return handle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ValueType GetHandleSlotValue()
    {
        // The result is non-null whenever handleSlot is non-null, even if the handle's target is
        // null, so IsInitialized really tests only handleSlot.
        if (Module1.handleSlot != null) {
            var pointer = new IntPtr(Module1.handleSlot);
            // The GCHandle struct is boxed into the ValueType return, which lets null mean no
            // handle.
            return GCHandle.FromIntPtr(pointer);
        }

        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void SetHandleSlotValue(object value)
    {
        // handleSlot is cleared first, so IsInitialized reads false until StoreInHandleSlot writes
        // the new value.
        Module1.handleSlot = null;
        Module1.StoreInHandleSlot(value);
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitialized()
    {
        // Example: with handleSlot null, GetHandleSlotValue returns null and this returns false.
        return Module1.GetHandleSlotValue() != null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterInitScope()
    {
        // When GetHandleSlotValue() returns null, a fresh object is stored and the depth restarts
        // at 0 before being raised to 1. Without the reset, a stale depth would carry over into the
        // new scope.
        if (!Module1.IsInitialized()) {
            Module1.SetHandleSlotValue(new object());
            Module1.initDepth = 0;
        }

        Module1.initDepth = Module1.initDepth + 1;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitInitScope()
    {
        // Entries and exits must pair. Two EnterInitScope calls leave the depth at 2, and
        // FreeHandleSlot runs only on the second ExitInitScope, when the depth reaches 0.
        Module1.initDepth = Module1.initDepth - 1;
        if (Module1.initDepth == 0) {
            Module1.FreeHandleSlot();
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterInitScope()
    {
        // initDepth rises whether or not the result is true, so each call needs a matching
        // ExitInitScope.
        Module1.EnterInitScope();
        // True only if handleSlot is non-null once EnterInitScope has finished.
        return Module1.IsInitialized();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitInitScopeChecked()
    {
        // Delegates entirely to ExitInitScope. The depth drops and, at 0, handleSlot is freed.
        Module1.ExitInitScope();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int InitializeProcessExitList()
    {
        // Stays 0 when TryEnterInitScope reports no handle, and then the list fields are left
        // untouched.
        var result = 0;
        if (Module1.TryEnterInitScope()) {
            // 256 bytes hold 32 eight-byte function-pointer slots, which matches the 32 stored in
            // processExitListCapacity. Both processExitListStart and processExitListPosition
            // receive the same encoded start address.
            var buffer = Marshal.AllocHGlobal(256);
            // Marshal.AllocHGlobal throws OutOfMemoryException when it cannot allocate, so no null
            // start is ever encoded. The stored value must be decoded before use.
            Module1.processExitListStart = (void**)Module1.EncodePointer(buffer.ToPointer());
            Module1.processExitListPosition = Module1.processExitListStart;
            Module1.processExitListCapacity = 32ul;
            result = 1;
        }

        // 1 means the list was set up; 0 means it was not.
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int InitializeNativeBuffer()
    {
        // Sets up the same 256-byte, 32-entry layout as InitializeProcessExitList, but in the
        // nativeBuffer fields.
        if (Module1.TryEnterInitScope()) {
            var buffer = Marshal.AllocHGlobal(256);
            // Only the encoded address is kept. DecodePointer recovers the block that
            // Marshal.FreeHGlobal would need.
            Module1.nativeBufferStart = (void**)Module1.EncodePointer(buffer.ToPointer());
            Module1.nativeBufferPosition = Module1.nativeBufferStart;
            Module1.nativeBufferCapacity = 32ul;
        }
        // The result is 1 on both paths.
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandleOfCaller()
    {
        // The handle comes from the module that defines ThisModule, not from the module of whoever
        // calls this.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The token is read as a method token in the module that defines ThisModule and resolved to
    /// that method's entry address. Only the low 32 bits of the pointer value are used, so the
    /// token must come from that same module.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> token)
    {
        var moduleHandle = Module1.GetModuleHandleOfCaller();
        // Casting to nint and then int keeps the low 32 bits. Example: a pointer value
        // 0x0000000106000012 becomes 0x06000012 before ResolveMethodHandle runs.
        var methodHandle = moduleHandle.ResolveMethodHandle((int)(nint)token);
        // GetFunctionPointer returns the method's entry address, which is then reinterpreted as a
        // function pointer with no parameters that returns void*.
        var functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
