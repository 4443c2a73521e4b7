/*
 * Decodes binary records and single integers from a BinaryReader in a chosen byte order.
 * ReadBinary walks the public instance fields of the record, reads each field's size in bytes,
 * puts the bytes into machine order and sets the field. ReadBytes turns a short read into an
 * EndOfStreamException. The byte-array overloads build integers by shifting, so they do not depend
 * on the machine's byte order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Dorranor.Io
{
    /// <summary>
    /// Reads binary records into the public fields of a class, in declaration order.
    /// </summary>
    public static class BinaryIO
    {
        /// <summary>
        /// Fills byte, (u)short, (u)int, (u)long and string fields; the n-th string field takes
        /// stringLengths[n] ASCII bytes. Returns the number of bytes read.
        /// </summary>
        public static long ReadBinary(BinaryReader reader, object record, bool bigEndian, int[] stringLengths = null)
        {
            long bytesRead = 0;
            int stringIndex = 0;

            // Sorted by metadata token, which follows the order in which the fields are declared.
            foreach (FieldInfo field in record.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken))
            {
                Type type = field.FieldType;
                object value;
                int size;

                if (type == typeof(string))
                {
                    // String fields take their lengths in turn, and their bytes are never
                    // reversed.
                    size = stringLengths[stringIndex++];
                    value = Encoding.ASCII.GetString(ReadBytes(reader, size));
                }
                else
                {
                    // The marshalled size: 1 for byte, 2 for a short, 4 for an int, 8 for a long.
                    size = System.Runtime.InteropServices.Marshal.SizeOf(type);
                    byte[] bytes = ReadBytes(reader, size);
                    // Reverses when the stream's order differs from the machine's. On a
                    // little-endian machine with bigEndian set, bytes 01 02 become 02 01, which
                    // reads as 0x0102 = 258.
                    if (bigEndian != !BitConverter.IsLittleEndian)
                        Array.Reverse(bytes);

                    // A field type not in this list throws only after its bytes have been read
                    // from the stream.
                    if (type == typeof(byte)) value = bytes[0];
                    else if (type == typeof(ushort)) value = BitConverter.ToUInt16(bytes, 0);
                    else if (type == typeof(short)) value = BitConverter.ToInt16(bytes, 0);
                    else if (type == typeof(uint)) value = BitConverter.ToUInt32(bytes, 0);
                    else if (type == typeof(int)) value = BitConverter.ToInt32(bytes, 0);
                    else if (type == typeof(ulong)) value = BitConverter.ToUInt64(bytes, 0);
                    else if (type == typeof(long)) value = BitConverter.ToInt64(bytes, 0);
                    else throw new NotSupportedException("BinaryIO; field type " + type.Name);
                }

                field.SetValue(record, value);
                bytesRead += size;
            }

            return bytesRead;
        }

        public static ushort ReadUInt16(BinaryReader reader, bool bigEndian)
        {
            return ReadUInt16(ReadBytes(reader, 2), 0, bigEndian);
        }

        public static uint ReadUInt32(BinaryReader reader, bool bigEndian)
        {
            return ReadUInt32(ReadBytes(reader, 4), 0, bigEndian);
        }

        public static ushort ReadUInt16(byte[] data, int offset, bool bigEndian)
        {
            // Bytes 12 34 give 0x1234 when big-endian and 0x3412 when little-endian.
            return (ushort)(bigEndian ? (data[offset] << 8) | data[offset + 1] : (data[offset + 1] << 8) | data[offset]);
        }

        public static uint ReadUInt32(byte[] data, int offset, bool bigEndian)
        {
            uint value = 0;
            // Shifts in the most significant byte first, which is byte i when big-endian and byte
            // 3 - i when little-endian: 78 56 34 12 as little-endian gives 0x12345678.
            for (int i = 0; i < 4; i++)
                value = (value << 8) | data[offset + (bigEndian ? i : 3 - i)];
            return value;
        }

        private static byte[] ReadBytes(BinaryReader reader, int count)
        {
            // BinaryReader.ReadBytes returns fewer bytes at the end of the stream instead of
            // throwing.
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException("BinaryIO; record past the end of the stream");
            return bytes;
        }
    }
}
