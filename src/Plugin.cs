/*
 * Installs a Harmony prefix on receive methods in the Dissonance Unity_NFGO integration namespace,
 * and drops incoming voice packets that break size or format limits. TryPatch scans loaded
 * assemblies for methods that take a FastBufferReader plus a ulong or ushort sender. Prefix maps
 * those parameters, skips the local client's own packets and hands the reader to Inspect, which
 * copies the unread bytes and leaves the reader's position unchanged. Validate then dispatches on
 * a type byte after the magic header to per-type checks that read through Wire, and any non-null
 * string it returns is a drop reason that LogDrop reports. Exceptions in Prefix or while copying
 * the buffer let the packet through, while a body that ends too early is dropped as malformed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;

[BepInPlugin(ModGuid, "Screw this guy", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also serves as the Harmony instance id, so UnpatchSelf in OnDestroy removes only the patches
    /// made here.
    /// </summary>
    public const string ModGuid = "com.you.screwthisguy";

    // Bounds on client-supplied values.
    private const int MaxNameLength = 64;
    private const int MaxRoomNameLength = 128;
    private const int MaxRooms = 32;
    private const int MaxRelayTargets = 64;
    private const int MaxFrameSize = 5760; // 120 ms at 48 kHz
    private const int MaxPacketsPerSecond = 200;
    /// <summary>
    /// A declared rate must equal one of these exactly, for example 48000 passes and 44100 is
    /// rejected.
    /// </summary>
    private static readonly int[] SampleRates = { 8000, 12000, 16000, 24000, 48000 };

    private const ushort Magic = 0x8BC7;

    internal static ManualLogSource Log;
    private static Harmony harmony;
    /// <summary>
    /// While this stays zero, Update keeps calling TryPatch; once any method is patched, retries
    /// stop.
    /// </summary>
    private static int patched;
    /// <summary>
    /// An assembly is recorded only after its types were obtained, so an assembly whose GetTypes
    /// failed outright is retried on the next attempt, and a recorded one is never patched twice.
    /// </summary>
    private static readonly HashSet<Assembly> scannedAssemblies = new HashSet<Assembly>();
    private static readonly Dictionary<MethodBase, ParamMap> paramMaps = new Dictionary<MethodBase, ParamMap>();
    private float nextPatchTry;

    void Awake()
    {
        // Hides the plugin's GameObject from the hierarchy and keeps it out of saved scenes.
        gameObject.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        Log = Logger;
        harmony = new Harmony(ModGuid);
        TryPatch();
    }

    void Update()
    {
        // Retries every three seconds of unscaled time, which covers an integration assembly that
        // loads after Awake.
        if (patched == 0 && UnityEngine.Time.unscaledTime > nextPatchTry)
        {
            nextPatchTry = UnityEngine.Time.unscaledTime + 3f;
            TryPatch();
        }
    }

    void OnDestroy()
    {
        try { if (harmony != null) harmony.UnpatchSelf(); }
        catch (Exception e) { if (Log != null) Log.LogWarning("Unpatch failed: " + e.Message); }
    }

    private void TryPatch()
    {
        // Prefix is found by name, so it must stay public and static or this lookup finds nothing.
        var prefix = new HarmonyMethod(typeof(Plugin).GetMethod(
            "Prefix", BindingFlags.Public | BindingFlags.Static));

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (scannedAssemblies.Contains(asm)) continue;

            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                // Keeps whichever types did load instead of skipping the whole assembly.
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch { continue; }
            scannedAssemblies.Add(asm);

            foreach (var t in types)
            {
                if (t.Namespace == null || !t.Namespace.StartsWith("Dissonance.Integrations.Unity_NFGO")) continue;
                if (t.ContainsGenericParameters) continue;

                MethodInfo[] methods;
                try
                {
                    methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch { continue; }

                foreach (var m in methods)
                {
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    if (!IsCandidate(m)) continue;
                    try
                    {
                        harmony.Patch(m, prefix: prefix);
                        patched++;
                        Log.LogInfo("Patched " + t.FullName + "." + m.Name);
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning("Patch failed " + t.FullName + "." + m.Name + ": " + e.Message);
                    }
                }
            }
        }
    }

    // Receive handlers take a FastBufferReader plus the sender.
    private static bool IsCandidate(MethodBase m)
    {
        // Any ulong or ushort counts as a sender here, so (FastBufferReader reader, ulong id)
        // qualifies while a method with only a reader does not.
        bool hasReader = false, hasSender = false;
        foreach (var p in m.GetParameters())
        {
            if (p.ParameterType == typeof(FastBufferReader)) hasReader = true;
            else if (p.ParameterType == typeof(ulong) || p.ParameterType == typeof(ushort)) hasSender = true;
        }
        return hasReader && hasSender;
    }

    // Parameter positions are computed once per method so the hot path does no
    // per-packet reflection work.
    private static ParamMap BuildParamMap(MethodBase m)
    {
        // -1 marks a parameter not found, and Prefix lets the packet through when either index is
        // -1.
        var map = new ParamMap { Sender = -1, Reader = -1 };
        var ps = m.GetParameters();
        for (int i = 0; i < ps.Length; i++)
        {
            var pt = ps[i].ParameterType;
            if (map.Reader < 0 && pt == typeof(FastBufferReader)) map.Reader = i;
            else if (pt == typeof(ulong) || pt == typeof(ushort))
            {
                // The first integer parameter is taken; a later one replaces it only if its name
                // mentions sender, client or from, so (ushort channel, ulong senderId,
                // FastBufferReader r) maps Sender to 1.
                if (map.Sender < 0) map.Sender = i;
                else
                {
                    string n = (ps[i].Name ?? string.Empty).ToLowerInvariant();
                    if (n.Contains("sender") || n.Contains("client") || n.Contains("from")) map.Sender = i;
                }
            }
        }
        return map;
    }

    /// <summary>
    /// Harmony injects the original method and its arguments; returning false skips the original
    /// handler, which is how a packet is dropped.
    /// </summary>
    public static bool Prefix(MethodBase __originalMethod, object[] __args)
    {
        try
        {
            ParamMap map;
            // Parameter maps are cached per patched method, so BuildParamMap runs once per method.
            if (!paramMaps.TryGetValue(__originalMethod, out map))
            {
                map = BuildParamMap(__originalMethod);
                paramMaps[__originalMethod] = map;
            }
            if (map.Sender < 0 || map.Reader < 0) return true;

            var nm = NetworkManager.Singleton;
            object senderBox = __args[map.Sender];
            // A boxed value unboxes only to its exact type, so a boxed ushort needs its own cast
            // before widening to ulong.
            ulong sender = senderBox is ushort ? (ushort)senderBox : (ulong)senderBox;

            // With no NetworkManager there is no local id to compare against, so the packet is
            // passed on.
            if (nm == null || sender == nm.LocalClientId) return true; // our own echo

            var reader = (FastBufferReader)__args[map.Reader];
            string why = Inspect(__originalMethod, reader, sender, nm.IsServer);
            if (why == null) return true;

            LogDrop(sender, why);
            return false;
        }
        catch (Exception e)
        {
            // Only the first exception is logged, so a recurring fault cannot flood the log every
            // packet.
            if (!loggedPrefixError)
            {
                loggedPrefixError = true;
                Log.LogWarning("Prefix error (further errors suppressed): " + e);
            }
            // Fail open: a bug in the filter must not drop valid traffic.
            return true;
        }
    }
    private static bool loggedPrefixError;

    private static string Inspect(MethodBase m, FastBufferReader r, ulong sender, bool isServer)
    {
        // Only NamedMessageHandler gets the rate limit and the length-prefixed body; other
        // handlers are read from the position to the end.
        bool named = m.Name == "NamedMessageHandler";

        // Flooding could otherwise fill every inbox on the server from one sender.
        if (named && isServer && CountPacket(sender) > MaxPacketsPerSecond)
            return "packet flood (over " + MaxPacketsPerSecond + "/s)";

        // The position is saved so the finally block can restore it and the original handler reads
        // the same bytes.
        int position = r.Position;
        int length = r.Length;
        byte[] content;
        try
        {
            r.Seek(position);

            if (named)
            {
                if (length - position < 4) return null;
                byte a, b, c, d;
                r.ReadByteSafe(out a); r.ReadByteSafe(out b);
                r.ReadByteSafe(out c); r.ReadByteSafe(out d);
                // The length prefix is little-endian, so bytes 0x10 0 0 0 declare 16; if only 12
                // bytes follow, the packet is dropped as a fake length.
                uint declared = (uint)a | ((uint)b << 8) | ((uint)c << 16) | ((uint)d << 24);
                int actual = length - position - 4;
                if (declared > actual)
                    return "fake length: declared " + declared + ", actual " + actual;
                // The allocation is bounded by the bytes actually remaining, since a larger
                // declared length was rejected above.
                content = new byte[declared];
                if (declared > 0) r.ReadBytesSafe(ref content, (int)declared, 0);
            }
            else
            {
                int size = length - position;
                // Fewer than three bytes cannot hold the magic and type byte, so such packets pass
                // unchecked.
                if (size < 3) return null;
                content = new byte[size];
                r.ReadBytesSafe(ref content, size, 0);
            }
        }
        catch { return null; }
        finally
        {
            try { r.Seek(position); } catch { }
        }

        return Validate(content);
    }

    /// <summary>
    /// One entry per sender id, never removed.
    /// </summary>
    private static readonly Dictionary<ulong, Rate> rates = new Dictionary<ulong, Rate>();

    private class Rate { public long WindowStart; public int Count; }

    private static int CountPacket(ulong sender)
    {
        // Milliseconds from a 64-bit monotonic clock, which does not wrap as the 32-bit tick count does.
        long now = System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        Rate r;
        if (!rates.TryGetValue(sender, out r)) { r = new Rate { WindowStart = now }; rates[sender] = r; }
        // Fixed one-second windows: with a window starting at 0 ms, the 201st packet at 900 ms
        // gets 201 and is dropped, and a packet at 1000 ms resets the count to 1. Dropped packets
        // also count.
        if (now - r.WindowStart >= 1000) { r.WindowStart = now; r.Count = 0; }
        return ++r.Count;
    }

    // ---- packet validation -------------------------------------------

    private static string Validate(byte[] data)
    {
        // Wire throws FormatException whenever a read would run past the end, which turns a
        // truncated packet into a drop.
        try
        {
            var w = new Wire(data);
            if (w.Left < 3) return null;
            if (w.U16() != Magic) return null; // not one of our packets; pass through untouched

            // Types without a case here pass through unchecked.
            switch (w.U8())
            {
                case 1: return CheckClientState(w);
                case 4: return CheckHandshake(w);
                case 7:
                case 8: return CheckRelay(w);
                case 9: return CheckDelta(w);
                default: return null;
            }
        }
        catch (FormatException) { return "malformed packet"; }
    }

    private static string CheckHandshake(Wire w)
    {
        string e = CheckCodec(w);
        if (e != null) return e;
        return CheckName(w.Str());
    }

    private static string CheckClientState(Wire w)
    {
        // Values that are not checked are still read, to advance past them in order: a u32, the
        // name, a u16, the codec fields, then a u16 room count and that many room strings.
        w.U32();
        string name = w.Str();
        w.U16();
        string e = CheckName(name);
        if (e != null) return e;
        e = CheckCodec(w);
        if (e != null) return e;

        int count = w.U16();
        // The count is checked before the loop, so at most MaxRooms strings are ever read.
        if (count > MaxRooms) return count + " rooms (limit " + MaxRooms + ")";
        for (int i = 0; i < count; i++)
        {
            string room = w.Str();
            // A null room name is accepted, unlike a null player name.
            if (room != null && room.Length > MaxRoomNameLength)
                return "room name is " + room.Length + " characters";
        }
        return null;
    }

    private static string CheckDelta(Wire w)
    {
        w.U32();
        w.U8();
        w.U16();
        string room = w.Str();
        if (room != null && room.Length > MaxRoomNameLength) return "room name is " + room.Length + " characters";
        return null;
    }

    private static string CheckRelay(Wire w)
    {
        w.U32();
        // The count is a single byte, so up to 255; each target is two bytes skipped below.
        int n = w.U8();
        if (n > MaxRelayTargets) return n + " relay targets (limit " + MaxRelayTargets + ")";
        for (int i = 0; i < n; i++) w.U16();

        // The relayed payload is itself a packet; one without the magic header passes, one with it
        // may only carry types 2, 3 or 11.
        var inner = new Wire(w.Bytes());
        if (inner.Left < 3 || inner.U16() != Magic) return null;
        byte type = inner.U8();
        if (type != 2 && type != 3 && type != 11)
            return "packet type " + type + " not allowed inside a relay";
        return null;
    }

    private static string CheckCodec(Wire w)
    {
        // All three codec fields are read before any check, so the reader ends past them even when
        // a value is rejected.
        byte codec = w.U8();
        uint frame = w.U32();
        uint rate = w.U32();
        if (codec > 1) return "unknown codec " + codec;
        if (frame == 0 || frame > MaxFrameSize) return "frame size " + frame + " (limit " + MaxFrameSize + ")";
        // Rates above int.MaxValue are rejected before the cast to int, which would otherwise turn
        // them negative.
        if (rate > int.MaxValue || Array.IndexOf(SampleRates, (int)rate) < 0)
            return "sample rate " + rate;
        return null;
    }

    private static string CheckName(string name)
    {
        if (name == null) return "name is null";
        if (name.Length > MaxNameLength)
            return "name is " + name.Length + " characters (limit " + MaxNameLength + ")";
        return null;
    }

    private static readonly HashSet<string> logged = new HashSet<string>();
    private static void LogDrop(ulong sender, string why)
    {
        // Each sender and reason pair is logged once, up to 500 distinct pairs; reasons embedding
        // numbers make separate pairs, and after the cap nothing more is logged.
        if (logged.Count < 500 && logged.Add(sender + "|" + why))
            Log.LogWarning("Dropped packet from " + sender + ": " + why);
    }

    // Reads the fixed-width big-endian values of the packet format.
    private sealed class Wire
    {
        private readonly byte[] b;
        private int i;

        public Wire(byte[] data) { b = data; }
        public int Left { get { return b.Length - i; } }

        /// <summary>
        /// The n &lt; 0 test rejects negative counts outright rather than letting them pass the
        /// length comparison.
        /// </summary>
        private void Need(int n) { if (n < 0 || Left < n) throw new FormatException(); }

        public byte U8() { Need(1); return b[i++]; }

        public ushort U16()
        {
            Need(2);
            // Big-endian, unlike the length prefix in Inspect: bytes 0x01 0x02 give 258.
            ushort v = (ushort)((b[i] << 8) | b[i + 1]);
            i += 2;
            return v;
        }

        public uint U32()
        {
            Need(4);
            uint v = ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3];
            i += 4;
            return v;
        }

        // A 16-bit length prefix of n + 1 followed by UTF-8, or 0 for null.
        public string Str()
        {
            // A prefix of 6 reads 5 bytes of UTF-8, and a prefix of 1 yields an empty string.
            int n = U16();
            if (n == 0) return null;
            Need(n - 1);
            string s = System.Text.Encoding.UTF8.GetString(b, i, n - 1);
            i += n - 1;
            return s;
        }

        // A 16-bit count followed by the bytes.
        public byte[] Bytes()
        {
            int n = U16();
            Need(n);
            // The bytes are copied into a new array, so the inner Wire in CheckRelay reads from
            // its own buffer.
            byte[] d = new byte[n];
            Buffer.BlockCopy(b, i, d, 0, n);
            i += n;
            return d;
        }
    }

    /// <summary>
    /// Indices into Harmony's __args array for the sender and reader parameters.
    /// </summary>
    private struct ParamMap { public int Sender, Reader; }
}
