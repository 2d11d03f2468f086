/*
 * Runs the managed browser once from start to end and writes each result to the console. It loads
 * definitions and lists types and properties, then creates two objects and sets and reads their
 * label and speed. It lists named objects of Machine and its descendants, then registers a
 * Printer, subscribes to label, commits a batch as a user and unsubscribes. Last, it reads back
 * the stored installation time. The object string returned through create_object is reused as the
 * one-element key for every property call on that object.
 */
using System;
using System.Collections.Generic;

namespace Zaltario.UDMAPI.Example
{
    // Prints each row event that the browser reports.
    class Printer : IRowEvents
    {
        public void data_inserted(string prop, List<string> row)
        {
            Console.WriteLine("  inserted " + prop + ": " + string.Join(", ", row));
        }

        /// <summary>
        /// Only the after row is printed; the before row is received but not shown.
        /// </summary>
        public void data_updated(string prop, List<string> before, List<string> after)
        {
            Console.WriteLine("  updated " + prop + ": " + string.Join(", ", after));
        }

        public void data_removed(string prop, List<string> row)
        {
            Console.WriteLine("  removed " + prop + ": " + string.Join(", ", row));
        }

        public void establish()
        {
            Console.WriteLine("  established");
        }

        public void schema_changed()
        {
            Console.WriteLine("  schema changed");
        }
    }

    class Program
    {
        static void Main()
        {
            ManagedBrowser browser = new ManagedBrowser();
            Console.WriteLine("update_definitions: " + browser.update_definitions());
            Console.WriteLine("types: " + string.Join(", ", browser.all_types()));
            Console.WriteLine("properties: " + string.Join(", ", browser.all_properties()));

            string machine, pump;
            // The status returned by create_object is printed before the object string it wrote to
            // the out parameter.
            Console.WriteLine("create Machine m1: " + browser.create_object("Machine", "m1", out machine) + " " + machine);
            Console.WriteLine("create Pump p1: " + browser.create_object("Pump", "p1", out pump) + " " + pump);
            foreach (string obj in new[] { machine, pump })
            {
                // A property keyed by a single object takes a key list holding just that object
                // string.
                var key = new List<string> { obj };
                browser.set_property_value("label", key, "label of " + browser.get_name(obj));
                // speed goes through the typed setter with an int, while label goes through the
                // string setter; each is read back with the matching getter.
                browser.set_property_value_typed("speed", key, 1500);
                string label;
                object speed;
                browser.get_property_value("label", key, out label);
                browser.get_property_value_typed("speed", key, out speed);
                Console.WriteLine(obj + ": label '" + label + "', speed " + speed);
            }

            Dictionary<string, string> names;
            // Only the dictionary's values are printed, not its keys.
            browser.get_named_objects_with_descendants("Machine", out names);
            Console.WriteLine("Machine and descendants: " + string.Join(", ", names.Values));

            // The Printer is set before add_property so that any row events for label can reach it
            // while the subscription lasts, which covers the batch commit.
            browser.set_event_callback(new Printer());
            Console.WriteLine("subscribe to label:");
            browser.add_property("label");
            Console.WriteLine("commit a batch as alice:");
            // Both commands go in one call attributed to alice; installed gets a string made by
            // convert_string from the current UTC time.
            browser.set_property_values("alice", new List<PropertyCommand>
            {
                new PropertyCommand { property = "label", args = new List<string> { machine }, value = "renamed" },
                new PropertyCommand { property = "installed", args = new List<string> { machine }, value = browser.convert_string(DateTime.UtcNow) },
            });
            browser.remove_property("label");

            string installed;
            browser.get_property_value("installed", new List<string> { machine }, out installed);
            // The stored string is converted back with convert_datetime, so the line shows both
            // forms of the same time.
            Console.WriteLine("installed: " + installed + " = " + browser.convert_datetime(installed));
        }
    }
}
