/*
 * Starts the plant as a separate process inside a network namespace and hands it the module list
 * as a JSON file. It collects the plant's standard output lines so tests can wait for what the
 * modules logged. Start waits for a "ready" line, and if none comes it disposes the plant and
 * throws. Dispose kills the process and deletes the file. The static helpers go through
 * ISMaster.Current, which must have exactly one device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using AlviZo.Online;

namespace AlviZo.Tests
{
    /// <summary>One module of a plant scenario (see stubs/Plant/Module.cs).</summary>
    public sealed class ModuleSpec
    {
        /// <summary>
        /// Property names go unchanged into the scenario JSON, so renaming one changes what the
        /// plant reads.
        /// </summary>
        public uint Serial { get; set; }
        public string Ip { get; set; }
        public string Mask { get; set; } = "255.255.255.0";
        public byte Subtype { get; set; } = 0x90;
        public int[] Fw { get; set; } = { 107, 2 };
        public byte FirstLast { get; set; }
        public uint LockBits { get; set; }
        public string ProfinetName { get; set; } = "";
        public object[] Functions { get; set; } = Array.Empty<object>();
        public int[] ProcessData { get; set; } = Array.Empty<int>();
        public uint[] Left { get; set; } = Array.Empty<uint>();
        public uint[] Right { get; set; } = Array.Empty<uint>();
        public bool OldFirmware { get; set; }
        /// <summary>
        /// The serial of the cable's gateway; a gateway gives its own serial.
        /// </summary>
        public uint Cable { get; set; }
        public double Distance { get; set; }
        public ushort InternalDelay { get; set; } = 80;
        public bool Mute { get; set; }
    }

    /// <summary>
    /// The plant (the module stand-in) running on the other end of the private wire, started in
    /// its namespace as the README's test command lays it out (PLANT_NETNS, PLANT_IFACE, PLANT_DLL).
    /// </summary>
    public sealed class Plant : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Written from the output event's thread and read by tests, so every access takes the
        /// lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// GetTempFileName creates the file, and Dispose deletes it.
        /// </summary>
        private readonly string _scenario = Path.GetTempFileName();

        /// <summary>The library's adapter on the wire.</summary>
        public static NetworkDevice Adapter => ISMaster.Current.AvailableDevices.Single();

        /// <summary>An address on the adapter's subnet.</summary>
        public static string Ip(int host) => $"{Adapter.MainIPAddr.StrSubnet}.{host}";

        private Plant(ModuleSpec[] modules)
        {
            File.WriteAllText(_scenario, JsonSerializer.Serialize(new { Modules = modules }));
            var start = new ProcessStartInfo("ip") { RedirectStandardOutput = true, UseShellExecute = false };
            // Runs "ip netns exec <namespace> dotnet <dll> <interface> <scenario>"; ArgumentList
            // passes each part without quoting.
            foreach (var arg in new[] { "netns", "exec", Setting("PLANT_NETNS"), "dotnet", Setting("PLANT_DLL"), Setting("PLANT_IFACE"), _scenario })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            // Data is null when the stream closes, and that event is skipped.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        public static Plant Start(params ModuleSpec[] modules)
        {
            var plant = new Plant(modules);
            // Allows 20 s for the process to come up. A plant that never prints "ready" is killed
            // before the exception is thrown.
            if (!plant.WaitFor(line => line.StartsWith("ready"), 20000))
            {
                plant.Dispose();
                throw new InvalidOperationException("The plant did not start.");
            }
            return plant;
        }

        public static string Setting(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh");

        /// <summary>
        /// Returns a copy, so callers can enumerate it while new lines arrive.
        /// </summary>
        public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToList(); } }

        /// <summary>
        /// Rechecks the whole log every 10 ms until a line matches or timeoutMs has passed.
        /// </summary>
        public bool WaitFor(Func<string, bool> match, int timeoutMs = 3000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (Lines.Any(match)) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>The adapter's node of that serial.</summary>
        public static NodeLocal Node(uint serial) => Adapter.Nodes.Single(n => n.NodeSerialNumber == serial);

        /// <summary>Discovers and returns the adapter's node of that serial.</summary>
        public static NodeLocal Discovered(uint serial)
        {
            ISMaster.Current.Discover();
            return Node(serial);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. The exception for an already exited process
            // is ignored so that the wait and the file deletion still run.
            try { _process.Kill(true); } catch (InvalidOperationException) { }
            _process.WaitForExit();
            File.Delete(_scenario);
        }
    }
}
