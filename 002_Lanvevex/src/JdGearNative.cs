/*
 * Wraps three native bridge entry points that swap gear and check equip eligibility against a
 * running game window. One process-wide semaphore serializes every native call. Each call runs on
 * the thread pool inside a timing measurement, so the caller awaits instead of blocking. Check
 * builds one Entry per candidate item and lets the native side fill in each Result. It then merges
 * those results back into the full item list by Key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvevex;

internal static class JdGearNative
{
    [DllImport("JdGearBridge7.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int RunSwap(nint hwnd, ref Request request);
    [DllImport("JdGearBridge7.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int CheckEligibility(nint hwnd, ref Request request, [In, Out] Entry[] entries, int count);
    [DllImport("JdGearBridge7.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int RunSwapBatch(nint hwnd, ref Request header, [In] Request[] requests, int count);

    /// <summary>
    /// A single permit means at most one of Swap, SwapBatch or Check runs native code at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    internal static async Task<int> SwapBatch(nint window, Request[] requests)
    {
        // Accepts batches of 1 to 32 requests.
        if (requests.Length is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(requests));
        // The first request is copied and passed by ref as the batch header, and it is also sent
        // again inside the array.
        var header = requests[0];
        await Gate.WaitAsync();
        try { return await Task.Run(() => JdNativeTiming.Measure("gear.batch", () => RunSwapBatch(window, ref header, requests, requests.Length))); }
        finally { Gate.Release(); }
    }

    internal static async Task<int> Swap(nint window, Request request)
    {
        await Gate.WaitAsync();
        try { return await Task.Run(() => JdNativeTiming.Measure("gear.swap", () => RunSwap(window, ref request))); }
        finally { Gate.Release(); }
    }

    internal static async Task<IReadOnlyList<JdInventoryItem>?> Check(Process process, JdCharacter character, IReadOnlyList<JdInventoryItem> items)
    {
        // Only items that fit at least one assistant slot are sent to native code.
        var candidates = items.Where(x => JdAssistantStore.Slots.Any(x.Fits)).ToArray();
        // More than 1024 candidates returns null without calling native code.
        if (candidates.Length > 1024) return null;
        var entries = candidates.Select(x => new Entry
        {
            Pointer = (ulong)x.RuntimeAddress,
            Kind = x.Location == "Bag" ? 0 : 1,
            Index = x.Index,
            TemplateId = x.TemplateId,
            Result = -1
        }).ToArray();
        var request = new Request { Pid = (uint)process.Id, Role = (uint)character.RoleId };
        var window = process.MainWindowHandle;
        await Gate.WaitAsync();
        int result;
        try { result = await Task.Run(() => JdNativeTiming.Measure("gear.eligibility", () => CheckEligibility(window, ref request, entries, entries.Length))); }
        finally { Gate.Release(); }
        // Any native result other than 2 yields null, and no item gets a CanEquip value.
        if (result != 2) return null;
        // Entries line up with candidates by position, so entry i belongs to candidate i.
        // ToDictionary throws if two candidates share a Key.
        var eligible = candidates.Select((item, i) => (item.Key, entries[i].Result)).ToDictionary(x => x.Key, x => x.Result);
        // A Result of 1 becomes true and 0 becomes false. Anything else, including the untouched
        // -1, becomes null, as do items that were never sent.
        return items.Select(x => x with
        {
            CanEquip = eligible.TryGetValue(x.Key, out var value)
                ? value == 1 ? true : value == 0 ? false : null
                : null
        }).ToArray();
    }

    /// <summary>
    /// Field order and types set the memory layout the native side reads and writes. Reordering
    /// these fields breaks interop.
    /// </summary>
    private struct Entry
    {
        public ulong Pointer;
        public int Kind;
        public int Index;
        public int TemplateId;
        public int Result;
    }

    /// <summary>
    /// Passed to native code both by ref and in arrays, so field order and types must stay as they
    /// are.
    /// </summary>
    internal struct Request
    {
        public uint Magic, Pid, Controller, Role;
        public int SourceKind, Source, Target, TemplateId;
        public ulong SourcePointer, TargetPointer, Deadline;
        public int State;
    }
}
