/*
 * Checks that the machine code of each method listed in CriticalMethodFingerprintManifest keeps
 * the same address, page protection and leading bytes while the process runs. For each entry it
 * resolves and prepares the method, reads its function pointer, queries the page with VirtualQuery
 * and copies up to 48 bytes. The first full set of snapshots is cached, keyed by assembly file,
 * metadata token, name and parameter count. EnsureStableNativeCode takes every snapshot again and
 * compares it with the cached one. Both public methods lock Sync, so the cache is built once,
 * whichever method runs first.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using GalneTro.Interop.Native;

namespace GalneTro.Desktop.WinUI.Runtime;

internal static class CriticalMethodNativeCodeGuard
{
    /// <summary>
    /// Upper bound on bytes copied per method. Fewer are taken when the memory region ends sooner,
    /// but a window under 8 bytes is rejected.
    /// </summary>
    private const int BaselineByteCount = 48;
    /// <summary>
    /// Windows page protection values as found in the Protect field of VirtualQuery results. The
    /// four execute flags are OR-ed together to test whether a page is executable.
    /// </summary>
    private const uint PageExecute = 0x10;
    private const uint PageExecuteRead = 0x20;
    private const uint PageExecuteReadWrite = 0x40;
    private const uint PageExecuteWriteCopy = 0x80;
    private const uint PageGuard = 0x100;
    private const uint PageNoAccess = 0x01;
    /// <summary>
    /// Combines the two execute flags that also allow writing (0x40 | 0x80). Writable pages without
    /// execute rights are already refused by EnsureExecutablePage.
    /// </summary>
    private const uint PageWritableMask = 0xC0;
    private static readonly object Sync = new();

    /// <summary>
    /// Null until the first public call, then filled once and never replaced.
    /// </summary>
    private static Dictionary<string, NativeCodeBaseline>? _baselinePointers;

    private readonly struct NativeCodeBaseline
    {
        public NativeCodeBaseline(IntPtr pointer, uint protect, byte[] bytes)
        {
            Pointer = pointer;
            Protect = protect;
            Bytes = bytes;
        }

        public IntPtr Pointer { get; }

        public uint Protect { get; }

        public byte[] Bytes { get; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern UIntPtr VirtualQuery(IntPtr address, out MemoryBasicInformation buffer, UIntPtr length);

    /// <summary>
    /// A later entry with the same key overwrites an earlier one in the result.
    /// </summary>
    private static Dictionary<string, NativeCodeBaseline> CapturePointers()
    {
        var baselines = new Dictionary<string, NativeCodeBaseline>(StringComparer.Ordinal);
        foreach (var entry in CriticalMethodFingerprintManifest.Entries)
        {
            var pointer = PrepareAndGetFunctionPointer(entry);
            baselines[BuildKey(entry)] = CaptureBaseline(entry, pointer);
        }

        return baselines;
    }

    /// <summary>
    /// PrepareMethod runs before the entry address is read, so the method is compiled first. A zero
    /// address is rejected.
    /// </summary>
    private static IntPtr PrepareAndGetFunctionPointer(CriticalMethodFingerprint entry)
    {
        var method = CriticalMethodIntegrityGuard.ResolveMethod(entry);
        RuntimeHelpers.PrepareMethod(method.MethodHandle);
        var pointer = method.MethodHandle.GetFunctionPointer();
        if (pointer == IntPtr.Zero)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code pointer could not be resolved for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        return pointer;
    }

    /// <summary>
    /// The page checks run before Marshal.Copy, and the copy length stays inside the queried
    /// region. Example: a pointer 32 bytes before the region end copies 32 bytes, while one 5 bytes
    /// before the end is rejected.
    /// </summary>
    private static NativeCodeBaseline CaptureBaseline(CriticalMethodFingerprint entry, IntPtr pointer)
    {
        var memoryInfo = ReadMemoryInfo(pointer, entry);
        EnsureExecutablePage(entry, memoryInfo);
        var readableByteCount = GetReadableLength(pointer, memoryInfo);
        if (readableByteCount < 8)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code window is too small for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        var count = Math.Min(BaselineByteCount, readableByteCount);
        var bytes = new byte[count];
        Marshal.Copy(pointer, bytes, 0, count);
        return new NativeCodeBaseline(pointer, memoryInfo.Protect, bytes);
    }

    /// <summary>
    /// Checks run in a fixed order: address, protection, writable flags, then bytes. SequenceEqual
    /// also fails when the byte counts differ, which happens if the readable window changed length.
    /// </summary>
    private static void EnsureStableSnapshot(
        CriticalMethodFingerprint entry,
        NativeCodeBaseline trusted,
        NativeCodeBaseline actual)
    {
        if (actual.Pointer != trusted.Pointer)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code pointer drift detected for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        if (actual.Protect != trusted.Protect)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code page protection drift detected for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        if ((actual.Protect & PageWritableMask) != 0)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code page is writable for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        if (!actual.Bytes.AsSpan().SequenceEqual(trusted.Bytes))
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code bytes changed for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }
    }

    public static void CaptureBaseline()
    {
        lock (Sync)
        {
            _baselinePointers ??= CapturePointers();
        }
    }

    /// <summary>
    /// If no cache exists yet, it is captured here, so the first call compares against snapshots
    /// taken moments earlier. Each entry is then resolved and read again rather than trusting the
    /// cached pointer.
    /// </summary>
    public static void EnsureStableNativeCode()
    {
        lock (Sync)
        {
            _baselinePointers ??= CapturePointers();

            foreach (var entry in CriticalMethodFingerprintManifest.Entries)
            {
                var key = BuildKey(entry);
                if (!_baselinePointers.TryGetValue(key, out var baseline))
                {
                    RuntimeSecurityViolation.Reject(
                        $"Critical native code baseline is missing for {entry.DeclaringTypeName}.{entry.MethodName}.");
                }

                var pointer = PrepareAndGetFunctionPointer(entry);
                var actual = CaptureBaseline(entry, pointer);
                EnsureStableSnapshot(entry, baseline, actual);
            }
        }
    }

    /// <summary>
    /// Example: file A.dll, token 42, name Run and 2 parameters give "A.dll|42|Run|2". The ordinal
    /// comparer makes the keys case-sensitive.
    /// </summary>
    private static string BuildKey(CriticalMethodFingerprint entry)
    {
        return $"{entry.AssemblyFileName}|{entry.MetadataToken}|{entry.MethodName}|{entry.ParameterCount}";
    }

    private static MemoryBasicInformation ReadMemoryInfo(IntPtr pointer, CriticalMethodFingerprint entry)
    {
        // VirtualQuery returns the number of bytes it wrote into the buffer, so zero means the
        // query failed.
        var result = VirtualQuery(pointer, out var memoryInfo, (UIntPtr)Marshal.SizeOf<MemoryBasicInformation>());
        if (result == UIntPtr.Zero)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code memory query failed for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        return memoryInfo;
    }

    private static void EnsureExecutablePage(CriticalMethodFingerprint entry, MemoryBasicInformation memoryInfo)
    {
        if ((memoryInfo.Protect & PageGuard) != 0 || (memoryInfo.Protect & PageNoAccess) != 0)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code page is guarded or inaccessible for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }

        if ((memoryInfo.Protect &
             (PageExecute | PageExecuteRead | PageExecuteReadWrite | PageExecuteWriteCopy)) == 0)
        {
            RuntimeSecurityViolation.Reject(
                $"Critical native code page is not executable for {entry.DeclaringTypeName}.{entry.MethodName}.");
        }
    }

    /// <summary>
    /// Measures from the pointer to the end of the region, capped at 48. Example: base 0x1000, size
    /// 0x1000 and pointer 0x1FE0 give 0x20, so 32 bytes. A zero-size region, or a pointer at or
    /// past the region end, gives 0.
    /// </summary>
    private static int GetReadableLength(IntPtr pointer, MemoryBasicInformation memoryInfo)
    {
        if (memoryInfo.RegionSize == UIntPtr.Zero)
        {
            return 0;
        }

        var baseAddress = memoryInfo.BaseAddress.ToInt64();
        var pointerAddress = pointer.ToInt64();
        // RegionSize is unsigned, and clamping it keeps the cast to long from going negative.
        var regionSize = (long)Math.Min((ulong)long.MaxValue, memoryInfo.RegionSize);
        var readableBytes = baseAddress + regionSize - pointerAddress;
        if (readableBytes <= 0)
        {
            return 0;
        }

        var clampedReadableBytes = readableBytes > int.MaxValue ? int.MaxValue : (int)readableBytes;
        return Math.Max(0, Math.Min(BaselineByteCount, clampedReadableBytes));
    }

    /// <summary>
    /// The field order follows the Windows MEMORY_BASIC_INFORMATION layout that VirtualQuery fills
    /// through the out parameter.
    /// </summary>
    private readonly struct MemoryBasicInformation
    {
        public IntPtr BaseAddress { get; init; }

        public IntPtr AllocationBase { get; init; }

        public uint AllocationProtect { get; init; }

        public UIntPtr RegionSize { get; init; }

        public uint State { get; init; }

        public uint Protect { get; init; }

        public uint Type { get; init; }
    }
}
