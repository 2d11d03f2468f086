/*
 * Declares the native entry points of the UDMClient library and the callback signatures it calls
 * back through. Calls that produce output take an IntPtr handle and return a success flag. The
 * three buffer functions create such a handle, read its data with a byte count, and release it.
 * Names and other text go in as byte arrays that the TerminatedString marshaler ends with a zero
 * byte. Keys, typed values and cells are passed with an explicit length instead. Callbacks deliver
 * data the same way, as pointer and length pairs.
 */
using System;
using System.Runtime.InteropServices;

namespace Zaltario.UDMAPI
{
    /// Binding to the native data-model client library. Each byte[] that holds a string goes through
    /// TerminatedString, which hands the native side a copy ended by a zero byte.
    internal static class Client
    {
        /// <summary>
        /// The runtime resolves this name by platform probing, for example UDMClient.dll on Windows
        /// or libUDMClient.so on Linux.
        /// </summary>
        private const string Library = "UDMClient";

        /// <summary>
        /// Native code calls these delegates with the cdecl convention, and each IntPtr comes with
        /// a byte count, so exactly that many bytes must be copied rather than scanning for a
        /// terminator. A delegate handed to native code must stay referenced on the managed side as
        /// long as it may be called, because the function pointer alone does not keep it from being
        /// collected.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SingleRowCallbackPtr(IntPtr prop, Int32 propLength, IntPtr row, Int32 rowLength);

        /// <summary>
        /// Update callbacks get the property, the row before the change and the row after it, each
        /// with its own length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RowChangeCallbackPtr(IntPtr prop, Int32 propLength, IntPtr before, Int32 beforeLength, IntPtr row, Int32 rowLength);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StatelessCallbackPtr();

        /// <summary>
        /// All five callbacks are registered in one call: insert and remove share the single-row
        /// signature, while establish and schema change take no arguments.
        /// </summary>
        [DllImport(Library)]
        public static extern void USetRowCallbacks(SingleRowCallbackPtr insert, RowChangeCallbackPtr update, SingleRowCallbackPtr remove, StatelessCallbackPtr establish, StatelessCallbackPtr schemaChanged);

        [DllImport(Library)]
        public static extern IntPtr UCreateBufferHandle();

        /// <summary>
        /// Returns a pointer to the data held by the handle and writes its byte count to size.
        /// </summary>
        [DllImport(Library)]
        public static extern IntPtr UGetBufferData(IntPtr handle, out Int32 size);

        [DllImport(Library)]
        public static extern void UReleaseBufferHandle(IntPtr handle);

        /// <summary>
        /// bool results use the default marshaling as a four-byte Win32 BOOL, where any nonzero
        /// value reads as true.
        /// </summary>
        [DllImport(Library)]
        public static extern bool UpdateBrowserDefinitions();

        [DllImport(Library)]
        public static extern bool UGetAllProperties(IntPtr handle);

        [DllImport(Library)]
        public static extern bool UGetAllTypes(IntPtr handle);

        [DllImport(Library)]
        public static extern bool UGetPropertyKeyTypes(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop);

        [DllImport(Library)]
        public static extern bool UGetPropertyValueType(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop);

        [DllImport(Library)]
        public static extern bool UCreateObject(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] type, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] name);

        [DllImport(Library)]
        public static extern bool UDeleteNamedObject([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] type, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] name);

        [DllImport(Library)]
        public static extern bool UDeleteObject([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] obj);

        [DllImport(Library)]
        public static extern bool UGetObject(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] type, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] name);

        [DllImport(Library)]
        public static extern bool UGetName(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] obj);

        [DllImport(Library)]
        public static extern bool UGetNamedObjects(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] type);

        [DllImport(Library)]
        public static extern bool UGetNamedObjectsWithDescendants(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] type);

        [DllImport(Library)]
        public static extern bool UGetObjectFromStringInjection(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] value);

        /// <summary>
        /// The typed value goes as a raw byte array with its length and without the terminating
        /// marshaler, so it may contain zero bytes.
        /// </summary>
        [DllImport(Library)]
        public static extern bool UGetObjectFromTypedInjection(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, byte[] value, Int32 valueLength);

        /// <summary>
        /// The key is a plain byte array with an explicit length, so an encoded key with several
        /// parts may contain zero bytes.
        /// </summary>
        [DllImport(Library)]
        public static extern bool UGetPropertyValue(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, byte[] key, Int32 keyLength);

        [DllImport(Library)]
        public static extern bool UGetPropertyValueTyped(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, byte[] key, Int32 keyLength);

        [DllImport(Library)]
        public static extern bool UGetPropertyValues(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop);

        [DllImport(Library)]
        public static extern bool USetPropertyValue([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, byte[] key, Int32 keyLength, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] value);

        [DllImport(Library)]
        public static extern bool USetPropertyValueTyped([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, byte[] key, Int32 keyLength, byte[] value, Int32 valueLength);

        [DllImport(Library)]
        public static extern bool UDeletePropertyValue([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop, byte[] key, Int32 keyLength);

        /// <summary>
        /// Commits under the given user name, with the changes encoded as JSON text.
        /// </summary>
        [DllImport(Library)]
        public static extern bool UCommitChanges([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] user, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] json);

        [DllImport(Library)]
        public static extern bool UAddCallbackProperty([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop);

        [DllImport(Library)]
        public static extern void URemoveCallbackProperty([MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] prop);

        [DllImport(Library)]
        public static extern void ULoadCell(byte[] cell, Int32 cellLength);

        [DllImport(Library)]
        public static extern bool UTargetCell(IntPtr handle);

        [DllImport(Library)]
        public static extern bool UGetRealTimeMode();

        [DllImport(Library)]
        public static extern void USetRealTimeMode(bool mode);

        [DllImport(Library)]
        public static extern bool UDMTypeToSystemType(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] udmType);

        [DllImport(Library)]
        public static extern bool SystemTypeToUDMType(IntPtr handle, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(TerminatedString))] byte[] systemTypeName);

        /// <summary>
        /// Copies an input byte array into unmanaged memory with a trailing zero byte and frees
        /// that copy after the native call returns.
        /// </summary>
        private class TerminatedString : ICustomMarshaler
        {
            private static readonly TerminatedString instance = new TerminatedString();

            /// <summary>
            /// The cookie is ignored and one shared instance is returned, which works because the
            /// marshaler keeps no state between calls.
            /// </summary>
            public static ICustomMarshaler GetInstance(string cookie)
            {
                return instance;
            }

            public IntPtr MarshalManagedToNative(object managed)
            {
                // For a three-byte array this allocates four bytes, copies the three and writes 0
                // at offset 3. A null array fails at bytes.Length, so every such parameter needs
                // an array.
                byte[] bytes = (byte[])managed;
                IntPtr native = Marshal.AllocHGlobal(bytes.Length + 1);
                Marshal.Copy(bytes, 0, native, bytes.Length);
                Marshal.WriteByte(native, bytes.Length, 0);
                return native;
            }

            public void CleanUpNativeData(IntPtr native)
            {
                // Runs after the native call returns and frees the buffer from
                // MarshalManagedToNative, so native code must not keep the pointer beyond the
                // call.
                Marshal.FreeHGlobal(native);
            }

            public object MarshalNativeToManaged(IntPtr native)
            {
                // Only the managed-to-native direction occurs, since every parameter using this
                // marshaler is an input.
                throw new NotSupportedException();
            }

            public void CleanUpManagedData(object managed)
            {
            }

            public int GetNativeDataSize()
            {
                // -1 is the value the ICustomMarshaler contract uses for data that is not a value
                // type.
                return -1;
            }
        }
    }
}
