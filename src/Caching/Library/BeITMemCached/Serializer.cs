/*
 * Turns a value into bytes for the wire and back, returning a SerializedType tag with the bytes so
 * DeSerialize can choose the matching decoder. Byte arrays pass through, strings become UTF-8,
 * DateTime and the primitive numbers go through BitConverter in the platform's byte order, and
 * anything else goes through BinaryFormatter. Byte arrays, strings and formatter output longer
 * than compressionThreshold are Deflate-compressed and given the Compressed tag; DeSerialize
 * decompresses those and calls itself with the plain tag. The caller must keep the tag with the
 * bytes, because the bytes alone don't show which type they hold.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Compression;

namespace Raldatro.Framework.Caching.Library.BeITMemCached
{
    /// <summary>
    /// This is a very hacky way of serializing and deserializing of
    /// objects to and from the wire.
    /// </summary>
    internal class Serializer
    {
        /// <summary>
        /// The threshold test is strict: with a threshold of 100, a 100-byte payload is left as it
        /// is and a 101-byte payload is compressed. DateTime, bool and the numeric types are never
        /// compressed.
        /// </summary>
        public static byte[] Serialize(object value, out SerializedType type, uint compressionThreshold)
        {
            byte[] serializedValue;
            if (value is byte[])
            {
                serializedValue = (byte[])value;
                type = SerializedType.ByteArray;

                if (serializedValue.Length > compressionThreshold)
                {
                    serializedValue = compress(serializedValue);
                    type = SerializedType.CompressedByteArray;
                }
            }
            else if (value is string)
            {
                // Length is measured after UTF-8 encoding, so a 60-character string of three-byte
                // characters counts as 180 bytes against the threshold.
                serializedValue = Encoding.UTF8.GetBytes((string)value);
                type = SerializedType.String;

                if (serializedValue.Length > compressionThreshold)
                {
                    serializedValue = compress(serializedValue);
                    type = SerializedType.CompressedString;
                }
            }
            else if (value is DateTime)
            {
                // Requires 64bits to hold integer function DateTime.ToBinary() 
                // From .Net documentation: [ToBinary()] return some higher bits are set, so it does not appear that this value can be safely cast to Int32.
                serializedValue = BitConverter.GetBytes(((DateTime)value).ToBinary());
                type = SerializedType.Datetime;
            }
            else if (value is bool)
            {
                // One byte, 1 or 0; on the way back only 1 reads as true.
                serializedValue = new byte[] { (byte)((bool)value ? 1 : 0) };
                type = SerializedType.Bool;
            }
            else if (value is byte)
            {
                serializedValue = new byte[] { (byte)value };
                type = SerializedType.Byte;
            }
            else if (value is short)
            {
                // Fixed widths follow the type: 2 bytes for short and ushort, 4 for int, uint and
                // float, 8 for long, ulong and double.
                serializedValue = BitConverter.GetBytes((short)value);
                type = SerializedType.Short;
            }
            else if (value is ushort)
            {
                serializedValue = BitConverter.GetBytes((ushort)value);
                type = SerializedType.UShort;
            }
            else if (value is int)
            {
                serializedValue = BitConverter.GetBytes((int)value);
                type = SerializedType.Int;
            }
            else if (value is uint)
            {
                serializedValue = BitConverter.GetBytes((uint)value);
                type = SerializedType.UInt;
            }
            else if (value is long)
            {
                serializedValue = BitConverter.GetBytes((long)value);
                type = SerializedType.Long;
            }
            else if (value is ulong)
            {
                serializedValue = BitConverter.GetBytes((ulong)value);
                type = SerializedType.ULong;
            }
            else if (value is float)
            {
                serializedValue = BitConverter.GetBytes((float)value);
                type = SerializedType.Float;
            }
            else if (value is double)
            {
                serializedValue = BitConverter.GetBytes((double)value);
                type = SerializedType.Double;
            }
            else
            {
                // Every value that matches none of the branches above takes this path;
                // BinaryFormatter throws SerializationException for a type that is not marked
                // serializable.
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, value);
                    serializedValue = stream.ToArray();
                    type = SerializedType.Object;

                    if (serializedValue.Length > compressionThreshold)
                    {
                        serializedValue = compress(serializedValue);
                        type = SerializedType.CompressedObject;
                    }
                }
            }
            return serializedValue;
        }

        /////////////////////////
        /// Compression

        private static byte[] compress(byte[] bytes)
        {
            // The DeflateStream must be disposed before ToArray so it writes its final block;
            // because leaveOpen is false, disposing it also closes mss, and a closed MemoryStream
            // still returns its contents from ToArray.
            using (MemoryStream mss = new MemoryStream())
            {
                using (DeflateStream ds = new DeflateStream(mss, CompressionMode.Compress, false))
                    ds.Write(bytes, 0, bytes.Length);
                mss.Close();
                return mss.ToArray();
            }
        }

        /// <summary>
        /// Returns with exactly the same amount of bytes as it was compressed.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private static byte[] decompress(byte[] bytes)
        {
            // The copy buffer is sized to the compressed length, so the output is read in chunks
            // of that size; for example, 40 compressed bytes that expand to 1000 take at least 25
            // reads, and the loop stops when Read returns 0 at the end of the stream.
            using (MemoryStream mss = new MemoryStream(bytes, false))
            {
                using (DeflateStream ds = new DeflateStream(mss, CompressionMode.Decompress, false))
                {
                    using (MemoryStream mso = new MemoryStream())
                    {
                        byte[] buffer = new byte[bytes.Length];
                        int read;
                        while ((read = ds.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            mso.Write(buffer, 0, read);
                        }
                        mso.Close();
                        return mso.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// BitConverter reads from offset 0 and ignores any trailing bytes, but an array shorter
        /// than the type's width makes it throw.
        /// </summary>
        public static object DeSerialize(byte[] bytes, SerializedType type)
        {
            object deserializedValue;
            switch (type)
            {
                case SerializedType.String:
                    deserializedValue = Encoding.UTF8.GetString(bytes);
                    break;
                case SerializedType.Datetime:
                    deserializedValue = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
                    break;
                case SerializedType.Bool:
                    // Any byte other than 1, including values written by other clients, reads as
                    // false.
                    deserializedValue = bytes[0] == 1;
                    break;
                case SerializedType.Byte:
                    deserializedValue = bytes[0];
                    break;
                case SerializedType.Short:
                    deserializedValue = BitConverter.ToInt16(bytes, 0);
                    break;
                case SerializedType.UShort:
                    deserializedValue = BitConverter.ToUInt16(bytes, 0);
                    break;
                case SerializedType.Int:
                    deserializedValue = BitConverter.ToInt32(bytes, 0);
                    break;
                case SerializedType.UInt:
                    deserializedValue = BitConverter.ToUInt32(bytes, 0);
                    break;
                case SerializedType.Long:
                    deserializedValue = BitConverter.ToInt64(bytes, 0);
                    break;
                case SerializedType.ULong:
                    deserializedValue = BitConverter.ToUInt64(bytes, 0);
                    break;
                case SerializedType.Float:
                    deserializedValue = BitConverter.ToSingle(bytes, 0);
                    break;
                case SerializedType.Double:
                    deserializedValue = BitConverter.ToDouble(bytes, 0);
                    break;
                case SerializedType.Object:
                    using (MemoryStream stream = new MemoryStream(bytes))
                    {
                        deserializedValue = new BinaryFormatter().Deserialize(stream);
                    }
                    break;

                // Each compressed tag decompresses first and then recurses with the plain tag;
                // CompressedByteArray ends in the default branch and returns the decompressed
                // array.
                case SerializedType.CompressedByteArray:
                    deserializedValue = Serializer.DeSerialize(decompress(bytes), SerializedType.ByteArray);
                    break;
                case SerializedType.CompressedString:
                    deserializedValue = Serializer.DeSerialize(decompress(bytes), SerializedType.String);
                    break;
                case SerializedType.CompressedObject:
                    deserializedValue = Serializer.DeSerialize(decompress(bytes), SerializedType.Object);
                    break;

                // ByteArray and any tag not listed above come back as the same array that was
                // passed in.
                default:
                    deserializedValue = bytes;
                    break;
            }
            return deserializedValue;
        }
    }
}
