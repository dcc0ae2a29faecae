/*
 * An immutable channel message: a status byte, with the command in the high nibble and the channel
 * in the low, then two data bytes.
 */
namespace Audio.Midi
{
    /// <summary>A three-byte channel message.</summary>
    public readonly struct MidiMessage
    {
        public byte CommandAndChannel { get; }
        public byte Data1 { get; }
        public byte Data2 { get; }

        public MidiMessage(byte commandAndChannel, byte data1, byte data2)
        {
            CommandAndChannel = commandAndChannel;
            Data1 = data1;
            Data2 = data2;
        }
    }
}
