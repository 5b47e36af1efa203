/*
 * Probes whether the PcapDotNet assemblies next to the application can be loaded and whether pcap
 * can list devices, then hands out per-device packet communicators that supply UDP and raw
 * communicators. Callers use the single Instance. Both public factory methods first read
 * IsPcapDLLFound, which checks for the three DLL files on disk and runs the load probe only the
 * first time all files are present. The probe result is then kept for the life of the process, so
 * later reads only repeat the file check. Communicators are cached per pcap device and reused, and
 * a cached entry is dropped once its device leaves the live device list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using AlviZo;
using PcapDotNet.Core;
using AlviZo.Online;
using static Torvitor.Logger;
using System.Linq;
using System.Runtime.InteropServices;


namespace MelneTra
{
    public class PcapService : IPcapService
    {
        /// <summary>
        /// Used to stop Windows from showing critical-error dialogs while the DLLs are loaded with
        /// LoadLibrary.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ErrorModes SetErrorMode(ErrorModes uMode);
        [Flags]
        public enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Created eagerly, and the constructor is private, so the probe flags and the communicator
        /// cache are shared by every caller.
        /// </summary>
        public static PcapService Instance { get; private set; } = new PcapService();
        public bool IsPcapDLLFound
        {
            get
            {
                // The file check runs on every read, so a DLL removed later makes this return
                // false even after a successful probe.
                if (!File.Exists(PcapDotNetBasePath) || !File.Exists(PcapDotNetCorePath) || !File.Exists(PcapDotNetPcktPath))
                {
                    // _IsPcapExist starts true, so the missing-files message is logged only once;
                    // after that the flag stays false until a load probe sets it again.
                    if (_IsPcapExist)
                    {
                        MainLogger.Info("PcapDotNet does not exist at paths:" + Environment.NewLine
                            + $"   \"{PcapDotNetBasePath}\" -> {File.Exists(PcapDotNetBasePath)}" + Environment.NewLine
                            + $"   \"{PcapDotNetCorePath}\" -> {File.Exists(PcapDotNetCorePath)}" + Environment.NewLine
                            + $"   \"{PcapDotNetPcktPath}\" -> {File.Exists(PcapDotNetPcktPath)}");
                    }
                    _IsPcapExist = false;
                    return false;
                }


                // Does nothing after the first attempt; the answer comes from the stored
                // _IsPcapDLLFound.
                TryLoadPCAPDriver();
                return _IsPcapDLLFound;
            }
        }
        /// <summary>
        /// Gates the one-time missing-files log and records whether LoadLibrary succeeded on all
        /// three files.
        /// </summary>
        private bool _IsPcapExist = true;
        private string PcapDotNetBasePath = AppContext.BaseDirectory + @"\PcapDotNet.Base.dll";
        private string PcapDotNetCorePath = AppContext.BaseDirectory + @"\PcapDotNet.Core.dll";
        private string PcapDotNetPcktPath = AppContext.BaseDirectory + @"\PcapDotNet.Packets.dll";

        /// <summary>
        /// Set in the finally block, so a probe that throws is not retried either.
        /// </summary>
        private bool _IsPcapTriedLoad;
        private bool _IsPcapDLLFound;

        /// <summary>
        /// One communicator per pcap device, shared by every UDP and raw communicator handed out
        /// for that device.
        /// </summary>
        List<PcapCommunicatorNetFramework> Communicators = new List<PcapCommunicatorNetFramework>();

        private PcapService() { }

        private void TryLoadPCAPDriver()
        {
            if (_IsPcapTriedLoad)
            {
                return;
            }
            IntPtr Base = IntPtr.Zero;
            IntPtr Core = IntPtr.Zero;
            IntPtr Pckt = IntPtr.Zero;
            try
            {
                // Set before loading so that a failed load comes back as a zero handle instead of
                // a system dialog.
                SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS);
                Base = LoadLibrary(PcapDotNetBasePath);
                Core = LoadLibrary(PcapDotNetCorePath);
                Pckt = LoadLibrary(PcapDotNetPcktPath);
                // All three handles must be non-zero; if any one load fails, device enumeration is
                // skipped and _IsPcapDLLFound stays false.
                _IsPcapExist = Base != IntPtr.Zero && Core != IntPtr.Zero && Pckt != IntPtr.Zero;
                MainLogger.Warn($"IsPcapInstalled={_IsPcapExist} (in folder {AppContext.BaseDirectory})!");

                if (_IsPcapExist)
                {
                    TryLoadPCAPDevices();
                }

                return;
            }
            catch(Exception ex)
            {
                MainLogger.Info($"Exc trying to load PcapDotNet libs = {ex}");
                return;
            }
            finally
            {
                // The handles are freed whether the probe succeeds or throws, because they were
                // only needed to test that the files load.
                _IsPcapTriedLoad = true;
                if (Base != IntPtr.Zero)
                {
                    FreeLibrary(Base);
                }
                if (Core != IntPtr.Zero)
                {
                    FreeLibrary(Core);
                }
                if (Pckt != IntPtr.Zero)
                {
                    FreeLibrary(Pckt);
                }
            }
        }

        private void TryLoadPCAPDevices()
        {
            try
            {
                // Reading AllLocalMachine makes the native pcap layer load, so a missing driver
                // shows up here as DllNotFoundException.
                if (LivePacketDevice.AllLocalMachine?.Any() is true)
                {
                    MainLogger.Info("Pcap Library linked!");
                }
                else
                {
                    MainLogger.Info("Pcap Library linked, but could not find any devices!");
                }
                // Counts as found even with zero devices; GetCommunicatorFor rejects the empty
                // case later.
                _IsPcapDLLFound = true;
            }
            catch (DllNotFoundException)
            {
                MainLogger.Info("SharpPcap failed to load. This is likely due to a missing pcap driver (e.g., WinPcap or Npcap).");
                _IsPcapDLLFound = false;
            }
            catch (Exception ex)
            {
                MainLogger.Info($"No Pcap Lib found! Ex = {ex}");
                _IsPcapDLLFound = false;
            }
        }

        public IUDPCommunicator CreateUDPPCAPCommunicator(NetworkDevice device, IPv4Addressation ipv4, ushort port)
        {
            // Returns null instead of throwing when pcap is unavailable; the raw factory below
            // does the same.
            if (!IsPcapDLLFound)
            {
                return null;
            }
            return _CreateUDPPCAPCommunicator(device, ipv4, port);
        }

        public IRawCommunicator GetRAWPCAPCommunicator(NetworkDevice device)
        {
            if (!IsPcapDLLFound)
            {
                return null;
            }
            return _CreateRAWPCAPCommunicator(device);
        }

        private IUDPCommunicator _CreateUDPPCAPCommunicator(NetworkDevice device, IPv4Addressation ipv4, ushort port)
        {
            // A null from GetCommunicatorFor (no devices, or no match) is passed on as a null
            // communicator.
            return GetCommunicatorFor(device)?.GenerateOnUDP(ipv4, port);
        }

        private IRawCommunicator _CreateRAWPCAPCommunicator(NetworkDevice device)
        {
            return GetCommunicatorFor(device)?.RawCommunicator;
        }

        PcapCommunicatorNetFramework GetCommunicatorFor(NetworkDevice device)
        {
            List<LivePacketDevice> rawdevices = null;
            try
            {
                // The device list is read fresh on each request so that the cache can be pruned
                // against the devices present now.
                rawdevices = LivePacketDevice.AllLocalMachine.ToList();
            }
            catch(Exception ex)
            {
                MainLogger.Info($"Get raw devices on create communicator => ex: {ex}");
                return null;
            }
            if (rawdevices == null)
            {
                MainLogger.Info($"Get raw devices on create communicator => null!");
                return null;
            }
            if(rawdevices.Count == 0)
            {
                MainLogger.Info($"Get raw devices on create communicator => no devices!");
                return null;
            }
            // Runs before matching, so a communicator for a vanished device is never returned.
            Communicators.RemoveAll(existing => !(rawdevices.Contains(existing.PcapDevice)));

            // Matches by substring, and the first hit wins: a device whose Name embeds the
            // interface Id inside a longer string still matches that interface.
            var pcapDevice = rawdevices.FirstOrDefault(item => item.Name.Contains(device.NetwInterface.Id));

            if(pcapDevice == null)
            {
                MainLogger.Info($"Get raw devices on create communicator { device.FullDescription } => device not found!");
                return null;
            }

            // Reuses the cached communicator for this device, so repeated calls for the same
            // interface share one instance.
            var comm = Communicators.FirstOrDefault(existing => existing.PcapDevice == pcapDevice);
            if(comm == null)
            {
                comm = new PcapCommunicatorNetFramework(pcapDevice, device);
                Communicators.Add(comm);
            }
            return comm;
        }
    }
}
