/*
 * Splits compressed H.264 video into NAL units, choosing between start-code framing and 4-byte
 * big-endian length framing by inspecting the first bytes. SplitAny dispatches to SplitAnnexB or
 * SplitAvcc. MediaNals drops parameter-set and delimiter units, and ToAvcc packs the rest as
 * length-prefixed sample data. AvcCFromExtradata and AvcCFromNals pick the first SPS and PPS and
 * hand them to BuildAvcC, whose record declares 4-byte lengths to match ToAvcc's prefixes. All
 * members are static and share no state.
 */
namespace TvBroadcaster.Core.Codecs;

using System.Buffers.Binary;

/// <summary>
/// H.264 NAL-unit helpers: detect annexB vs avcc framing, split into NAL units, and convert to
/// avcc sample data + avcC ISO-BMFF configuration record (which is what FLV and MP4 carry).
/// </summary>
public static class H264
{
    /// <summary>
    /// These values are compared against the five-bit type that NalType returns.
    /// </summary>
    public const int NalSlice = 1;
    public const int NalIdr = 5;
    public const int NalSei = 6;
    public const int NalSps = 7;
    public const int NalPps = 8;
    public const int NalAud = 9;

    /// <summary>H.264 NAL type = first byte &amp; 0x1F.</summary>
    public static int NalType(ReadOnlySpan<byte> nal) => nal.Length > 0 ? nal[0] & 0x1F : -1;

    /// <summary>True if the data starts with an Annex-B start code (00 00 01 or 00 00 00 01).</summary>
    public static bool IsAnnexB(ReadOnlySpan<byte> data)
        => data.Length >= 4 && data[0] == 0 && data[1] == 0 && (data[2] == 1 || (data[2] == 0 && data[3] == 1));

    /// <summary>Parse Annex-B byte stream into NAL units (without start codes).</summary>
    public static List<ReadOnlyMemory<byte>> SplitAnnexB(ReadOnlyMemory<byte> data)
    {
        var result = new List<ReadOnlyMemory<byte>>();
        ReadOnlySpan<byte> s = data.Span;
        int i = 0, start = -1;
        // Only the three-byte pattern 00 00 01 is matched, so a four-byte start code matches one
        // byte later. Its leading zero then sits at the end of the previous unit, where Trim
        // strips it. Bytes before the first start code are dropped because start is still -1.
        while (i + 3 <= s.Length)
        {
            if (s[i] == 0 && s[i + 1] == 0 && s[i + 2] == 1)
            {
                if (start >= 0) result.Add(Trim(data, start, i));
                i += 3;
                start = i;
            }
            else i++;
        }
        // The last unit runs to the end without trimming. A start code at the very end adds no
        // empty unit.
        if (start >= 0 && start < s.Length) result.Add(data.Slice(start));

        // Example: 00 00 00 01 67 42 00 00 00 01 68 sets start=4 and matches again at i=7.
        // Trim(4,7) removes byte 6 (a zero), which leaves the unit 67 42.
        static ReadOnlyMemory<byte> Trim(ReadOnlyMemory<byte> r, int s, int e)
        {
            var sp = r.Span;
            while (e > s && sp[e - 1] == 0) e--; // trailing zero padding before next start code
            return r.Slice(s, e - s);
        }
        return result;
    }

