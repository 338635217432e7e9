// Stands in for the hardware-monitoring library's Computer and the machine's sensors that it
// reads. The sensors are the lines of sensors.txt in the working directory, one sensor a line:
// "<HardwareType> <SensorType> <Index> <Value>", e.g. "CPU Clock 0 3600". A line without a value is
// a sensor that has no current reading.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
    /// <summary>
    /// The machine: one hardware for each kind that sensors.txt names, visited while its kind is
    /// enabled.
    /// </summary>
    public class Computer : IComputer
    {
        private IHardware[] hardware = new IHardware[0];

        public bool MainboardEnabled { get; set; }
        public bool FanControllerEnabled { get; set; }
        public bool CPUEnabled { get; set; }
        public bool RAMEnabled { get; set; }
        public bool GPUEnabled { get; set; }
        public bool HDDEnabled { get; set; }

        public void Open()
        {
            hardware = Hardware.ReadSensorFile()
                .Select(line => line.HardwareType)
                .Distinct()
                .Select(type => new Hardware(type))
                .ToArray();
        }

        public void Close()
        {
            hardware = new IHardware[0];
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware item in hardware.Where(item => IsEnabled(item.HardwareType)))
            {
                item.Accept(visitor);
            }
        }

        private bool IsEnabled(HardwareType type)
        {
            switch (type)
            {
                case HardwareType.CPU:
                    return CPUEnabled;
                case HardwareType.GpuNvidia:
                case HardwareType.GpuAti:
                    return GPUEnabled;
                case HardwareType.HDD:
                    return HDDEnabled;
                case HardwareType.RAM:
                    return RAMEnabled;
                case HardwareType.Mainboard:
                    return MainboardEnabled;
                default:
                    return FanControllerEnabled;
            }
        }
    }

    /// <summary>
    /// One kind of hardware, whose sensors are the lines of sensors.txt that name its kind.
    /// </summary>
    class Hardware : IHardware
    {
        public Hardware(HardwareType hardwareType)
        {
            this.HardwareType = hardwareType;
            this.Sensors = new ISensor[0];
        }

        public HardwareType HardwareType { get; }

        public ISensor[] Sensors { get; private set; }

        public IHardware[] SubHardware => new IHardware[0];

        /// <summary>
        /// Reads sensors.txt again, so a changed value reaches the next poll.
        /// </summary>
        public void Update()
        {
            Sensors = ReadSensorFile()
                .Where(line => line.HardwareType == HardwareType)
                .Select(line => new Sensor(this, line.SensorType, line.Index, line.Value))
                .ToArray();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }

        internal static (HardwareType HardwareType, SensorType SensorType, int Index, float? Value)[] ReadSensorFile()
        {
            return File.ReadAllLines("sensors.txt")
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0)
                .Select(fields => (
                    (HardwareType)Enum.Parse(typeof(HardwareType), fields[0]),
                    (SensorType)Enum.Parse(typeof(SensorType), fields[1]),
                    int.Parse(fields[2], CultureInfo.InvariantCulture),
                    fields.Length > 3 ? float.Parse(fields[3], CultureInfo.InvariantCulture) : (float?)null))
                .ToArray();
        }
    }

    /// <summary>
    /// One line of sensors.txt.
    /// </summary>
    class Sensor : ISensor
    {
        public Sensor(IHardware hardware, SensorType sensorType, int index, float? value)
        {
            this.Hardware = hardware;
            this.SensorType = sensorType;
            this.Index = index;
            this.Value = value;
        }

        public IHardware Hardware { get; }

        public SensorType SensorType { get; }

        public int Index { get; }

        public float? Value { get; }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitSensor(this);
        }
    }
}
