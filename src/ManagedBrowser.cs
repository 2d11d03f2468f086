/*
 * Wraps a native client behind the IManagedBrowser interface. Object handles are exchanged as
 * "Id:DynamicType" strings, and property keys are lists of strings. Each query follows one
 * pattern: create a ClientDataWrapper (or a stream for input), pass its handle or buffer and UTF-8
 * encoded arguments to a Client call, then read the result back with GetData inside the using
 * block. Typed reads and writes look up the property's value type first and choose an encoding
 * from it. Callback registration depends on the shared callbackManager, so set_event_callback must
 * run before add_property takes effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using UNET.Marshalling;
using Newtonsoft.Json;

namespace Zaltario.UDMAPI
{
    public class ManagedBrowser : IManagedBrowser
    {
        /// <summary>
        /// Stays null until set_event_callback is first called. add_property and remove_property
        /// check it and do nothing without it.
        /// </summary>
        private CallbackManager callbackManager;
        /// <summary>
        /// The Unix epoch, with DateTimeKind.Unspecified. The convert_datetime and
        /// convert_string(DateTime) conversions count from this origin.
        /// </summary>
        private static readonly DateTime ZaltarioTimeOrigin = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Passes straight through to the native client and returns its success flag unchanged.
        /// </summary>
        public bool update_definitions()
        {
            return Client.UpdateBrowserDefinitions();
        }

        public List<String> all_properties()
        {
            // The wrapper has to outlive the native call and the GetData read, so both happen
            // inside the using block. Only the symbol names leave it, so nothing returned depends
            // on the wrapper after disposal.
            using (ClientDataWrapper<SortedSet<UBase.Symbol>, ZaltarioMarshalling.System.Collections.Generic.SortedSet<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>> wrapper = new ClientDataWrapper<SortedSet<UBase.Symbol>, ZaltarioMarshalling.System.Collections.Generic.SortedSet<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>>())
            {
                // The call's return value is ignored, so the result is whatever GetData yields for
                // the wrapper.
                Client.UGetAllProperties(wrapper.GetHandle());
                SortedSet<UBase.Symbol> tmp;
                wrapper.GetData(out tmp);
                // Names come out in the SortedSet's own order, so the list is sorted the same way
                // the symbols compare.
                return tmp.Select(x => x.Name).ToList();
            }
        }

        public List<String> all_types()
        {
            using (ClientDataWrapper<SortedSet<UBase.Symbol>, ZaltarioMarshalling.System.Collections.Generic.SortedSet<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>> wrapper = new ClientDataWrapper<SortedSet<UBase.Symbol>, ZaltarioMarshalling.System.Collections.Generic.SortedSet<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>>())
            {
                // Same pattern as all_properties, with the type symbols fetched instead of
                // properties.
                Client.UGetAllTypes(wrapper.GetHandle());
                SortedSet<UBase.Symbol> tmp;
                wrapper.GetData(out tmp);
                return tmp.Select(x => x.Name).ToList();
            }
        }

        public List<String> get_property_key_types(String prop)
        {
            using (ClientDataWrapper<List<UBase.Symbol>, ZaltarioMarshalling.System.Collections.Generic.List<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>> wrapper = new ClientDataWrapper<List<UBase.Symbol>, ZaltarioMarshalling.System.Collections.Generic.List<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>>())
            {
                // Property names go over the boundary as UTF-8 bytes. An unknown property, or any
                // other failure reported by the client, gives an empty list rather than null.
                if(!Client.UGetPropertyKeyTypes(wrapper.GetHandle(), Encoding.UTF8.GetBytes(prop)))
                {
                    return new List<String>();
                }
                List<UBase.Symbol> tmp;
                wrapper.GetData(out tmp);
                return tmp.Select(x => x.Name).ToList();
            }
        }

        public String get_property_value_type(String prop)
        {
            using (ClientDataWrapper<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol> wrapper = new ClientDataWrapper<UBase.Symbol, ZaltarioMarshalling.Zaltario.UBase.Symbol>())
            {
                if(!Client.UGetPropertyValueType(wrapper.GetHandle(), Encoding.UTF8.GetBytes(prop)))
                {
                    // An empty string means the lookup failed. get_object_from_injection and
                    // set_property_value_typed then fall through to their "invalid value type"
                    // exception, since "" matches none of their type names.
                    return "";
                }
                UBase.Symbol tmp;
                wrapper.GetData(out tmp);
                return tmp.Name;
            }
        }

        public bool create_object(String type, String name, out String obj)
        {
            // Declared outside the using block, so the object can be read after the wrapper is
            // disposed when building the string handle.
            UBase.UObject tmp;

            using (ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject> obj_wrapper = new ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject>())
            {
                if(!Client.UCreateObject(obj_wrapper.GetHandle(), Encoding.UTF8.GetBytes(type), Encoding.UTF8.GetBytes(name)))
                {
                    obj = "";
                    return false;
                }
                obj_wrapper.GetData(out tmp);
            }
            // Builds the handle format used across this class. For example, an Id that prints as
            // 42 and a type Foo give "42:Foo", which convert_object splits back at the first
            // colon.
            obj = String.Concat(tmp.Id, ":", tmp.DynamicType);
            return true;
        }

        public bool delete_named_object(String type, String name)
        {
            // The type and name strings are UTF-8 encoded separately, and the client's boolean
            // result is returned as is.
            return Client.UDeleteNamedObject(Encoding.UTF8.GetBytes(type), Encoding.UTF8.GetBytes(name));
        }

        public bool delete_object(String obj)
        {
            // obj is the "Id:DynamicType" handle string, passed as raw UTF-8 without being parsed
            // here.
            return Client.UDeleteObject(Encoding.UTF8.GetBytes(obj));
        }

        public String get_object(String type, String name)
        {
            UBase.UObject obj;
            using (ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject> wrapper = new ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject>())
            {
                // The boolean result of UGetObject is not checked. Whether the lookup succeeded is
                // decided only by obj.Nil() below.
                Client.UGetObject(wrapper.GetHandle(), Encoding.UTF8.GetBytes(type), Encoding.UTF8.GetBytes(name));
                wrapper.GetData(out obj);
            }

            // A nil object, meaning no object of that type with that name, maps to null rather
            // than an empty string.
            if(obj.Nil())
            {
                return null;
            }
            return String.Concat(obj.Id, ":", obj.DynamicType);
        }

        /// <summary>
        /// Looks up an object through a property value, returning the UObject itself rather than a
        /// string handle. String values for String properties go through a dedicated string call.
        /// Every other case is binary-encoded per the property's value type and sent with the typed
        /// call.
        /// </summary>
        public UBase.UObject get_object_from_injection(String property, dynamic value)
        {
            using (ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject> wrapper = new ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject>())
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (UBinaryWriter writer = new UBinaryWriter(stream))
                    {
                        try
                        {
                            // This does a native round trip before anything is encoded. An unknown
                            // property gives "" and ends in the ArgumentException below.
                            String type = get_property_value_type(property);
                            // Both conditions must hold. A String property given a non-string
                            // value goes to the else branch, matches none of the typed names
                            // there, and throws.
                            if (type == "String" && value is string)
                            {
                                Client.UGetObjectFromStringInjection(wrapper.GetHandle(), Encoding.UTF8.GetBytes(property), Encoding.UTF8.GetBytes((string)value));
                            }
                            else
                            {
                                if (type == "Bool")
                                {
                                    // value is dynamic, so the Write overload is chosen at run
                                    // time from the actual type. Non-bool inputs go through
                                    // Convert, so the string "true" becomes true.
                                    writer.Write(value is Boolean ? (value) : (Convert.ToBoolean(value)));
                                }
                                else if (type == "Int")
                                {
                                    // Convert.ToInt32 rounds to even for non-integers: 2.5 becomes
                                    // 2 and 3.5 becomes 4. Values outside the int range throw
                                    // OverflowException, which the catch below rewraps.
                                    writer.Write(value is int ? (value) : (Convert.ToInt32(value)));
                                }
                                else if (type == "Double")
                                {
                                    writer.Write(value is double ? (value) : (Convert.ToDouble(value)));
                                }
                                else if (type == "Time")
                                {
                                    // Strings are parsed by Convert.ToDateTime using the current
                                    // culture's date format.
                                    writer.Write(value is DateTime ? (value) : (Convert.ToDateTime(value)));
                                }
                                else
                                {
                                    throw new ArgumentException("invalid value type for " + property + ": " + type);
                                }
                                // GetBuffer exposes the stream's whole internal array, which can
                                // be longer than the written data. The explicit Length tells the
                                // client how many bytes are valid.
                                Client.UGetObjectFromTypedInjection(wrapper.GetHandle(), Encoding.UTF8.GetBytes(property), stream.GetBuffer(), (int)stream.Length);
                            }

                            UBase.UObject o;
                            wrapper.GetData(out o);
                            return o;
                        }
                        catch(Exception e)
                        {
                            // Every failure, including the ArgumentException thrown above,
                            // surfaces as a new ArgumentException with only the original message.
                            // The original exception object is not attached.
                            throw new ArgumentException("exception in get_object_from_injection: " + e.Message);
                        }
                    }
                }
            }
        }

        public String get_name(String obj)
        {
            using (ClientDataWrapper<String, ZaltarioMarshalling.System.String> wrapper = new ClientDataWrapper<String, ZaltarioMarshalling.System.String>())
            {
                // Returns null, not an empty string, when the client reports failure. Callers can
                // tell "no name" apart from an empty name this way.
                if(!Client.UGetName(wrapper.GetHandle(), Encoding.UTF8.GetBytes(obj)))
                {
                    return null;
                }
                String tmp;
                wrapper.GetData(out tmp);
                return tmp;
            }
        }

        public bool get_named_objects(String type, out Dictionary<String, String> object_names)
        {
            // The initial empty dictionary is replaced by GetData on success. It only serves to
            // keep tmp definitely assigned for the compiler.
            SortedDictionary<UBase.UObject, String> tmp = new SortedDictionary<UBase.UObject, String>();
            using (ClientDataWrapper<SortedDictionary<UBase.UObject, String>, ZaltarioMarshalling.System.Collections.Generic.SortedDictionary<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject, string, ZaltarioMarshalling.System.String>> wrapper = new ClientDataWrapper<SortedDictionary<UBase.UObject, String>, ZaltarioMarshalling.System.Collections.Generic.SortedDictionary<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject, string, ZaltarioMarshalling.System.String>>())
            {
                if(!Client.UGetNamedObjects(wrapper.GetHandle(), Encoding.UTF8.GetBytes(type)))
                {
                    object_names = null;
                    return false;
                }
                wrapper.GetData(out tmp);
            }
            // Turns each UObject key into its "Id:DynamicType" handle. ToDictionary throws
            // ArgumentException if two entries produce the same handle string.
            object_names = tmp.ToDictionary(x => String.Concat(x.Key.Id, ":", x.Key.DynamicType), x => x.Value);
            return true;
        }

        /// <summary>
        /// Same as get_named_objects, but asks the client to include objects of descendant types,
        /// keyed by handle string.
        /// </summary>
        public bool get_named_objects_with_descendants(String type, out Dictionary<String, String> object_names)
        {
            SortedDictionary<UBase.UObject, String> tmp = new SortedDictionary<UBase.UObject, String>();
            using (ClientDataWrapper<SortedDictionary<UBase.UObject, String>, ZaltarioMarshalling.System.Collections.Generic.SortedDictionary<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject, string, ZaltarioMarshalling.System.String>> wrapper = new ClientDataWrapper<SortedDictionary<UBase.UObject, String>, ZaltarioMarshalling.System.Collections.Generic.SortedDictionary<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject, string, ZaltarioMarshalling.System.String>>())
            {
                if(!Client.UGetNamedObjectsWithDescendants(wrapper.GetHandle(), Encoding.UTF8.GetBytes(type)))
                {
                    object_names = null;
                    return false;
                }
                wrapper.GetData(out tmp);
            }
            object_names = tmp.ToDictionary(
                    x => String.Concat(x.Key.Id, ":", x.Key.DynamicType), x => x.Value
            );
            return true;
        }

        // overload
        public bool get_named_objects_with_descendants(String type, out Dictionary<UBase.UObject, String> object_names)
        {
            // Overload that differs only in the out parameter's type. It returns UObject keys
            // directly, so callers avoid the string round trip through convert_object.
            SortedDictionary<UBase.UObject, String> tmp = new SortedDictionary<UBase.UObject, String>();
            using (ClientDataWrapper<SortedDictionary<UBase.UObject, String>, ZaltarioMarshalling.System.Collections.Generic.SortedDictionary<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject, string, ZaltarioMarshalling.System.String>> wrapper = new ClientDataWrapper<SortedDictionary<UBase.UObject, String>, ZaltarioMarshalling.System.Collections.Generic.SortedDictionary<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject, string, ZaltarioMarshalling.System.String>>())
            {
                if(!Client.UGetNamedObjectsWithDescendants(wrapper.GetHandle(), Encoding.UTF8.GetBytes(type)))
                {
                    object_names = null;
                    return false;
                }
                wrapper.GetData(out tmp);
            }
            // Copies into a hash-based Dictionary, so the sorted order of the SortedDictionary is
            // not kept.
            object_names = tmp.ToDictionary(x => x.Key, x => x.Value);
            return true;
        }

        /// <summary>
        /// Reads one cell of a property as text. The key list is marshalled into a byte stream
        /// first, and the stream's buffer and valid length are passed along with the UTF-8 property
        /// name.
        /// </summary>
        public bool get_property_value(String prop, List<String> key, out String value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (UBinaryWriter writer = new UBinaryWriter(stream))
                {
                    ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String> marshaller = new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>();
                    // The key must be fully written before stream.Length is read in the call
                    // below, which is why marshalling comes first.
                    marshaller.Marshall(writer, key);
                    using (ClientDataWrapper<String, ZaltarioMarshalling.System.String> wrapper = new ClientDataWrapper<String, ZaltarioMarshalling.System.String>())
                    {
                        if(!Client.UGetPropertyValue(wrapper.GetHandle(), Encoding.UTF8.GetBytes(prop), stream.GetBuffer(), (int)stream.Length))
                        {
                            // value is null on failure, so a successful read of an empty string
                            // stays distinguishable.
                            value = null;
                            return false;
                        }
                        wrapper.GetData(out value);
                        return true;
                    }
                }
            }
        }

        public bool get_property_value_typed(String prop, List<String> key, out Object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (UBinaryWriter writer = new UBinaryWriter(stream))
                {
                    // The wrapper's concrete type comes from the property's value type name, so
                    // the property type is looked up before the key is even marshalled. The result
                    // arrives as a boxed object through GetDynamicData.
                    using(IClientDataWrapper wrapper = DataWrapperFactory.GetDataWrapper(get_property_value_type(prop)))
                    {
                        ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String> marshaller = new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>();
                        marshaller.Marshall(writer, key);
                        if(!Client.UGetPropertyValueTyped(wrapper.GetHandle(), Encoding.UTF8.GetBytes(prop), stream.GetBuffer(), (int)stream.Length))
                        {
                            value = null;
                            return false;
                        }
                        wrapper.GetDynamicData(out value);
                        return true;
                    }
                }
            }
        }

        public bool get_property_values(String prop, out Dictionary<List<String>, String> property_values)
        {
            // Each entry pairs a key (a list of strings) with the value in text form, as the
            // client delivers them.
            List<KeyValuePair<List<String>, String>> tmp = new List<KeyValuePair<List<String>, String>>();
            using (ClientDataWrapper<List<KeyValuePair<List<String>, String>>, ZaltarioMarshalling.System.Collections.Generic.List<KeyValuePair<List<String>, String>, ZaltarioMarshalling.System.Collections.Generic.KeyValuePair<List<String>, ZaltarioMarshalling.System.Collections.Generic.List<String, ZaltarioMarshalling.System.String>, String, ZaltarioMarshalling.System.String>>> wrapper = new ClientDataWrapper<List<KeyValuePair<List<String>, String>>, ZaltarioMarshalling.System.Collections.Generic.List<KeyValuePair<List<String>, String>, ZaltarioMarshalling.System.Collections.Generic.KeyValuePair<List<String>, ZaltarioMarshalling.System.Collections.Generic.List<String, ZaltarioMarshalling.System.String>, String, ZaltarioMarshalling.System.String>>>())
            {
                if(!Client.UGetPropertyValues(wrapper.GetHandle(), Encoding.UTF8.GetBytes(prop)))
                {
                    property_values = null;
                    return false;
                }
                wrapper.GetData(out tmp);
            }
            // List<String> compares by reference, so looking up with a newly built list of equal
            // strings will not find an entry. Callers have to enumerate the dictionary or keep the
            // same list instances.
            property_values = tmp.ToDictionary(x => x.Key, x => x.Value);
            return true;
        }

        /// <summary>
        /// Writes one cell as text. The key travels as a marshalled byte buffer with an explicit
        /// length, and the value as plain UTF-8 bytes.
        /// </summary>
        public bool set_property_value(String prop, List<String> key, String value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (UBinaryWriter writer = new UBinaryWriter(stream))
                {
                    ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String> marshaller = new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>();
                    marshaller.Marshall(writer, key);
                    return Client.USetPropertyValue(
                            Encoding.UTF8.GetBytes(prop),
                            stream.GetBuffer(),
                            (int)stream.Length,
                            Encoding.UTF8.GetBytes(value)
                    );
                }
            }
        }

        /// <summary>
        /// The typed counterpart to set_property_value. The key and the value are encoded into two
        /// separate streams, so the client gets two buffer and length pairs. The value's binary
        /// form depends on the property's value type, fetched by a native lookup first.
        /// </summary>
        public bool set_property_value_typed(String prop, List<String> key, dynamic value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (UBinaryWriter writer = new UBinaryWriter(stream))
                {
                    using(MemoryStream value_stream = new MemoryStream())
                    {
                        using(UBinaryWriter value_writer = new UBinaryWriter(value_stream))
                        {
                            ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String> marshaller = new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>();
                            marshaller.Marshall(writer, key);
                            String type = get_property_value_type(prop);
                            if(type == "String")
                            {
                                // `as string` gives null for a non-string value. What gets written
                                // then depends on UBinaryWriter's handling of null.
                                value_writer.Write(value as string);
                            }
                            else if (type == "Bool")
                            {
                                // The Bool, Int, Double and Time branches match those in
                                // get_object_from_injection, including Convert's rounding and
                                // culture-based parsing. Changes to one should be mirrored in the
                                // other.
                                value_writer.Write(value is Boolean ? (value) : (Convert.ToBoolean(value)));
                            }
                            else if (type == "Int")
                            {
                                value_writer.Write(value is int ? (value) : (Convert.ToInt32(value)));
                            }
                            else if (type == "Double")
                            {
                                value_writer.Write(value is double ? (value) : (Convert.ToDouble(value)));
                            }
                            else if (type == "Time")
                            {
                                value_writer.Write(value is DateTime ? (value) : (Convert.ToDateTime(value)));
                            }
                            else
                            {
                                // Unlike get_object_from_injection, this exception is not wrapped,
                                // so callers see the original message and type. It also covers an
                                // unknown property, whose type comes back as "".
                                throw new ArgumentException("invalid value type for " + prop + ": " + type);
                            }
                            return Client.USetPropertyValueTyped(
                                    Encoding.UTF8.GetBytes(prop),
                                    stream.GetBuffer(),
                                    (int)stream.Length,
                                    value_stream.GetBuffer(),
                                    (int)value_stream.Length
                            );
                        }
                    }
                }
            }
        }

        public bool set_property_values(String user, List<PropertyCommand> commands)
        {
            // All commands are serialized into a single JSON text with Json.NET default settings
            // and committed in one native call attributed to user.
            String commands_str = JsonConvert.SerializeObject(commands);
            return Client.UCommitChanges(Encoding.UTF8.GetBytes(user), Encoding.UTF8.GetBytes(commands_str));
        }

        public bool delete_property_value(String prop, List<String> key)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (UBinaryWriter writer = new UBinaryWriter(stream))
                {
                    ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String> marshaller = new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>();
                    marshaller.Marshall(writer, key);
                    // Removal is addressed the same way as a read, by property name plus the
                    // marshalled key buffer with its valid length.
                    return Client.UDeletePropertyValue(Encoding.UTF8.GetBytes(prop), stream.GetBuffer(), (int)stream.Length);
                }
            }
        }

        public void set_event_callback(IRowEvents cb)
        {
            // The first call creates the manager around cb. Later calls swap the callback inside
            // the existing manager, so only one manager ever exists per browser.
            if (callbackManager == null)
                callbackManager = new CallbackManager(cb);
            else
                callbackManager.SetCallback(cb);
        }

        public bool add_property(String prop)
        {
            // Short-circuits to false without contacting the client when no callback has been set.
            // Otherwise the client's result is returned.
            return (callbackManager != null) && Client.UAddCallbackProperty(Encoding.UTF8.GetBytes(prop));
        }

        public void remove_property(String prop)
        {
            // Quietly does nothing before set_event_callback, with no return value to signal it.
            if(callbackManager != null)
                Client.URemoveCallbackProperty(Encoding.UTF8.GetBytes(prop));
        }

        public void load_cell(USpatial.Cell target)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (UBinaryWriter writer = new UBinaryWriter(stream))
                {
                    // The cell is marshalled with the general Object marshaller into a stream,
                    // then sent as buffer plus valid length.
                    ZaltarioMarshalling.Zaltario.UBase.Object marshaller = new ZaltarioMarshalling.Zaltario.UBase.Object();
                    marshaller.Marshall(writer, target);
                    Client.ULoadCell(stream.GetBuffer(), (int)stream.Length);
                }
            }
        }

        public USpatial.Cell target_cell()
        {
            // A default Cell is returned unchanged when the wrapper yields no data. Callers always
            // get an instance, never null.
            USpatial.Cell cell = new USpatial.Cell();

            using (ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject> wrapper = new ClientDataWrapper<UBase.UObject, ZaltarioMarshalling.Zaltario.UBase.UObject>())
            {
                // The call's result is not checked. GetData's return value alone decides whether
                // the cell is narrowed from the fetched object.
                Client.UTargetCell(wrapper.GetHandle());
                UBase.UObject tmp;
                if(wrapper.GetData(out tmp))
                {
                    cell.Narrow(tmp);
                }
            }

            return cell;
        }

        /// <summary>
        /// This getter and the setter below are overloads sharing one name, told apart by the
        /// Boolean parameter.
        /// </summary>
        public Boolean real_time_mode()
        {
            return Client.UGetRealTimeMode();
        }

        public void real_time_mode(Boolean mode)
        {
            Client.USetRealTimeMode(mode);
        }

        /// <summary>
        /// Inverse of the "Id:DynamicType" handle format. It splits at the first colon, so "42:Foo"
        /// gives id text "42" and type "Foo". A string with no colon yields default(UBase.UObject)
        /// rather than throwing.
        /// </summary>
        public UBase.UObject convert_object(String str)
        {
            int pos = str.IndexOf(':');
            if (pos == -1) { return default(UBase.UObject); }
            String id_str = str.Substring(0, pos);
            // Everything after the first colon becomes the type name, so any further colons stay
            // inside the type string.
            String type_str = str.Substring(pos + 1);
            UBase.Id id = new UBase.Id();
            id.FromString(id_str);
            UBase.Symbol type = new UBase.Symbol(type_str);
            return new UBase.UObject(id, type, 53766315u);
        }

        public DateTime convert_datetime(String str)
        {
            UInt64 zaltario_time;
            // Null, non-numeric, negative or zero input all give default(DateTime), which is
            // 0001-01-01. The epoch itself therefore cannot be represented by "0".
            if (str == null || !UInt64.TryParse(str, out zaltario_time) || zaltario_time == 0) return default(DateTime);
            // The input counts nanoseconds, and a DateTime tick is 100 ns. For example,
            // "1500000000" gives 15000000 ticks, which is 1.5 seconds after the origin. Any
            // remainder below 100 ns is dropped by integer division.
            long ticks = (long)(zaltario_time / 100);
            return new DateTime(ZaltarioTimeOrigin.Ticks + ticks);
        }

        public String convert_string(UBase.UObject o)
        {
            // The id is parsed from its own string form and printed again before joining. The
            // output matches the handle format produced by create_object and get_object.
            String id_str = o.Id.ToString();
            String type_str = o.DynamicType.ToString();
            UBase.Id id = new UBase.Id();
            id.FromString(id_str);
            return id + ":" + type_str;
        }

        public String convert_string(DateTime dt)
        {
            // Inverse of convert_datetime: ticks since the epoch times 100 gives nanoseconds. For
            // example, 1.5 seconds after the origin gives "1500000000". Dates before the epoch
            // produce negative ticks, which the ulong cast turns into a very large number.
            long ticks = dt.Ticks - ZaltarioTimeOrigin.Ticks;
            return ((ulong)(ticks * 100)).ToString();
        }
    }
}
