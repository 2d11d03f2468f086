// Stand-in for the maker's binary marshalling (UNET.Marshalling and ZaltarioMarshalling): only the members that ManagedBrowser calls.
// Layout, little-endian: numbers as BinaryWriter writes them, a Char as its UTF-16 unit, a string as its Int32 UTF-8 length and
// bytes, DateTime as Int64 nanoseconds since 1970, a collection as its Int32 count and items, a UObject as its UInt64 id and type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UNET.Marshalling
{
    public class UBinaryWriter : BinaryWriter
    {
        internal static readonly DateTime TimeOrigin = new DateTime(1970, 1, 1, 0, 0, 0);

        public UBinaryWriter(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// Unlike BinaryWriter, which prefixes a string with its byte length as a 7-bit encoded
        /// integer, this override writes a fixed four-byte Int32 length before the UTF-8 bytes.
        /// </summary>
        public override void Write(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            Write(bytes.Length);
            Write(bytes);
        }

        public void Write(DateTime value)
        {
            Write((value.Ticks - TimeOrigin.Ticks) * 100);
        }
    }

    public class UBinaryReader : BinaryReader
    {
        public UBinaryReader(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// Reads the fixed four-byte Int32 length that UBinaryWriter writes, where BinaryReader
        /// would read a 7-bit encoded one.
        /// </summary>
        public override string ReadString()
        {
            return Encoding.UTF8.GetString(ReadBytes(ReadInt32()));
        }

        public DateTime ReadDateTime()
        {
            return new DateTime(UBinaryWriter.TimeOrigin.Ticks + ReadInt64() / 100);
        }
    }

    public interface IMarshaller<T>
    {
        void Marshall(UBinaryWriter writer, T value);

        void Unmarshall(UBinaryReader reader, out T value);
    }

    public class Marshaller<T> : IMarshaller<T>
    {
        private readonly Action<UBinaryWriter, T> write;
        private readonly Func<UBinaryReader, T> read;

        protected Marshaller(Action<UBinaryWriter, T> write, Func<UBinaryReader, T> read)
        {
            this.write = write;
            this.read = read;
        }

        public void Marshall(UBinaryWriter writer, T value)
        {
            write(writer, value);
        }

        public void Unmarshall(UBinaryReader reader, out T value)
        {
            value = read(reader);
        }
    }
}

namespace ZaltarioMarshalling.System
{
    using UNET.Marshalling;

    public class String : Marshaller<string>
    {
        public String() : base((writer, value) => writer.Write(value), reader => reader.ReadString())
        {
        }
    }

    public class Double : Marshaller<double>
    {
        public Double() : base((writer, value) => writer.Write(value), reader => reader.ReadDouble())
        {
        }
    }

    public class Boolean : Marshaller<bool>
    {
        public Boolean() : base((writer, value) => writer.Write(value), reader => reader.ReadBoolean())
        {
        }
    }

    public class Char : Marshaller<char>
    {
        /// <summary>
        /// BinaryWriter.Write(char) writes the character in the writer's encoding, UTF-8 by
        /// default, so this writes the two-byte UInt16 unit instead.
        /// </summary>
        public Char() : base((writer, value) => writer.Write((ushort)value), reader => (char)reader.ReadUInt16())
        {
        }
    }

    public class Byte : Marshaller<byte>
    {
        public Byte() : base((writer, value) => writer.Write(value), reader => reader.ReadByte())
        {
        }
    }

    public class Int16 : Marshaller<short>
    {
        public Int16() : base((writer, value) => writer.Write(value), reader => reader.ReadInt16())
        {
        }
    }

    public class UInt16 : Marshaller<ushort>
    {
        public UInt16() : base((writer, value) => writer.Write(value), reader => reader.ReadUInt16())
        {
        }
    }

    public class Single : Marshaller<float>
    {
        public Single() : base((writer, value) => writer.Write(value), reader => reader.ReadSingle())
        {
        }
    }

    public class Int32 : Marshaller<int>
    {
        public Int32() : base((writer, value) => writer.Write(value), reader => reader.ReadInt32())
        {
        }
    }

    public class UInt32 : Marshaller<uint>
    {
        public UInt32() : base((writer, value) => writer.Write(value), reader => reader.ReadUInt32())
        {
        }
    }

    public class Int64 : Marshaller<long>
    {
        public Int64() : base((writer, value) => writer.Write(value), reader => reader.ReadInt64())
        {
        }
    }

    public class UInt64 : Marshaller<ulong>
    {
        public UInt64() : base((writer, value) => writer.Write(value), reader => reader.ReadUInt64())
        {
        }
    }

    public class DateTime : Marshaller<global::System.DateTime>
    {
        public DateTime() : base((writer, value) => writer.Write(value), reader => reader.ReadDateTime())
        {
        }
    }
}

namespace ZaltarioMarshalling.System.Collections.Generic
{
    using UNET.Marshalling;

    public class List<T, TM> : Marshaller<List<T>> where TM : IMarshaller<T>, new()
    {
        public List() : base(Collection<T, TM>.Write, reader => new List<T>(Collection<T, TM>.Read(reader)))
        {
        }

        public List<T> Unmarshall(UBinaryReader reader)
        {
            List<T> list;
            Unmarshall(reader, out list);
            return list;
        }
    }

    public class SortedSet<T, TM> : Marshaller<SortedSet<T>> where TM : IMarshaller<T>, new()
    {
        public SortedSet() : base(Collection<T, TM>.Write, reader => new SortedSet<T>(Collection<T, TM>.Read(reader)))
        {
        }
    }

    public class SortedDictionary<K, KM, V, VM> : Marshaller<SortedDictionary<K, V>> where KM : IMarshaller<K>, new() where VM : IMarshaller<V>, new()
    {
        public SortedDictionary() : base(Write, Read)
        {
        }

        private static void Write(UBinaryWriter writer, SortedDictionary<K, V> dictionary)
        {
            Collection<KeyValuePair<K, V>, KeyValuePair<K, KM, V, VM>>.Write(writer, dictionary);
        }

        private static SortedDictionary<K, V> Read(UBinaryReader reader)
        {
            SortedDictionary<K, V> dictionary = new SortedDictionary<K, V>();
            foreach (KeyValuePair<K, V> pair in Collection<KeyValuePair<K, V>, KeyValuePair<K, KM, V, VM>>.Read(reader))
            {
                dictionary.Add(pair.Key, pair.Value);
            }
            return dictionary;
        }
    }

    public class KeyValuePair<K, KM, V, VM> : Marshaller<KeyValuePair<K, V>> where KM : IMarshaller<K>, new() where VM : IMarshaller<V>, new()
    {
        public KeyValuePair() : base(Write, Read)
        {
        }

        private static void Write(UBinaryWriter writer, KeyValuePair<K, V> pair)
        {
            new KM().Marshall(writer, pair.Key);
            new VM().Marshall(writer, pair.Value);
        }

        private static KeyValuePair<K, V> Read(UBinaryReader reader)
        {
            K key;
            V value;
            new KM().Unmarshall(reader, out key);
            new VM().Unmarshall(reader, out value);
            return new KeyValuePair<K, V>(key, value);
        }
    }

    internal static class Collection<T, TM> where TM : IMarshaller<T>, new()
    {
        public static void Write(UBinaryWriter writer, ICollection<T> items)
        {
            writer.Write(items.Count);
            foreach (T item in items)
            {
                new TM().Marshall(writer, item);
            }
        }

        public static IEnumerable<T> Read(UBinaryReader reader)
        {
            T[] items = new T[reader.ReadInt32()];
            for (int i = 0; i < items.Length; i++)
            {
                new TM().Unmarshall(reader, out items[i]);
            }
            return items;
        }
    }
}

namespace ZaltarioMarshalling.Zaltario.UBase
{
    using UNET.Marshalling;
    using UObjectType = global::Zaltario.UBase.UObject;

    public class Symbol : Marshaller<global::Zaltario.UBase.Symbol>
    {
        public Symbol() : base((writer, value) => writer.Write(value.Name ?? ""), reader => new global::Zaltario.UBase.Symbol(reader.ReadString()))
        {
        }
    }

    public class UObject : Marshaller<UObjectType>
    {
        public UObject() : base(Write, Read)
        {
        }

        private static void Write(UBinaryWriter writer, UObjectType value)
        {
            writer.Write(value.Id.Value);
            new Symbol().Marshall(writer, value.DynamicType);
        }

        private static UObjectType Read(UBinaryReader reader)
        {
            global::Zaltario.UBase.Id id = new global::Zaltario.UBase.Id();
            id.Value = reader.ReadUInt64();
            global::Zaltario.UBase.Symbol type;
            new Symbol().Unmarshall(reader, out type);
            return new UObjectType(id, type, 0u);
        }
    }

    public class Object : Marshaller<global::Zaltario.UBase.Object>
    {
        public Object() : base((writer, value) => new UObject().Marshall(writer, value.Target), Read)
        {
        }

        private static global::Zaltario.UBase.Object Read(UBinaryReader reader)
        {
            global::Zaltario.UBase.Object value = new global::Zaltario.UBase.Object();
            UObjectType target;
            new UObject().Unmarshall(reader, out target);
            value.Narrow(target);
            return value;
        }
    }
}
