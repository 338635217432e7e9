// Stands in for the hardware-monitoring library's Ring0 I/O port access and the device behind
// it: the SMBus host controller at 0xEFA0, with the front panel as its one device, at address
// 0x21. The panel's 256 registers are the bytes of panel.bin in the working directory.
using System.IO;

namespace OpenHardwareMonitor.Hardware
{
    public static class Ring0
    {
        private const uint HST_STS = 0xEFA0;
        private const uint HST_CNT = 0xEFA2;
        private const uint HST_CMD = 0xEFA3;
        private const uint XMIT_SLVA = 0xEFA4;
        private const uint HST_D0 = 0xEFA5;

        private const byte PanelAddress = 0x21;

        private static readonly byte[] ports = new byte[0x10000];

        /// <summary>
        /// Port access needs no driver here.
        /// </summary>
        public static void Open()
        {
        }

        public static byte ReadIoPort(uint port)
        {
            return ports[port];
        }

        /// <summary>
        /// HST_STS bits are cleared by writing 1s to them. Writing 0x48 to HST_CNT moves one byte
        /// between HST_D0 and panel register HST_CMD: bit 0 of XMIT_SLVA set reads, clear writes.
        /// </summary>
        public static void WriteIoPort(uint port, byte value)
        {
            ports[port] = port == HST_STS ? (byte)(ports[port] & ~value) : value;
            if (port != HST_CNT || value != 0x48)
            {
                return;
            }
            if (ports[XMIT_SLVA] >> 1 != PanelAddress)
            {
                // No device answers: DEV_ERR.
                ports[HST_STS] = 0x04;
                return;
            }
            using (FileStream panel = new FileStream("panel.bin", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                if (panel.Length < 0x100)
                {
                    panel.SetLength(0x100);
                }
                panel.Position = ports[HST_CMD];
                if ((ports[XMIT_SLVA] & 0x1) == 0x1)
                {
                    ports[HST_D0] = (byte)panel.ReadByte();
                }
                else
                {
                    panel.WriteByte(ports[HST_D0]);
                }
            }
            // The transfer is done and the busy bit is clear: INTR.
            ports[HST_STS] = 0x02;
        }
    }
}
