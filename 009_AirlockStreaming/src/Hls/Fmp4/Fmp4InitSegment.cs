namespace Airlock.Streaming.Hls.Fmp4;

/// <summary>
/// Builds the CMAF init segment (ftyp + moov) for an AAC-in-fMP4 HLS variant.
///
/// Boxes built by hand: mvhd, tkhd, mdia/mdhd, hdlr (soun), stsd/mp4a/esds
/// (AAC per the encoder's ASC), mvex/trex, smhd, plus the empty
/// stts/stsc/stsz/stco the CMAF init segment format requires. The ASC
/// arrives as a parameter and is written unchanged.
/// </summary>
public static class Fmp4InitSegment
{
    /// <summary>
    /// Build the init segment. <paramref name="audioSpecificConfig"/> is the
    /// full AudioSpecificConfig the encoder produced (2 bytes for AAC-LC,
    /// longer for HE-AAC/xHE-AAC) — it becomes the esds DecoderSpecificInfo.
    /// </summary>
    public static byte[] Build(int sampleRate, int channels,
                               byte[] audioSpecificConfig, int trackId = 1)
    {
        // Require a non-empty ASC: a 0-byte DecoderSpecificInfo would leave
        // players unable to configure the decoder.
        if (audioSpecificConfig == null || audioSpecificConfig.Length <= 0)
        {
            throw new ArgumentException(
                "AudioSpecificConfig is required (RAW-mode encoder must be primed)",
                nameof(audioSpecificConfig));
        }
        // The 96-byte cap keeps esPayload within a single length byte: with a 96-byte ASC,
        // decCfgPayload is 111 and esPayload is 119, both below 128.
        if (audioSpecificConfig.Length > 96)
        {
            // Keep every descriptor length within the single-byte MPEG
            // descriptor length encoding.
            throw new ArgumentException("AudioSpecificConfig unexpectedly large",
                                        nameof(audioSpecificConfig));
        }

        var w = new BoxWriter();
        w.Begin("ftyp");
        w.Fourcc("iso6");
        // minor_version. The major brand is repeated in the compatible list, followed by mp41 and
        // the CMAF brand cmfc.
        w.U32(0);
        w.Fourcc("iso6");
        w.Fourcc("mp41");
        w.Fourcc("cmfc");
        w.End();

        w.Begin("moov");
        w.Begin("mvhd");
        w.FullBox(0, 0);
        w.U32(0);       // creation_time
        w.U32(0);       // modification_time
        w.U32((uint)sampleRate); // timescale = sample rate (audio-only track)
        w.U32(0);       // duration
        w.U32(0x00010000); // rate 1.0
        w.U16(0x0100);  // volume 1.0
        w.U16(0);       // reserved
        w.U32(0); w.U32(0); // reserved
        WriteIdentityMatrix(w);
        for (int i = 0; i < 6; i++) w.U32(0);   // pre_defined
        // next_track_ID must be greater than every track ID in use; this file has exactly one
        // track.
        w.U32((uint)(trackId + 1)); // next_track_ID
        w.End();

        w.Begin("trak");
        w.Begin("tkhd");
        w.FullBox(0, 0x000007); // enabled | in_movie | in_preview
        w.U32(0); // creation_time
        w.U32(0); // modification_time
        w.U32((uint)trackId); // track_ID — equals mvhd next_track_ID-1
                              // and trex track_ID (ISO 14496-12).
        w.U32(0); // reserved
        w.U32(0); // duration
        w.U32(0); w.U32(0); // reserved
        w.U16(0); // layer
        w.U16(0); // alternate_group
        w.U16(0x0100); // volume
        w.U16(0); // reserved
        WriteIdentityMatrix(w);
        w.U32(0); // width
        w.U32(0); // height
        w.End();

        w.Begin("mdia");
        w.Begin("mdhd");
        w.FullBox(0, 0);
        w.U32(0); // creation_time
        w.U32(0); // modification_time
        w.U32((uint)sampleRate); // timescale = sample rate
        w.U32(0); // duration
        // The packed ISO-639-2 language code is three 5-bit letters, each stored as its character
        // minus 0x60.
        w.U16(0x55C4); // language und
        w.U16(0);
        w.End();

        w.Begin("hdlr");
        w.FullBox(0, 0);
        w.U32(0);
        w.Fourcc("soun");
        w.U32(0); w.U32(0); w.U32(0); // reserved
        w.Bytes("SoundHandler\0"u8);
        w.End();

        w.Begin("minf");
        w.Begin("smhd");
        w.FullBox(0, 0);
        w.U16(0);
        w.U16(0);
        w.End();

        w.Begin("dinf");
        w.Begin("dref");
        w.FullBox(0, 0);
        w.U32(1);
        w.Begin("url ");
        // Flag 1 means the media is in the same file, so no URL string follows.
        w.FullBox(0, 1); // self-contained
        w.End();
        w.End();
        w.End();

        w.Begin("stbl");
        w.Begin("stsd");
        w.FullBox(0, 0);
        w.U32(1);
        WriteMp4aSampleEntry(w, sampleRate, channels, audioSpecificConfig, trackId);
        w.End();
        // Empty sample tables — media data lives in moof/mdat.
        w.Begin("stts");
        w.FullBox(0, 0); w.U32(0);
        w.End();
        w.Begin("stsc");
        w.FullBox(0, 0); w.U32(0);
        w.End();
        w.Begin("stsz");
        w.FullBox(0, 0); w.U32(0); w.U32(0);
        w.End();
        w.Begin("stco");
        w.FullBox(0, 0); w.U32(0);
        w.End();
        w.End(); // stbl

        w.End(); // minf
        w.End(); // mdia
        w.End(); // trak

        w.Begin("mvex");
        w.Begin("trex");
        w.FullBox(0, 0);
        // This track_ID must match tkhd and every tfhd in the media segments, or fragments won't
        // be attributed to this track.
        w.U32((uint)trackId);
        w.U32(1); // default sample description index
        // The default duration and size are left at 0 because each media segment sets its own in
        // tfhd and trun.
        w.U32(0); // default sample duration
        w.U32(0); // default sample size
        w.U32(0); // default sample flags
        w.End();
        w.End(); // mvex

        w.End(); // moov
        return w.ToArray();
    }

