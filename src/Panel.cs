/*
 * Models the panel as a register map over an IBus: fixed registers for the signature, layout
 * version, reset and pending requests, plus slot data areas reached through indexers.
 * HardwareComponent keeps one byte per slot and, on write, sets that slot's bit in a data-set
 * register; DualRegHardwareComponent keeps a two-byte value per slot in consecutive registers.
 * Both write only when their request bit is set in register 0x82, or always when they have no
 * request bit, so readings the panel has not asked for are dropped.
 */
using System;
using System.Text;

namespace FrontPanelService
{

    class Panel
    {
        private IBus bus;

        public readonly HardwareComponent cpuTemp;

        public readonly HardwareComponent hddTemp;

        public readonly DualRegHardwareComponent hddSize;

        public readonly DualRegHardwareComponent cpuFreq;

        public readonly HardwareComponent gpuTemp;

        public Panel(IBus panelBusControl)
        {
            bus = panelBusControl;
            // Eight slots at 0x20 to 0x27, data-set flags in 0x38, request bit 2.
            cpuTemp = new HardwareComponent(bus, 0x20, 0x08, 0x38, 0x2);
            hddTemp = new HardwareComponent(bus, 0x30, 0x08, 0x3A, 0x0);
            // No request bit, so its writes always go through; eight two-byte slots span 0x60 to
            // 0x6F.
            hddSize = new DualRegHardwareComponent(bus, 0x60, 0x08, null, 0x07);
            // Eight two-byte slots at 0x70 to 0x7F; the 0x1F mask caps a read-back value at
            // 0x1FFF, or 8191.
            cpuFreq = new DualRegHardwareComponent(bus, 0x70, 0x08, 0x1, 0x1F);
            // One slot only, at 0x28.
            gpuTemp = new HardwareComponent(bus, 0x28, 0x01, 0x39, 0x3);
        }

        public string Sig
        {
            get
            {
                byte[] arr = new byte[]
                {
                    bus.Read(0x00),
                    bus.Read(0x01),
                    bus.Read(0x02),
                    bus.Read(0x03)
                };
                // Four raw bytes decoded as UTF-8; invalid sequences become replacement
                // characters.
                return Encoding.UTF8.GetString(arr);
            }
        }

        public byte LayoutVer => bus.Read(0x4);


        public void Reset()
        {
            bus.Write(0x80, 0x1);
        }

        public void ResetToDFU()
        {
            bus.Write(0x80, 0x2);
        }

        public bool IsPendingRequests()
        {
            // Only bit 0 of register 0x81 is tested.
            return ((bus.Read(0x81) & 0x01) == 0x01);
        }

        public class HardwareComponent
        {
            protected IBus bus;
            protected int multiplicity;
            protected int baseAddress;
            protected int dataSetReg;
            protected int? dataRequestBit;

            protected readonly byte dataRequestReg = 0x82;

            public HardwareComponent(
                IBus bus,
                int baseAddress,
                int multiplicity,
                int dataSetReg,
                int? dataRequestBit
                )
            {
                this.bus = bus;
                this.baseAddress = baseAddress;
                this.multiplicity = multiplicity;
                this.dataSetReg = dataSetReg;
                this.dataRequestBit = dataRequestBit;
           }

            /// <summary>
            /// Example: value 0x04 with bit 2 gives true.
            /// </summary>
            protected bool IsBitSet(uint value, int bit)
            {
                return (value >> bit & 0x1) == 0x1;
            }

            /// <summary>
            /// With no request bit configured, a request always counts as pending.
            /// </summary>
            protected bool IsDataRequestPending()
            {
                if (!dataRequestBit.HasValue)
                {
                    return true;
                }
                return (IsBitSet(bus.Read(dataRequestReg), (int)dataRequestBit));
            }

            public byte this[int i]
            {
                get
                {
                    if (i >= multiplicity || i < 0)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    return bus.Read(baseAddress + i);

                }
                set
                {
                    if (i >= multiplicity || i < 0)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    // Example: cpuTemp[3] = 50 writes 50 to 0x23, then reads 0x38, ORs in 0x08 and
                    // writes it back, keeping the other slots' flags.
                    if (IsDataRequestPending())
                    {
                        bus.Write(baseAddress + i, value);
                        byte curDataSet = bus.Read(dataSetReg);
                        curDataSet |= (byte)(0x1 << i);
                        bus.Write(dataSetReg, curDataSet);
                    }
                }
            }
        }

        public class DualRegHardwareComponent : HardwareComponent
        {
            protected int dataRegMask;

            /// <summary>
            /// Passes baseAddress to the base as the data-set register; the two-byte setter below
            /// never writes a data-set flag.
            /// </summary>
            public DualRegHardwareComponent(IBus bus,
                int baseAddress,
                int multiplicity,
                int? dataRequestBit,
                int dataRegMask
                )
                : base(bus, baseAddress, multiplicity, baseAddress, dataRequestBit)
            {
                this.dataRegMask = dataRegMask;
            }

            /// <summary>
            /// 'new' hides the byte indexer, so through a HardwareComponent reference the one-byte,
            /// one-register version runs instead.
            /// </summary>
            public new int this[int i]
            {
                get
                {
                    if (i >= multiplicity || i < 0)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    // Slot i uses base+2i for the low byte and base+2i+1 for the high byte, masked
                    // by dataRegMask.
                    return (bus.Read(baseAddress + i * 2))
                        | ((bus.Read(baseAddress + i * 2 + 1) & dataRegMask) << 8);
                }
                set
                {
                    if (i >= multiplicity || i < 0)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    if (IsDataRequestPending())
                    {
                        bus.Write(baseAddress + i * 2, (byte)value);
                        // Bit 7 of the high byte is always set on write and dropped by both masks
                        // used here (0x1F, 0x07) on read; bits above 15 are lost in the byte cast.
                        bus.Write(baseAddress + i * 2 + 1, (byte)((value >> 8) | 0x80));
                    }
                }
            }
        }
    }
}
