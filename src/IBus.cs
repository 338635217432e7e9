/*
 * Byte-wide register read and write that Panel and its components use.
 */
namespace FrontPanelService
{
    internal interface IBus
    {
        byte Read(int register);
        void Write(int register, byte value);
    }
}
