/*
 * Drives the front panel service through OnStart and OnStop against a simulated machine: Computer
 * reads sensors from sensors.txt, and Ring0 serves the panel's 256 registers from panel.bin. The
 * constructor gives each test a clean state: an emptied event log directory, no registry settings,
 * zeroed registers and no sensors. Dispose stops the service afterwards. Helpers seed and read
 * back registers, poll for a register condition, read logged messages and write settings. Tests
 * then check log text, register bytes, installer properties and Panel's accessors.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The tests share sensors.txt, panel.bin, the event log and the service's registry key.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FrontPanelService
{
    public class FrontPanelServiceTests : IDisposable
    {
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\Front Panel Service";

        private readonly string eventLogDirectory = Path.GetFullPath("eventlog");

        private readonly TestService service = new TestService();

        /// <summary>
        /// Makes OnStart and OnStop callable, as the service host calls them.
        /// </summary>
        private class TestService : FrontPanelService
        {
            public void CallOnStart() => OnStart(new string[0]);

            public void CallOnStop() => OnStop();
        }

        public FrontPanelServiceTests()
        {
            if (Directory.Exists(eventLogDirectory))
            {
                Directory.Delete(eventLogDirectory, true);
            }
            // Points the Mono event log at a fresh local directory, so LoggedMessages sees only
            // this test's entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLogDirectory);
            // Passing false means an absent key is no error, so the first test can run on a clean
            // machine.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            File.WriteAllBytes("panel.bin", new byte[0x100]);
            File.WriteAllText("sensors.txt", "");
        }

        public void Dispose()
        {
            // Stops the service even when an assertion failed, then pauses before the next test
            // rewrites the shared files.
            service.CallOnStop();
            Thread.Sleep(100);
        }

        private static void SetRegisters(params (int Register, byte Value)[] values)
        {
            byte[] panel = new byte[0x100];
            foreach (var (register, value) in values)
            {
                panel[register] = value;
            }
            File.WriteAllBytes("panel.bin", panel);
        }

        private static byte[] Registers()
        {
            // FileShare.ReadWrite matches Ring0's stream, so this read can overlap a write made by
            // the running service.
            using (FileStream file = new FileStream("panel.bin", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] panel = new byte[0x100];
                file.Read(panel, 0, panel.Length);
                return panel;
            }
        }

        private static void WaitFor(Func<byte[], bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition(Registers()))
            {
                // Fails the test after five seconds rather than spinning forever when the awaited
                // register never changes.
                Assert.True(watch.ElapsedMilliseconds < 5000, "the panel's registers were not written in time");
                Thread.Sleep(50);
            }
        }

        private string[] LoggedMessages()
        {
            // Trailing NUL characters are trimmed from each message so they compare equal to plain
            // strings.
            return new EventLog("System").Entries.Cast<EventLogEntry>()
                .Select(entry => entry.Message.TrimEnd('\0'))
                .ToArray();
        }

        private static void SetSettings(int pollCycle, string featureDisable)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceKey))
            {
                key.SetValue("PollCycle", pollCycle);
                key.SetValue("FeatureDisable", featureDisable);
            }
        }

        [Fact]
        public void StartReadsTheSettingsAndLogsThem()
        {
            SetSettings(3600, "RAM");

            service.CallOnStart();

            Assert.Equal(
                new[] { "Service start", "Service running. PollCycle=3600, FeatureDisable=RAM" },
                LoggedMessages());
        }

        [Fact]
        public void StartFailsOnAZeroPollCycleAndLogsWhy()
        {
            SetSettings(0, "");

            Exception error = Assert.ThrowsAny<ArgumentException>(() => service.CallOnStart());

            // The second expected entry is the exception's own message.
            Assert.Equal(new[] { "Service start", error.Message }, LoggedMessages());
        }

        [Fact]
        public void PollSendsRequestedReadingsEachCycle()
        {
            // No settings: PollCycle 1 and every kind enabled. All four request bits are set.
            // The first sensor has no reading.
            SetRegisters((0x82, 0x0F));
            File.WriteAllText("sensors.txt",
                "CPU Temperature 1\nCPU Clock 0 3600\nCPU Temperature 0 45\nCPU Temperature 8 99\nGpuNvidia Temperature 0 61\nHDD Temperature 1 38\n");

            service.CallOnStart();
            // The HDD flags byte at 0x3A gets bit 1 for HDD slot 1. That sensor is the last line
            // of sensors.txt, so once the bit appears the other sensors have been written.
            WaitFor(panel => panel[0x3A] == 0x02);
            byte[] registers = Registers();
            // 3600 is 0x0E10. The low byte is 0x10 and the high byte 0x0E carries 0x80 on top,
            // giving 0x8E. Reading cpuFreq[0] back still expects 3600.
            Assert.Equal(new byte[] { 0x10, 0x8E }, registers.Skip(0x70).Take(2));
            Assert.Equal(45, registers[0x20]);
            // Only bit 0 is set. CPU Temperature 1 has no value, so slot 1 gets no flag.
            Assert.Equal(0x01, registers[0x38]);
            // CPU temperatures start at 0x20, so index 8 would land on 0x28, the GPU's slot 0.
            // Finding 61 there shows the reading at index 8 was not written.
            Assert.Equal(61, registers[0x28]);
            Assert.Equal(0x01, registers[0x39]);
            Assert.Equal(38, registers[0x31]);

            File.WriteAllText("sensors.txt", "CPU Temperature 0 52\n");
            WaitFor(panel => panel[0x20] == 52);
            service.CallOnStop();
            Thread.Sleep(100);

            // A fresh Panel over I2CPanelBus reads the clock back through Ring0 and panel.bin.
            Assert.Equal(3600, new Panel(new I2CPanelBus()).cpuFreq[0]);
        }

        [Fact]
        public void PollSkipsDisabledKindsAndUnrequestedComponents()
        {
            SetSettings(1, "GPU,HDD");
            // Only cpuFreq's request bit is set. The clock comes last in the traversal.
            SetRegisters((0x82, 0x02));
            File.WriteAllText("sensors.txt",
                "GpuAti Temperature 0 61\nHDD Temperature 0 38\nCPU Temperature 0 45\nCPU Clock 0 3600\n");

            service.CallOnStart();
            // 0x71 holds the clock's high byte. The clock is the last sensor, so by then the
            // disabled GPU and HDD lines and the unrequested CPU temperature have all been passed.
            WaitFor(panel => panel[0x71] == 0x8E);

            byte[] registers = Registers();
            Assert.Equal(0, registers[0x20]);
            Assert.Equal(0, registers[0x28]);
            Assert.Equal(0, registers[0x30]);
            Assert.Equal(new byte[3], registers.Skip(0x38).Take(3));
        }

        [Fact]
        public void StopLogsAndEndsPolling()
        {
            SetRegisters((0x82, 0x0F));
            File.WriteAllText("sensors.txt", "CPU Clock 0 3600\n");
            service.CallOnStart();

            service.CallOnStop();
            Thread.Sleep(1500);

            Assert.Equal("Service stop", LoggedMessages().Last());
            // The expected zero at 0x70 means the clock's low byte was never written after the
            // stop.
            Assert.Equal(0, Registers()[0x70]);
        }

        [Fact]
        public void InstallerRegistersTheServiceWhoseKeyHoldsTheSettings()
        {
            Assert.True(typeof(ProjectInstaller).GetCustomAttributes(typeof(RunInstallerAttribute), false)
                .Cast<RunInstallerAttribute>().Single().RunInstaller);

            ProjectInstaller installer = new ProjectInstaller();
            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            // The service name must equal the registry key's last segment, the key that
            // SetSettings writes.
            Assert.Equal(ServiceKey.Split('\\').Last(), serviceInstaller.ServiceName);
            Assert.Equal("Front Panel Service", serviceInstaller.DisplayName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void PanelReadsItsIdentityAndTakesCommands()
        {
            SetRegisters((0x00, (byte)'F'), (0x01, (byte)'P'), (0x02, (byte)'N'), (0x03, (byte)'L'), (0x04, 3), (0x81, 0x01));
            Panel panel = new Panel(new I2CPanelBus());

            Assert.Equal("FPNL", panel.Sig);
            Assert.Equal(3, panel.LayoutVer);
            // Register 0x81 was seeded with 0x01, so requests count as pending.
            Assert.True(panel.IsPendingRequests());
            panel.Reset();
            Assert.Equal(0x01, Registers()[0x80]);
            panel.ResetToDFU();
            Assert.Equal(0x02, Registers()[0x80]);
            // hddSize has no request bit, so it is written although 0x82 is clear.
            panel.hddSize[1] = 1000;
            // 1000 is 0x03E8. Slot 1 starts at 0x62, two bytes past 0x60, and the high byte again
            // carries 0x80.
            Assert.Equal(new byte[] { 0xE8, 0x83 }, Registers().Skip(0x62).Take(2));
            Assert.Equal(1000, panel.hddSize[1]);
        }

        [Fact]
        public void ComponentWritesKeepTheOtherSlotsFlagsAndRejectSlotsBeyondTheRange()
        {
            SetRegisters((0x82, 0x04), (0x38, 0x01));
            Panel panel = new Panel(new I2CPanelBus());

            panel.cpuTemp[2] = 50;

            Assert.Equal(50, Registers()[0x22]);
            // Slot 2 sets bit 0x04 and the seeded bit 0x01 stays, giving 0x05.
            Assert.Equal(0x05, Registers()[0x38]);
            // Slots run from 0 to 7, so index 8 is rejected on write as well as on read.
            Assert.Throws<ArgumentOutOfRangeException>(() => panel.cpuTemp[8] = 50);
            Assert.Throws<ArgumentOutOfRangeException>(() => panel.cpuFreq[8]);
        }
    }
}
