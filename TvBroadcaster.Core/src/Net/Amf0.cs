/*
 * Decodes AMF0 values from a byte span by moving one shared position forward. ReadAll calls Read
 * until the span is used up. Read dispatches on each value's one-byte type marker and sends
 * objects and ECMA arrays to ReadProperties, which reads key/value pairs by calling Read until the
 * end sequence. Numbers and lengths are big-endian, and strings are UTF-8. Write encodes one value
 * the other way round, and its helpers emit the same big-endian, length-prefixed key layout.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace TvBroadcaster.Core.Net;

/// <summary>Minimal AMF0 — the command format of flash-format encoders:
/// Number, Boolean, String, Object, Null, ECMAArray, StrictArray, LongString.
/// Decodes a message payload into a list of values, and encodes the values a publisher sends.</summary>
public static class Amf0
{
    /// <summary>
    /// Type markers, as found in the first byte of each value.
    /// </summary>
    const byte Number = 0x00, Boolean = 0x01, String = 0x02;
    const byte Object = 0x03, Null = 0x05, Undefined = 0x06;
    const byte EcmaArray = 0x08, ObjectEnd = 0x09, StrictArray = 0x0A, LongString = 0x0C;

    /// <summary>Decodes every value in a message payload.</summary>
    public static List<object?> ReadAll(ReadOnlySpan<byte> data)
    {
        var list = new List<object?>();
        // Each Read advances pos past what it consumed, and a value cut off by the end of the span
        // throws from the span access.
        int pos = 0;
        while (pos < data.Length) list.Add(Read(data, ref pos));
        return list;
    }

    public static object? Read(ReadOnlySpan<byte> d, ref int pos)
    {
        // Nested objects and arrays recurse through here, so deep nesting throws
        // InsufficientExecutionStackException instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // pos moves past the marker before the value itself is read.
        byte m = d[pos++];
        switch (m)
        {
            case Number:
                double n = BinaryPrimitives.ReadDoubleBigEndian(d.Slice(pos, 8));
                pos += 8;
                return n;
            case Boolean:
                return d[pos++] != 0;
            case String:
                return ReadShortString(d, ref pos);
            case LongString:
                // Long strings carry a 32-bit length, while short strings carry a 16-bit one.
                int len = (int)BinaryPrimitives.ReadUInt32BigEndian(d.Slice(pos, 4));
                pos += 4;
                string s = Encoding.UTF8.GetString(d.Slice(pos, len));
                pos += len;
                return s;
            case Object:
                return ReadProperties(d, ref pos);
            case EcmaArray:
                pos += 4;   // associative count hint (ignored)
                return ReadProperties(d, ref pos);
            case StrictArray:
                // For example, a count of 1,000,000 with 10 bytes left reserves only 10 slots.
                uint count = BinaryPrimitives.ReadUInt32BigEndian(d.Slice(pos, 4));
                pos += 4;
                // Every element takes at least one byte, so the remaining payload bounds the capacity.
                var arr = new List<object?>((int)Math.Min(count, (uint)Math.Max(0, d.Length - pos)));
                for (uint i = 0; i < count; i++) arr.Add(Read(d, ref pos));
                return arr;
            case Null:
            case Undefined:
                return null;
            default:
                // Unsupported marker: skip the rest rather than mis-parse.
                pos = d.Length;
                return null;
        }
    }

    static Dictionary<string, object?> ReadProperties(ReadOnlySpan<byte> d, ref int pos)
    {
        var map = new Dictionary<string, object?>();
        // At least three bytes are needed to test for the end sequence, which is an empty key (two
        // zero bytes) followed by ObjectEnd. With fewer left, the map read so far is returned.
        while (pos + 3 <= d.Length)
        {
            if (d[pos] == 0x00 && d[pos + 1] == 0x00 && d[pos + 2] == ObjectEnd)
            {
                pos += 3;
                break;
            }
            string key = ReadShortString(d, ref pos);
            // A repeated key keeps its last value.
            map[key] = Read(d, ref pos);
        }
        return map;
    }

    static string ReadShortString(ReadOnlySpan<byte> d, ref int pos)
    {
        // The 16-bit length caps short strings and keys at 65,535 bytes.
        int len = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(pos, 2));
        pos += 2;
        string s = Encoding.UTF8.GetString(d.Slice(pos, len));
        pos += len;
        return s;
    }

    /// <summary>
    /// Encodes one value: null, a double, a bool, a string (a long string past 65,535 UTF-8 bytes)
    /// or a string-keyed dictionary, which becomes an Object whose values are encoded in turn.
    /// For example, true is written as 01 01 and "live" as 02 00 04 6C 69 76 65.
    /// </summary>
    public static void Write(Stream s, object? value)
    {
        switch (value)
        {
            case null:
                s.WriteByte(Null);
                break;
            case double n:
            {
                s.WriteByte(Number);
                Span<byte> b = stackalloc byte[8];
                BinaryPrimitives.WriteDoubleBigEndian(b, n);
                s.Write(b);
                break;
            }
            case bool f:
                s.WriteByte(Boolean);
                s.WriteByte(f ? (byte)1 : (byte)0);
                break;
            case string text:
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                if (bytes.Length > ushort.MaxValue)
                {
                    s.WriteByte(LongString);
                    WriteU32(s, (uint)bytes.Length);
                }
                else
                {
                    s.WriteByte(String);
                    WriteU16(s, (ushort)bytes.Length);
                }
                s.Write(bytes);
                break;
            }
            case IEnumerable<KeyValuePair<string, object?>> map:
                s.WriteByte(Object);
                foreach (var (key, v) in map)
                {
                    WriteKey(s, key);
                    Write(s, v);
                }
                // The end sequence ReadProperties looks for: an empty key, then ObjectEnd.
                WriteU16(s, 0);
                s.WriteByte(ObjectEnd);
                break;
            default:
                throw new ArgumentException($"AMF0 can't encode a {value.GetType().Name}.", nameof(value));
        }
    }

    static void WriteKey(Stream s, string key)
    {
        var bytes = Encoding.UTF8.GetBytes(key);
        // The prefix is the UTF-8 byte count, not the character count, matching what
        // ReadShortString expects.
        WriteU16(s, (ushort)bytes.Length);
        s.Write(bytes);
    }

    static void WriteU16(Stream s, ushort v)
    {
        Span<byte> b = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, v);
        s.Write(b);
    }

    static void WriteU32(Stream s, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        s.Write(b);
    }
}
