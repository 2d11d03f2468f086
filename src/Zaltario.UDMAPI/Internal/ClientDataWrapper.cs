/*
 * Wraps a native client buffer handle and turns its bytes into a typed managed value, and picks
 * the right wrapper from a type-name string. The factory maps each supported name to a
 * ClientDataWrapper closed over a CLR type and its matching marshaller. A wrapper creates its
 * native buffer when constructed and exposes the handle through GetHandle. GetData copies the
 * buffer's bytes into a managed array and unmarshalls them through a UBinaryReader. The handle is
 * released once, by Dispose or by the finalizer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ZaltarioMarshalling;
using Zaltario.UBase;
using UNET.Marshalling;

namespace Zaltario.UDMAPI
{
    /// <summary>
    /// The new() constraint lets GetData build a fresh marshaller on each call, so no marshaller
    /// state is kept between reads.
    /// </summary>
    internal class ClientDataWrapper<DataType, Marshaller> : IClientDataWrapper where Marshaller : IMarshaller<DataType>, new()
    {
        private IntPtr handle;
        private bool disposedValue = false;

        public ClientDataWrapper()
        {
            // This instance owns the handle until Dispose or the finalizer releases it.
            handle = Client.UCreateBufferHandle();
        }

        /// <summary>
        /// Boxes the typed result for callers that know the type only at runtime; on failure data
        /// holds the boxed default, such as 0.0 for double or null for string.
        /// </summary>
        public bool GetDynamicData(out object data)
        {
            DataType value;
            bool result = GetData(out value);
            data = value;
            return result;
        }

        public bool GetData(out DataType data)
        {
            // get the data pointer and size in bytes
            Int32 size = 0;
            IntPtr unmanagedData = Client.UGetBufferData(handle, out size);

            // A zero size or null pointer means there is nothing to read, so the method returns
            // false with the default value instead of unmarshalling zero bytes.
            if ((size == 0) || (unmanagedData == IntPtr.Zero))
            {
                data = default(DataType);
                return false;
            }

            // copy the data into a managed buffer
            byte[] buffer = new byte[size];
            // Copying into a managed array lets the stream and reader work on managed memory only.
            Marshal.Copy(unmanagedData, buffer, 0, size);

            // create a MemoryStream off the buffer for unmarshalling
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                using (UBinaryReader reader = new UBinaryReader(stream))
                {
                    // Unmarshall into the target object.
                    Marshaller marshaller = new Marshaller();
                    data = default(DataType);
                    marshaller.Unmarshall(reader, out data);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns IntPtr.Zero once the wrapper has been disposed.
        /// </summary>
        public IntPtr GetHandle()
        {
            return handle;
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless, so the handle is released only once;
            // disposing is not checked because the only resource held is unmanaged.
            if (!disposedValue)
            {
                if (handle != IntPtr.Zero)
                {
                    Client.UReleaseBufferHandle(handle);
                    handle = IntPtr.Zero;
                }

                disposedValue = true;
            }
        }

        ~ClientDataWrapper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // After the handle is released, the finalizer has nothing left to do, so it is
            // skipped.
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    internal static class DataWrapperFactory
    {
        /// <summary>
        /// Matching is exact and case-sensitive; any other name, including null, throws
        /// ArgumentException. Note that "Char" maps to char and "UChar" maps to byte.
        /// </summary>
        public static IClientDataWrapper GetDataWrapper(string valueType)
        {
            // Must support all the types in ClientUserItem::queryValue() and ClientUserItem::insertValue() c++ functions.
            if (valueType == "Double")
                return new ClientDataWrapper<double, ZaltarioMarshalling.System.Double>();
            else if (valueType == "Bool")
                return new ClientDataWrapper<bool, ZaltarioMarshalling.System.Boolean>();
            else if (valueType == "String")
                return new ClientDataWrapper<string, ZaltarioMarshalling.System.String>();
            else if (valueType == "Char")
                return new ClientDataWrapper<char, ZaltarioMarshalling.System.Char>();
            else if (valueType == "UChar")
                return new ClientDataWrapper<byte, ZaltarioMarshalling.System.Byte>();
            else if (valueType == "Short")
                return new ClientDataWrapper<short, ZaltarioMarshalling.System.Int16>();
            else if (valueType == "UShort")
                return new ClientDataWrapper<ushort, ZaltarioMarshalling.System.UInt16>();
            else if (valueType == "Float")
                return new ClientDataWrapper<float, ZaltarioMarshalling.System.Single>();
            else if (valueType == "Int")
                return new ClientDataWrapper<int, ZaltarioMarshalling.System.Int32>();
            else if (valueType == "UInt")
                return new ClientDataWrapper<uint, ZaltarioMarshalling.System.UInt32>();
            else if (valueType == "LongLong")
                return new ClientDataWrapper<long, ZaltarioMarshalling.System.Int64>();
            else if (valueType == "ULongLong")
                return new ClientDataWrapper<ulong, ZaltarioMarshalling.System.UInt64>();
            else if (valueType == "Time")
                return new ClientDataWrapper<System.DateTime, ZaltarioMarshalling.System.DateTime>();
            else if (valueType == "Symbol")
                return new ClientDataWrapper<Zaltario.UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>();
            else if (valueType == "Object")
                return new ClientDataWrapper<Zaltario.UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject>();
            else
                throw new System.ArgumentException("Unsupported property type");
        }
    }
}
