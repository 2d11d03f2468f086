/*
 * Serves as the browser's row-event sink, recording each call as one line in events so every test
 * can assert on that list. It checks that subscribing to a property reports its existing rows as
 * inserted and then establish, and that later writes, deletes and batch commits come through as
 * updates, inserts and removals until the property is unsubscribed. It also checks that a changed
 * definitions file raises schema_changed, and that the target cell and the real-time mode are
 * kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UNET.Marshalling;
using Xunit;
using Zaltario.USpatial;

namespace Zaltario.UDMAPI.Tests
{
    public class EventTests : IRowEvents
    {
        private readonly ManagedBrowser browser = new ManagedBrowser();
        /// <summary>
        /// Key and value columns are joined with commas, so a whole event compares as one string,
        /// in arrival order.
        /// </summary>
        private readonly List<string> events = new List<string>();

        void IRowEvents.data_inserted(string prop, List<string> row)
        {
            events.Add("inserted " + prop + " " + string.Join(",", row));
        }

        void IRowEvents.data_updated(string prop, List<string> before, List<string> after)
        {
            events.Add("updated " + prop + " " + string.Join(",", before) + " " + string.Join(",", after));
        }

        void IRowEvents.data_removed(string prop, List<string> row)
        {
            events.Add("removed " + prop + " " + string.Join(",", row));
        }

        void IRowEvents.establish()
        {
            events.Add("establish");
        }

        void IRowEvents.schema_changed()
        {
            events.Add("schema_changed");
        }

        [Fact]
        public void ReportsTheChangesToASubscribedProperty()
        {
            string first, second;
            browser.create_object("Site", "events-first", out first);
            browser.create_object("Site", "events-second", out second);
            browser.set_property_value("setting", new List<string> { first, "mode" }, "old");
            // With no callback set, subscribing even to a known property returns false.
            Assert.False(browser.add_property("setting"));

            browser.set_event_callback(this);
            Assert.False(browser.add_property("nope"));
            // Once the callback is set, the existing row is reported as inserted first, and
            // establish comes last.
            Assert.True(browser.add_property("setting"));
            Assert.Contains("inserted setting " + first + ",mode,old", events);
            Assert.Equal("establish", events[events.Count - 1]);

            events.Clear();
            browser.set_property_value("setting", new List<string> { first, "mode" }, "new");
            browser.set_property_value_typed("setting", new List<string> { second, "mode" }, "other");
            // The removed row carries its last value, new, written two lines above.
            browser.delete_property_value("setting", new List<string> { first, "mode" });
            browser.set_property_values("bob", new List<PropertyCommand>
            {
                new PropertyCommand { property = "setting", args = new List<string> { second, "mode" }, value = "committed" },
            });
            // After unsubscribing, the write below raises nothing, so the list ends with the batch
            // update.
            browser.remove_property("setting");
            browser.set_property_value("setting", new List<string> { first, "mode" }, "unseen");
            Assert.Equal(new List<string>
            {
                "updated setting " + first + ",mode,old " + first + ",mode,new",
                "inserted setting " + second + ",mode,other",
                "removed setting " + first + ",mode,new",
                "updated setting " + second + ",mode,other " + second + ",mode,committed",
            }, events);
        }

        [Fact]
        public void ReportsAChangedSchema()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "definitions.txt");
            string definitions = File.ReadAllText(path);
            browser.set_event_callback(this);
            try
            {
                File.AppendAllText(path, "type Valve Machine\n");
                Assert.True(browser.update_definitions());
                Assert.Contains("Valve", browser.all_types());
                Assert.Equal(new List<string> { "schema_changed" }, events);
            }
            finally
            {
                // Restoring the file keeps the exact type list that ModelTests expects; the
                // refresh after it raises the second schema_changed.
                File.WriteAllText(path, definitions);
                browser.update_definitions();
            }
            // Refreshing an unchanged file still returns true but raises no event, so the count
            // stays at two.
            Assert.True(browser.update_definitions());
            Assert.Equal(new List<string> { "schema_changed", "schema_changed" }, events);
        }

        [Fact]
        public void KeepsTheTargetCell()
        {
            Cell cell = new Cell();
            cell.Narrow(browser.convert_object("7:udm.Site"));
            browser.load_cell(cell);
            // Cells are compared by their marshalled bytes, the target's id and type, rather than
            // by reference.
            Assert.Equal(Marshalled(cell), Marshalled(browser.target_cell()));
            // A fresh cell's target has the zero id, so its bytes differ from those of id 7.
            Assert.NotEqual(Marshalled(new Cell()), Marshalled(browser.target_cell()));
        }

        [Fact]
        public void KeepsTheRealTimeMode()
        {
            browser.real_time_mode(true);
            Assert.True(browser.real_time_mode());
            browser.real_time_mode(false);
            Assert.False(browser.real_time_mode());
        }

        private static byte[] Marshalled(Cell cell)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new ZaltarioMarshalling.Zaltario.UBase.Object().Marshall(new UBinaryWriter(stream), cell);
                return stream.ToArray();
            }
        }
    }
}