    private static void WriteMp4aSampleEntry(BoxWriter w, int sampleRate,
                                             int channels, byte[] asc, int trackId)
    {
        w.Begin("mp4a");
        // Six reserved bytes of the SampleEntry header, which come before data_reference_index.
        for (int i = 0; i < 6; i++) w.U8(0);
        w.U16(1); // data_reference_index
        w.U32(0); // reserved
        w.U32(0); // reserved
        w.U16((ushort)channels);
        w.U16(16); // samplesize
        w.U16(0); // pre_defined
        w.U16(0); // reserved
        // The sample rate is stored as 16.16 fixed point and so cannot hold rates above 65535; it
        // is written as 0 in that case, and players take the rate from the ASC.
        w.U32((uint)((sampleRate <= 65535 ? sampleRate : 0) << 16));
        WriteEsds(w, asc, trackId);
        w.End();
    }

    private static void WriteEsds(BoxWriter w, byte[] asc, int trackId)
    {
        // Worked sizes for a 2-byte AAC-LC ASC: decCfgPayload = 17 and esPayload = 3 + 2 + 17 + 3
        // = 25.
        int decSpecLen = asc.Length;
        // DecoderConfigDescriptor payload = 13 bytes of fixed fields
        // + tagged DecoderSpecificInfo (2 + ASC).
        int decCfgPayload = 15 + decSpecLen;
        // ES_Descriptor payload = 3 (ES_ID + flags) + tagged DecoderConfig
        // + tagged SLConfig.
        int esPayload = 3 + 2 + decCfgPayload + 3;
        w.Begin("esds");
        w.FullBox(0, 0);
        // ES_Descriptor, tag 0x03
        w.U8(0x03);
        // Each length is written as one byte, which is only valid while it stays below 128; the
        // 96-byte check in Build guarantees that.
        w.U8((byte)esPayload);
        // The ES_ID is truncated to 16 bits, so track IDs above 65535 wrap here but not in tkhd or
        // trex.
        w.U16((ushort)trackId); // ES_ID
        w.U8(0x00);    // flags
        // DecoderConfigDescriptor, tag 0x04
        w.U8(0x04);
        w.U8((byte)decCfgPayload);
        w.U8(0x40); // objectTypeIndication: Audio ISO/IEC 14496-3 (AAC)
        w.U8(0x15); // streamType: audio, upstream 0, reserved 1
        w.U24(6144); // bufferSizeDB
        w.U32(0); // maxBitrate
        w.U32(0); // avgBitrate
        // DecoderSpecificInfo (AudioSpecificConfig), tag 0x05
        w.U8(0x05);
        w.U8((byte)decSpecLen);
        w.Bytes(asc);
        // SLConfigDescriptor, tag 0x06
        w.U8(0x06);
        // SLConfigDescriptor with a length of 1, followed by a predefined value of 2.
        w.U8(0x01);
        w.U8(0x02);
        w.End();
    }

    // 3x3 fixed-point identity matrix (row-major, 16.16 / 2.30).
    private static void WriteIdentityMatrix(BoxWriter w)
    {
        w.U32(0x00010000); w.U32(0); w.U32(0);
        w.U32(0); w.U32(0x00010000); w.U32(0);
        // The last column uses 2.30 fixed point, so 1.0 is 0x40000000 rather than 0x00010000.
        w.U32(0); w.U32(0); w.U32(0x40000000);
    }
}
