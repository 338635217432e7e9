/*
 * Copies OpenHardwareMonitor sensor readings into the panel's slots during a visitor walk of the
 * computer. VisitComputer hands traversal to the computer; each hardware node is refreshed with
 * Update, then its sensors and then its sub-hardware are visited. VisitSensor routes CPU clocks
 * and CPU, GPU and HDD temperatures to the matching Panel component, using the sensor's Index as
 * the slot. Readings whose index has no panel slot are dropped silently.
 */
using System;
using OpenHardwareMonitor.Hardware;

namespace FrontPanelService
{
    class I3MReportVisitor : IVisitor
    {
        private Panel i3mPanel;

        public I3MReportVisitor(Panel i3mPanel)
        {
            this.i3mPanel = i3mPanel;
        }

        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        /// <summary>
        /// Updating first makes the sensors visited next report this poll's values; each
        /// sub-hardware node refreshes itself when its own VisitHardware runs.
        /// </summary>
        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (ISensor sensor in hardware.Sensors)
            {
                sensor.Accept(this);
            }

            foreach (IHardware subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }

        }

        /// <summary>
        /// Parameters are not sent to the panel.
        /// </summary>
        public void VisitParameter(IParameter parameter)
        {
        }

        public void VisitSensor(ISensor sensor)
        {
            // A sensor with no current reading has nothing to send.
            if (sensor.Value == null)
            {
                return;
            }

            try
            {
                // Other hardware types, and sensor types not tested below, fall through without a
                // write.
                switch (sensor.Hardware.HardwareType)
                {
                    case HardwareType.CPU:
                        // Example: a 3600 MHz clock at index 2 writes low byte 0x10 to 0x74 and
                        // high byte 0x8E (0x0E with bit 7 set) to 0x75.
                        if (sensor.SensorType == SensorType.Clock)
                        {
                            // Sensor.Index picks the panel slot. cpuFreq uses the int indexer, so
                            // the whole clock goes through the two-register write.
                            i3mPanel.cpuFreq[sensor.Index] = (int)sensor.Value.Value;
                        }

                        else if (sensor.SensorType == SensorType.Temperature)
                        {
                            // The float is truncated toward zero, so 45.7 is sent as 45.
                            i3mPanel.cpuTemp[sensor.Index] = (byte)sensor.Value.Value;
                        }

                        break;
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAti:
                        if (sensor.SensorType == SensorType.Temperature)
                        {
                            // gpuTemp has a single slot, so only index 0 is written; any other
                            // index throws and is swallowed below.
                            i3mPanel.gpuTemp[sensor.Index] = (byte)sensor.Value.Value;
                        }

                        break;
                    case HardwareType.HDD:
                        if (sensor.SensorType == SensorType.Temperature)
                        {
                            // Indices 0 to 7 fit the eight hddTemp slots.
                            i3mPanel.hddTemp[sensor.Index] = (byte)sensor.Value.Value;
                        }

                        break;
                }
            }
            catch(ArgumentOutOfRangeException)
            {
                // Raised by the Panel indexers when an index is outside a component's slots; the
                // reading is skipped and the walk continues.
                return;
            }
        }
    }
}
