/*
 * Drives a native bridge through Configure, using a fixed-layout Packet, and listens for a
 * registered window message on the dispatcher thread. Update is called repeatedly and is throttled
 * to one bridge call per 150 ms. It sends operation 0 to enable the charm rules and gear skills, 6
 * to suspend or 2 otherwise. CompleteTrigger answers a cast token with operation 5, Pause sends 6,
 * and Stop unhooks the message filter. The gate semaphore serializes every Configure call, and a
 * result of 2 is the only one treated as success.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Lanvevex;

internal sealed class JdSkillNative
{
    private Process process;
    private readonly uint notifyThread;
    private readonly uint castMessage;
    private bool listening;
    private Action<int, uint>? castCallback;
    private int[] enabledGear;
    private bool castAllowed;
    /// <summary>
    /// Held around each Configure call in Update, CompleteTrigger and Pause, so only one packet is
    /// in flight at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// busy and next throttle Update: while a call runs, or until next, later calls only refresh
    /// the cast fields.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set after a successful enable or suspend and cleared after a successful operation 2. While
    /// armed, Update still calls the bridge even with nothing to enable, and Pause does nothing
    /// when it is not armed.
    /// </summary>
    private bool armed;
    private bool stopped;
    private DateTime next;
    private uint lastDispatches;

    [DllImport("JdSkillBridge8.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Configure(nint window, ref Packet packet);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    public JdSkillNative(Process process)
    {
        this.process = process;
        // The id of the constructing thread is sent to the bridge in Reserved.
        notifyThread = GetCurrentThreadId();
        castMessage = RegisterWindowMessageW("LANVEVEX.JD2209.SkillCast.v8");
        enabledGear = [];
    }

    /// <summary>
    /// Runs for every message the dispatcher filters and marks only the registered cast message as
    /// handled. The skill arrives in wParam and the token in lParam, and they are forwarded only
    /// when casting is allowed, the token is nonzero and the skill is in the current gear list.
    /// </summary>
    private void OnCast(ref MSG message, ref bool handled)
    {
        if (message.message != castMessage) return;
        handled = true;
        var skill = (int)message.wParam.ToInt64();
        var token = (uint)message.lParam.ToInt64();
        if (stopped || !castAllowed || token == 0 || !enabledGear.Contains(skill)) return;
        PendingToken = token;
        castCallback?.Invoke(skill, token);
    }

    internal uint PendingToken { get; private set; }


    /// <summary>
    /// async void: exceptions inside the try become a status message plus a 5-second back-off, and
    /// callers cannot await it. The cast fields above are refreshed on every call, including
    /// throttled ones, so OnCast sees the latest state.
    /// </summary>
    internal async void Update(JdCharacter? character, (JdSkillCharmRule Rule, JdInventoryItem Item)[] rules,
        int[] gearSkills, bool allowed, bool suspend,
        Action<string> status, Action<int,uint> pending)
    {
        castAllowed = allowed && character is not null && !suspend;
        enabledGear = gearSkills;
        castCallback = pending;
        if (!listening && !stopped)
        {
            ComponentDispatcher.ThreadFilterMessage += OnCast;
            listening = true;
        }
        if (stopped || busy || DateTime.UtcNow < next) return;
        // Enabling needs at least one rule or gear skill, at most 32 of each to fit the fixed
        // arrays, and a nonzero runtime address on every rule item.
        bool enable = allowed && character is not null && (rules.Length != 0 || gearSkills.Length != 0) &&
            gearSkills.Length <= 32 && rules.Length <= 32 &&
            rules.All(x => x.Item.RuntimeAddress != 0);
        if (!enable && !armed) return;
        busy = true;
        // next is set before awaiting, so further calls within 150 ms skip the bridge.
        next = DateTime.UtcNow.AddMilliseconds(150);
        try
        {
            await gate.WaitAsync();
            try
            {
            // Stop may have run while this call waited on the gate.
            if (stopped) return;
            // Both arrays are always allocated at 32 elements so marshalling matches SizeConst,
            // even when no rules are sent.
            var packet = new Packet
            {
                Pid = (uint)process.Id,
                Controller = (uint)Environment.ProcessId,
                Role = (uint)(character?.RoleId ?? 0),
                Reserved = notifyThread,
                Operation = (uint)(enable ? 0 : suspend ? 6 : 2),
                RuleCount = (uint)(enable ? rules.Length : 0),
                Rules = new Rule[32],
                GearSkills = new int[32]
            };
            if (enable)
            { packet.GearCount = (uint)gearSkills.Length; Array.Copy(gearSkills, packet.GearSkills, gearSkills.Length); }
            if (enable)
                for (int i = 0; i < rules.Length; i++)
                    packet.Rules[i] = new Rule
                    {
                        Pointer = (ulong)rules[i].Item.RuntimeAddress,
                        TemplateId = rules[i].Item.TemplateId,
                        Skill = rules[i].Rule.SkillId
                    };
            var window = process.MainWindowHandle;
            // The lambda captures packet and passes it by ref, so values the bridge writes back
            // (PendingToken, PendingSkill, LastResult, Dispatches) are read from this local
            // afterwards.
            int result = await Task.Run(() => JdNativeTiming.Measure("skill." + packet.Operation,
                () => Configure(window, ref packet)));
            // Only result 2 changes armed. For example, with enable and suspend both false, a
            // result of 2 sets armed to false; any other result leaves it as it was.
            armed = result == 2 ? enable || suspend : armed;
            PendingToken = result == 2 && enable ? packet.PendingToken : 0;
            if (PendingToken != 0)
            {
                pending(unchecked((int)packet.PendingSkill), PendingToken);
            }
            if (result != 2)
            {
                status("Skill rule paused: bridge unavailable.");
                JdMainOverlay.Log("Skill bridge result=" + result + " pid=" + process.Id);
                return;
            }
            if (enable)
            {
                status(packet.LastResult < 0 ? "Last Charm request skipped; skill was not blocked." : "Skill Charm rule ready.");
                // Logs only when the dispatch counter changes, so repeated Updates do not repeat
                // the line.
                if (packet.Dispatches != lastDispatches)
                {
                    lastDispatches = packet.Dispatches;
                    JdMainOverlay.Log("Skill Charm request dispatched pid=" + process.Id + " count=" + lastDispatches);
                }
            }
            } finally { gate.Release(); }
        }
        catch (Exception ex)
        {
            status("Skill rule paused: bridge unavailable.");
            JdMainOverlay.Log("Skill bridge: " + ex.GetType().Name);
            // After an exception the next attempt waits 5 seconds instead of 150 ms.
            next = DateTime.UtcNow.AddSeconds(5);
        }
        finally { busy = false; }
    }

    /// <summary>
    /// PendingToken is cleared whatever the bridge returns; true means the result was 2.
    /// </summary>
    internal async Task<bool> CompleteTrigger(uint token)
    {
        await gate.WaitAsync();
        try
        {
            var packet = new Packet
            {
                Pid = (uint)process.Id,
                Controller = (uint)Environment.ProcessId,
                Operation = 5,
                ResolveToken = token,
                Rules = new Rule[32],
                GearSkills = new int[32]
            };
            var window = process.MainWindowHandle;
            int result = await Task.Run(() => JdNativeTiming.Measure("skill." + packet.Operation,
                () => Configure(window, ref packet)));
            PendingToken = 0;
            JdMainOverlay.Log("Skill gear trigger acknowledged token=" + token + " result=" + result);
            return result == 2;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Throws if the bridge does not return 2, and leaves armed unchanged in either case.
    /// </summary>
    internal async Task Pause()
    {
        await gate.WaitAsync();
        try
        {
            if (!armed) return;
            var packet = new Packet { Pid = (uint)process.Id, Controller = (uint)Environment.ProcessId,
                Operation = 6, Rules = new Rule[32], GearSkills = new int[32] };
            var window = process.MainWindowHandle;
            int result = await Task.Run(() => JdNativeTiming.Measure("skill." + packet.Operation,
                () => Configure(window, ref packet)));
            if (result != 2) throw new InvalidOperationException("Skill rule could not be paused. Try again.");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// stopped is set before unhooking, so an Update still waiting on the gate returns without
    /// calling the bridge.
    /// </summary>
    internal void Stop()
    {
        stopped = true;
        if (!listening) return;
        ComponentDispatcher.ThreadFilterMessage -= OnCast;
        listening = false;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Packet
    {
        public uint Magic, Pid, Role, Operation;
        public ulong Deadline;
        public int State;
        public uint Controller, RuleCount;
        public int LastResult;
        public uint Dispatches, Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Rule[] Rules;
        public uint GearCount, PendingSkill, PendingToken, ResolveToken;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public int[] GearSkills;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rule
    {
        /// <summary>
        /// One entry per charm rule: the item's runtime address, its template id and the skill it
        /// applies to.
        /// </summary>
        public ulong Pointer;
        public int TemplateId, Skill;
    }
}
