/*
 * Implements IBus by driving a host bus controller through raw I/O ports with
 * OpenHardwareMonitor's Ring0 driver. The constructor maps controller register names to port
 * addresses at fixed offsets from the given base and opens Ring0. Read and Write each run one
 * single-byte transaction: they set the transmit address and the command byte (the panel register
 * number), start it through HST_CNT, spin while bit 0 of HST_STS is set, then clear the status
 * registers. Write loads HST_D0 before starting, while Read fetches HST_D0 afterwards.
 */
using System.Collections.Generic;
using OpenHardwareMonitor.Hardware;

namespace FrontPanelService
{
    class I2CPanelBus : IBus
    {
        private readonly uint i2cControllerOffset;

        /// <summary>
        /// Port addresses keyed by register name; with base 0xEFA0, HST_CMD is 0xEFA3 and AUX_CTL
        /// is 0xEFAD.
        /// </summary>
        private readonly Dictionary<string, uint> i2cRegmap;

        public I2CPanelBus(uint i2cControllerOffset = 0xEFA0)
        {

            this.i2cControllerOffset = i2cControllerOffset;
            i2cRegmap = new Dictionary<string, uint>
            {
                { "HST_STS", i2cControllerOffset },
                { "HST_CNT", i2cControllerOffset + 0x2 },
                { "HST_CMD", i2cControllerOffset + 0x3 },
                { "XMIT_SLVA", i2cControllerOffset + 0x4 },
                { "HST_D0", i2cControllerOffset + 0x5 },
                { "HST_D1", i2cControllerOffset + 0x6 },
                { "HOST_BLOCK_dB", i2cControllerOffset + 0x7 },
                { "PEC", i2cControllerOffset + 0x8 },
                { "RCV_SLVA1", i2cControllerOffset + 0x9 },
                { "RCV_SLVA2", i2cControllerOffset + 0xA },
                { "SLV_DATA", i2cControllerOffset + 0xB },
                { "AUX_STS", i2cControllerOffset + 0xC },
                { "AUX_CTL", i2cControllerOffset + 0xD },
                { "SMLINK_PIN_CTL", i2cControllerOffset + 0xE },
                { "SMBus_PIN_CTL", i2cControllerOffset + 0xF },
                { "SLV_STS", i2cControllerOffset + 0x10 },
                { "SLV_CMD", i2cControllerOffset + 0x11 },
                { "NOTIFY_DADDR", i2cControllerOffset + 0x14 },
                { "NOTIFY_DLOW", i2cControllerOffset + 0x16 },
                { "NOTIFY_DHIGH", i2cControllerOffset + 0x17 }
            };

            Ring0.Open();
        }

        /// <summary>
        /// Has no locking of its own; the service reaches it from OnTimeout while holding the timer
        /// lock, which keeps transactions from interleaving.
        /// </summary>
        public byte Read(int register)
        {
            Ring0.WriteIoPort(i2cRegmap["AUX_CTL"], 0x00);
            Ring0.ReadIoPort(i2cRegmap["HST_CNT"]);
            // Read and Write differ here only in the lowest bit of the XMIT_SLVA value, 0x43
            // versus 0x42.
            Ring0.WriteIoPort(i2cRegmap["XMIT_SLVA"], 0x43);
            // The panel register number is truncated to a byte, so register 0x100 would address
            // 0x00.
            Ring0.WriteIoPort(i2cRegmap["HST_CMD"], (byte)register);
            // Writing HST_CNT starts the transaction; the loop after it spins while bit 0 of
            // HST_STS stays set.
            Ring0.WriteIoPort(i2cRegmap["HST_CNT"], 0x48);
            while ((Ring0.ReadIoPort(i2cRegmap["HST_STS"]) & (1 << 0)) != 0) ;

            // Status is cleared after each transaction so leftover flags do not carry into the
            // next one.
            Ring0.WriteIoPort(i2cRegmap["HST_STS"], 0xff);
            Ring0.WriteIoPort(i2cRegmap["AUX_STS"], 0x01);
            return Ring0.ReadIoPort(i2cRegmap["HST_D0"]);

        }

        public void Write(int register, byte value)
        {
            // The data byte has to be in HST_D0 before the transaction starts.
            Ring0.WriteIoPort(i2cRegmap["HST_D0"], value);
            Ring0.WriteIoPort(i2cRegmap["AUX_CTL"], 0x00);
            Ring0.ReadIoPort(i2cRegmap["HST_CNT"]);
            Ring0.WriteIoPort(i2cRegmap["XMIT_SLVA"], 0x42);
            Ring0.WriteIoPort(i2cRegmap["HST_CMD"], (byte)register);
            Ring0.WriteIoPort(i2cRegmap["HST_CNT"], 0x48);
            while ((Ring0.ReadIoPort(i2cRegmap["HST_STS"]) & (1 << 0)) != 0) ;

            Ring0.WriteIoPort(i2cRegmap["HST_STS"], 0xff);
            Ring0.WriteIoPort(i2cRegmap["AUX_STS"], 0x01);
        }

    }
}
