/*
 * States of a MIDI device; AvailableDevices leaves out only Missing ones.
 */
namespace Audio.Midi
{
    public enum DeviceState
    {
        Unknown,
        Available,
        Selected,
        Missing
    }
}
