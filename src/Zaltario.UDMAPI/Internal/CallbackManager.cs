using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UNET.Marshalling;
using ZaltarioMarshalling;

namespace Zaltario.UDMAPI
{
    /// <summary>
    /// Bridges the native row callbacks to an IRowEvents listener that can be swapped at any time.
    /// </summary>
    internal class CallbackManager
    {
        IRowEvents rowEvents;

        private readonly Client.SingleRowCallbackPtr insertCb;
        private readonly Client.RowChangeCallbackPtr updateCb;
        private readonly Client.SingleRowCallbackPtr removeCb;
        private readonly Client.StatelessCallbackPtr establishCb;
        private readonly Client.StatelessCallbackPtr schemaChangedCb;

        // need to lock access to rowEvents as it can be changed at any point possibly after
        // it has been tested for null.
        private readonly object rowEventsLock = new object();

        public CallbackManager(IRowEvents rowEvents = null)
        {
            // Null is allowed; every callback is then dropped until SetCallback supplies a
            // listener.
            this.rowEvents = rowEvents;

            /// Delegate objects must be stored in corresponding member variable to retain a pointer to the native code after the
            /// delegate has lost scope to prevent garbage collecting.
            insertCb = new Client.SingleRowCallbackPtr(OnInsert);
            updateCb = new Client.RowChangeCallbackPtr(OnUpdate);
            removeCb = new Client.SingleRowCallbackPtr(OnRemove);
            establishCb = new Client.StatelessCallbackPtr(OnEstablish);
            schemaChangedCb = new Client.StatelessCallbackPtr(OnSchemaChanged);

            // Registers all five handlers at once; the native side calls them only through the
            // delegates held in the readonly fields above.
            Client.USetRowCallbacks(insertCb, updateCb, removeCb, establishCb, schemaChangedCb);
        }

        public void SetCallback(IRowEvents rowEvents)
        {
            // Callbacks run while holding this lock, so a swap waits for any callback in progress
            // to return. A handler may call SetCallback on its own thread, since the lock is
            // reentrant.
            lock (rowEventsLock)
            {
                this.rowEvents = rowEvents;
            }
        }

        /// Called when a row matching the constructed query is inserted. It calls IRowEvents.data_inserted with the property name and row-value.
        public void OnInsert(IntPtr prop, Int32 propLength, IntPtr row, Int32 rowLength)
        {
            lock (rowEventsLock)
            {
                // With no listener the native buffers are never read, so the event is lost rather
                // than queued.
                if (rowEvents == null)
                    return;

                string property = ReadProperty(prop, propLength);
                List<string> newRow = ReadRow(row, rowLength);

                rowEvents.data_inserted(property, newRow);
            }
        }

        /// Called when a row matching the constructed query is updated. It calls IRowEvents.data_updated with the property name, previous row-value and the updated value.
        public void OnUpdate(IntPtr prop, Int32 propLength, IntPtr before, Int32 beforeLength, IntPtr row, Int32 rowLength)
        {
            lock (rowEventsLock)
            {
                if (rowEvents == null)
                    return;

                string property = ReadProperty(prop, propLength);
                List<string> oldRow = ReadRow(before, beforeLength);
                List<string> newRow = ReadRow(row, rowLength);

                rowEvents.data_updated(property, oldRow, newRow);
            }
        }

        /// Called when a row matching the constructed query is removed. It calls IRowEvents.data_removed with the property name and current value.
        public void OnRemove(IntPtr prop, Int32 propLength, IntPtr row, Int32 rowLength)
        {
            lock (rowEventsLock)
            {
                if (rowEvents == null)
                    return;

                string property = ReadProperty(prop, propLength);
                List<string> removedRow = ReadRow(row, rowLength);

                rowEvents.data_removed(property, removedRow);
            }
        }

        /// Called when a table subscription is establish (initial values have been sent). It calls IRowEvents.establish.
        public void OnEstablish()
        {
            lock (rowEventsLock)
            {
                if (rowEvents == null)
                    return;
                rowEvents.establish();
            }
        }

        /// Called when the schema has changed. It calls IRowEvents.schema_changed.
        public void OnSchemaChanged()
        {
            lock (rowEventsLock)
            {
                if (rowEvents == null)
                    return;
                rowEvents.schema_changed();
            }
        }

        private static string ReadProperty(IntPtr prop, Int32 propLength)
        {
            // A zero length gives an empty string, and a negative length throws before any copy.
            byte[] propBuffer = new byte[propLength];
            Marshal.Copy(prop, propBuffer, 0, propLength);
            return Encoding.UTF8.GetString(propBuffer, 0, propLength);
        }

        private static List<string> ReadRow(IntPtr row, Int32 rowLength)
        {
            byte[] rowBuffer = new byte[rowLength];
            // The row is copied into a managed buffer first, so the reader never touches native
            // memory.
            Marshal.Copy(row, rowBuffer, 0, rowLength);

            using (MemoryStream stream = new MemoryStream(rowBuffer, 0, rowLength))
            {
                using (UBinaryReader reader = new UBinaryReader(stream))
                {
                    // Each row arrives as a marshalled list of strings, one entry per column
                    // value.
                    var listMarshaller = new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>();
                    return listMarshaller.Unmarshall(reader);
                }
            }

        }
    }
}
