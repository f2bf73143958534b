namespace Airlock.Streaming.Scte35;

/// <summary>
/// A SCTE-35 cue message: one splice_info_section, sealed into its wire form (with CRC-32) so it
/// can be carried in a playlist as Base64.
/// </summary>
public class Scte35Message
{
    public SpliceInfoSection SpliceInfoSection { get; } = new();
}

/// <summary>splice_command_type values (SCTE 35 table 7).</summary>
public enum SpliceCommandType : byte
{
    SpliceNull = 0x00,
    SpliceSchedule = 0x04,
    SpliceInsert = 0x05,
    TimeSignal = 0x06,
    BandwidthReservation = 0x07,
    PrivateCommand = 0xFF,
}

/// <summary>A splice command carried in a splice_info_section.</summary>
public abstract class SpliceCommand
{
    internal abstract void Write(BitWriter bits);
}

/// <summary>splice_info_section (SCTE 35 §9.6), unencrypted, with no descriptors.</summary>
public class SpliceInfoSection
{
    public byte SpliceCommandType { get; set; }
    /// <summary>12-bit authorisation tier; 0xFFF means none.</summary>
    public ushort Tier { get; set; } = 0x0FFF;
    /// <summary>33-bit offset added to every PTS in the section.</summary>
    public ulong PTSAdjustment { get; set; }
    public SpliceCommand? SpliceCommand { get; set; }

    private byte[] sealedBytes = [];

    /// <summary>Encodes the section as it now stands, CRC included.</summary>
    public void Seal()
    {
        var command = new BitWriter();
        SpliceCommand?.Write(command);
        byte[] commandBytes = command.ToArray();

        var bits = new BitWriter();
        bits.Write(0xFC, 8);                    // table_id
        bits.Write(0, 1);                       // section_syntax_indicator
        bits.Write(0, 1);                       // private_indicator
        bits.Write(3, 2);                       // sap_type: not specified
        // section_length: everything after this field up to and including the CRC.
        int sectionLength = 1 + 5 + 1 + 3 + 1 + commandBytes.Length + 2 + 4;
        bits.Write((ulong)sectionLength, 12);
        bits.Write(0, 8);                       // protocol_version
        bits.Write(0, 1);                       // encrypted_packet
        bits.Write(0, 6);                       // encryption_algorithm
        bits.Write(PTSAdjustment & 0x1FFFFFFFF, 33);
        bits.Write(0, 8);                       // cw_index
        bits.Write((ulong)(Tier & 0x0FFF), 12);
        bits.Write((ulong)commandBytes.Length, 12);
        bits.Write(SpliceCommandType, 8);
        foreach (byte b in commandBytes) bits.Write(b, 8);
        bits.Write(0, 16);                      // descriptor_loop_length
        byte[] body = bits.ToArray();

        uint crc = Crc32Mpeg(body);
        sealedBytes = new byte[body.Length + 4];
        body.CopyTo(sealedBytes, 0);
        sealedBytes[^4] = (byte)(crc >> 24);
        sealedBytes[^3] = (byte)(crc >> 16);
        sealedBytes[^2] = (byte)(crc >> 8);
        sealedBytes[^1] = (byte)crc;
    }

    /// <summary>The sealed section as Base64 (empty before the first Seal).</summary>
    public string EncodeToBase64() => Convert.ToBase64String(sealedBytes);

    /// <summary>CRC-32/MPEG-2: polynomial 0x04C11DB7, initial value all ones, no reflection.</summary>
    private static uint Crc32Mpeg(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= (uint)b << 24;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
        }
        return crc;
    }
}

/// <summary>splice_insert() (SCTE 35 §9.7.3) for a program splice.</summary>
public class SpliceCommandInsert : SpliceCommand
{
    public uint SpliceEventID { get; set; }
    public bool SpliceEventCancelIndicator { get; set; }
    public bool OutOfNetworkIndicator { get; set; }
    public bool ProgramSpliceFlag { get; set; }
    public bool DurationFlag { get; set; }
    public bool SpliceImmediateFlag { get; set; }
    public SpliceTime? SpliceTime { get; set; }
    public BreakDuration? BreakDuration { get; set; }
    public ushort UniqueProgramID { get; set; }
    public byte AvailNum { get; set; }
    public byte AvailsExpected { get; set; }

    internal override void Write(BitWriter bits)
    {
        bits.Write(SpliceEventID, 32);
        bits.Write(SpliceEventCancelIndicator ? 1UL : 0, 1);
        bits.Write(0x7F, 7);                    // reserved
        if (SpliceEventCancelIndicator) return;

        bits.Write(OutOfNetworkIndicator ? 1UL : 0, 1);
        bits.Write(ProgramSpliceFlag ? 1UL : 0, 1);
        bits.Write(DurationFlag ? 1UL : 0, 1);
        bits.Write(SpliceImmediateFlag ? 1UL : 0, 1);
        bits.Write(0xF, 4);                     // reserved
        if (ProgramSpliceFlag && !SpliceImmediateFlag)
        {
            WriteSpliceTime(bits, SpliceTime);
        }
        if (!ProgramSpliceFlag)
        {
            bits.Write(0, 8);                   // component_count
        }
        if (DurationFlag)
        {
            var duration = BreakDuration ?? new BreakDuration(0, false);
            bits.Write(duration.AutoReturn ? 1UL : 0, 1);
            bits.Write(0x3F, 6);                // reserved
            bits.Write(duration.Duration & 0x1FFFFFFFF, 33);
        }
        bits.Write(UniqueProgramID, 16);
        bits.Write(AvailNum, 8);
        bits.Write(AvailsExpected, 8);
    }

    private static void WriteSpliceTime(BitWriter bits, SpliceTime? time)
    {
        if (time is { TimeSpecifiedFlag: true })
        {
            bits.Write(1, 1);
            bits.Write(0x3F, 6);                // reserved
            bits.Write((time.PTSTime ?? 0) & 0x1FFFFFFFF, 33);
        }
        else
        {
            bits.Write(0, 1);
            bits.Write(0x7F, 7);                // reserved
        }
    }
}

/// <summary>break_duration(): the break length in 90 kHz ticks and whether it ends by itself.</summary>
public class BreakDuration
{
    public BreakDuration(ulong duration, bool autoReturn)
    {
        Duration = duration;
        AutoReturn = autoReturn;
    }

    public ulong Duration { get; }
    public bool AutoReturn { get; }
}

/// <summary>Writes values most significant bit first.</summary>
internal sealed class BitWriter
{
    private readonly List<byte> bytes = [];
    private int bitPos;

    public void Write(ulong value, int count)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            if (bitPos % 8 == 0) bytes.Add(0);
            if (((value >> i) & 1) != 0) bytes[^1] |= (byte)(0x80 >> (bitPos % 8));
            bitPos++;
        }
    }

    public byte[] ToArray() => bytes.ToArray();
}
