using System;

namespace Raldatro.Framework.Caching.Library.BeITMemCached
{

    /// <summary>
    /// Callbacks run against a pooled socket; the generic form returns a result from the work done
    /// on it.
    /// </summary>
    internal delegate void UseSocket(PooledSocket socket);
    internal delegate T UseSocket<T>(PooledSocket socket);

    /// <summary>
    /// Stored as a ushort marker next to each value so a reader knows how to turn the bytes back
    /// into a value.
    /// </summary>
    enum SerializedType : ushort
    {
        /// <summary>
        /// The data is a byte array.
        /// </summary>
        ByteArray = 0x00,
        /// <summary>
        /// The data is a serialized object.
        /// </summary>
        Object = 0x01,
        /// <summary>
        /// The data is a string.
        /// </summary>
        String = 0x02,
        /// <summary>
        /// The data is a datetime.
        /// </summary>
        Datetime = 0x03,
        /// <summary>
        /// The data is a bool.
        /// </summary>
        Bool = 0x04,
        /// <summary>
        /// The data is a byte.
        /// </summary>
        Byte = 0x06,
        /// <summary>
        /// The data is a short.
        /// </summary>
        Short = 0x07,
        /// <summary>
        /// The data is a ushort.
        /// </summary>
        UShort = 0x08,
        /// <summary>
        /// The data is a int.
        /// </summary>
        Int = 0x09,
        /// <summary>
        /// The data is a uint.
        /// </summary>
        UInt = 0x0A,
        /// <summary>
        /// The data is a long.
        /// </summary>
        Long = 0x0B,
        /// <summary>
        /// The data is a ulong.
        /// </summary>
        ULong = 0x0C,
        /// <summary>
        /// The data is a float.
        /// </summary>
        Float = 0x0D,
        /// <summary>
        /// The data is a double.
        /// </summary>
        Double = 0x0E,
        /// <summary>
        /// The data is a compressed byte array.
        /// </summary>
        CompressedByteArray = 0xFF,
        /// <summary>
        /// The data is a compressed serialized object.
        /// </summary>
        CompressedObject = 0X0100,
        /// <summary>
        /// The data is a compressed string.
        /// </summary>
        CompressedString = 0x0101,
    }

}
