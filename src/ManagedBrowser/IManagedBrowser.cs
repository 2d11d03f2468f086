/*
 * Declares the contracts for reading and writing property tables whose rows are addressed by lists
 * of string keys, for receiving row-level change notifications, and for holding a disposable
 * native handle. IManagedBrowser is the main surface. IRowEvents is the callback set registered on
 * it through set_event_callback. IClientDataWrapper is an internal disposable pairing of a handle
 * with a way to read untyped data back.
 */
namespace Zaltario.UDMAPI
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Each callback names the affected property. An update carries both the before and after row,
    /// while an insert or removal carries a single row.
    /// </summary>
    public interface IRowEvents
    {
        void data_inserted(string prop, List<string> row);
        void data_updated(string prop, List<string> before, List<string> after);
        void data_removed(string prop, List<string> row);
        void establish();
        void schema_changed();
    }

    internal interface IClientDataWrapper : IDisposable
    {
        /// <summary>
        /// The bool result tells whether data was available. The out value is untyped, so callers
        /// must cast it.
        /// </summary>
        bool GetDynamicData(out object data);

        IntPtr GetHandle();
    }

    public interface IManagedBrowser
    {
        bool update_definitions();
        List<string> all_properties();
        List<string> all_types();
        List<string> get_property_key_types(string prop);
        string get_property_value_type(string prop);
        bool create_object(string type, string name, out string obj);
        bool delete_named_object(string type, string name);
        bool delete_object(string obj);
        string get_object(string type, string name);
        Zaltario.UBase.UObject get_object_from_injection(string property, object value);
        string get_name(string obj);
        bool get_named_objects(string type,
                                out Dictionary<string, string> object_names);
        bool get_named_objects_with_descendants(string type,
                                                out Dictionary<string, string> object_names);
        /// <summary>
        /// Differs from the previous overload only in the key type of its out dictionary, so the
        /// compiler picks between them by the declared type of the out variable.
        /// </summary>
        bool get_named_objects_with_descendants(string type,
                                                out Dictionary<Zaltario.UBase.UObject, string> object_names);
        bool get_property_value(string prop,
                                List<string> key,
                                out string value);
        bool get_property_value_typed(string prop,
                                      List<string> key,
                                      out object value);
        bool get_property_values(string prop,
                                 out Dictionary<List<string>, string> property_values);
        bool set_property_value(string prop,
                                List<string> key,
                                string value);
        bool set_property_value_typed(string prop,
                                      List<string> key,
                                      object value);
        /// <summary>
        /// Applies a batch of PropertyCommand entries, each naming a property, its key arguments
        /// and a value, on behalf of the given user.
        /// </summary>
        bool set_property_values(string user,
                                 List<PropertyCommand> commands);
        bool delete_property_value(string prop,
                                   List<string> key);
        void set_event_callback(IRowEvents cb);
        bool add_property(string prop);
        void remove_property(string prop);

        void load_cell(Zaltario.USpatial.Cell target);
        Zaltario.USpatial.Cell target_cell();
        bool real_time_mode();
        /// <summary>
        /// Together with the parameterless overload, this forms a getter and setter pair.
        /// </summary>
        void real_time_mode(bool mode);

        /// <summary>
        /// These converters pair up: strings to UObject or DateTime, and back.
        /// </summary>
        Zaltario.UBase.UObject convert_object(string str);
        DateTime convert_datetime(string str);
        string convert_string(Zaltario.UBase.UObject o);
        string convert_string(DateTime dt);
    }
}