    /// <summary>Parse AVCC (4-byte length prefixed) byte stream into NAL units.</summary>
    public static List<ReadOnlyMemory<byte>> SplitAvcc(ReadOnlyMemory<byte> data)
    {
        var result = new List<ReadOnlyMemory<byte>>();
        int p = 0;
        while (p + 4 <= data.Length)
        {
            int len = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Span.Slice(p, 4));
            p += 4;
            // A zero length, or one that runs past the buffer, stops parsing and keeps the units
            // already found. Lengths of 2^31 or more turn negative through the int cast and also
            // stop it.
            if (len <= 0 || len > data.Length - p) break;
            result.Add(data.Slice(p, len));
            p += len;
        }
        return result;
    }

    /// <summary>Auto-detect framing and split into NAL units.</summary>
    public static List<ReadOnlyMemory<byte>> SplitAny(ReadOnlyMemory<byte> data)
        => IsAnnexB(data.Span) ? SplitAnnexB(data) : SplitAvcc(data);

    /// <summary>Convert NAL units back into avcc sample data (4-byte length + nal, concatenated).</summary>
    public static byte[] ToAvcc(IReadOnlyList<ReadOnlyMemory<byte>> nals)
    {
        // The first pass sizes the buffer exactly: units of 10 and 3 bytes give 4+10+4+3 = 21
        // bytes.
        int total = 0;
        foreach (var n in nals) total += 4 + n.Length;
        var buf = new byte[total];
        int p = 0;
        foreach (var n in nals)
        {
            // Each length is written big-endian in 4 bytes, matching lengthSizeMinusOne=3 in
            // BuildAvcC.
            BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(p, 4), (uint)n.Length);
            n.Span.CopyTo(buf.AsSpan(p + 4));
            p += 4 + n.Length;
        }
        return buf;
    }

    /// <summary>Build an AVC decoder configuration record (avcC box content) from SPS + PPS.</summary>
    public static byte[] BuildAvcC(ReadOnlySpan<byte> sps, ReadOnlySpan<byte> pps)
    {
        // SPS bytes 1 to 3, after the NAL header, supply profile, compatibility and level, so at
        // least four bytes are required.
        if (sps.Length < 4) throw new ArgumentException("SPS too short");
        // The layout is 6 header bytes, a 2-byte SPS length, the SPS, a PPS count byte, a 2-byte
        // PPS length, then the PPS. A 20-byte SPS and a 4-byte PPS give 11+20+4 = 35 bytes.
        var cfg = new byte[11 + sps.Length + pps.Length];
        cfg[0] = 0x01;             // configurationVersion
        cfg[1] = sps[1];           // AVCProfileIndication
        cfg[2] = sps[2];           // profile_compatibility
        cfg[3] = sps[3];           // AVCLevelIndication
        cfg[4] = 0xFF;             // 111111 + lengthSizeMinusOne=3
        cfg[5] = 0xE1;             // 111 + numSPS=1
        BinaryPrimitives.WriteUInt16BigEndian(cfg.AsSpan(6), (ushort)sps.Length);
        sps.CopyTo(cfg.AsSpan(8));
        int p = 8 + sps.Length;
        cfg[p] = 1;                // numPPS=1
        BinaryPrimitives.WriteUInt16BigEndian(cfg.AsSpan(p + 1), (ushort)pps.Length);
        pps.CopyTo(cfg.AsSpan(p + 3));
        return cfg;
    }

    /// <summary>
    /// Build avcC from arbitrary extradata (Annex-B or avcC). Returns null if we can't find SPS+PPS.
    /// </summary>
    public static byte[]? AvcCFromExtradata(ReadOnlySpan<byte> extradata)
    {
        if (extradata.Length == 0) return null;
        // A first byte of 0x01 is taken as configurationVersion, and the input is returned as a
        // copy. Start-code input begins with 00 instead.
        if (extradata[0] == 0x01) return extradata.ToArray(); // already avcC
        // The units returned are slices of this copied array.
        var nals = SplitAnnexB(extradata.ToArray());
        return AvcCFromNals(nals);
    }

    /// <summary>
    /// Build avcC from NAL units only (e.g. SPS/PPS took from an Annex-B bitstream at the encoder).
    /// </summary>
    public static byte[]? AvcCFromNals(IEnumerable<ReadOnlyMemory<byte>> nals)
    {
        ReadOnlyMemory<byte>? sps = null, pps = null;
        foreach (var n in nals)
        {
            int t = NalType(n.Span);
            // Only the first SPS and the first PPS are kept, and later duplicates are ignored. The
            // method returns null unless both were found.
            if (t == NalSps && sps == null) sps = n;
            else if (t == NalPps && pps == null) pps = n;
        }
        return sps is { } s && pps is { } p ? BuildAvcC(s.Span, p.Span) : null;
    }

    /// <summary>NAL units that are "media" (everything except SPS/PPS/AUD).</summary>
    public static List<ReadOnlyMemory<byte>> MediaNals(IEnumerable<ReadOnlyMemory<byte>> nals)
    {
        var list = new List<ReadOnlyMemory<byte>>();
        foreach (var n in nals)
        {
            int t = NalType(n.Span);
            // Empty units give -1 from NalType and are kept, as are SEI and slice units.
            if (t is NalSps or NalPps or NalAud) continue;
            list.Add(n);
        }
        return list;
    }
}
