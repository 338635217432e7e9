// Stands in for the hardware-monitoring library: the types through which the service walks the
// machine's sensors, with only the members that the service calls.
namespace OpenHardwareMonitor.Hardware
{
    /// <summary>
    /// The kinds of hardware that the service reads and that Computer's flags enable.
    /// </summary>
    public enum HardwareType
    {
        Mainboard,
        FanController,
        CPU,
        RAM,
        GpuNvidia,
        GpuAti,
        HDD
    }

    /// <summary>
    /// The kinds of sensor that the service reads.
    /// </summary>
    public enum SensorType
    {
        Clock,
        Temperature
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        IHardware Hardware { get; }
        SensorType SensorType { get; }
        int Index { get; }
        float? Value { get; }
        void Accept(IVisitor visitor);
    }

    public interface IParameter
    {
    }
}
