/*
 * Checks reading and writing of property rows through ManagedBrowser, where a row is a list of key
 * column strings plus one value. Rows are written and read both as text and as typed values,
 * looked up by value, listed per property and committed as a user's batch. They are rejected when
 * the property, key count, key type, object string or value does not fit. NewObject creates each
 * object under a name no other test uses and fails the test at once if creation is refused.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Zaltario.UBase;

namespace Zaltario.UDMAPI.Tests
{
    public class RowTests
    {
        private readonly ManagedBrowser browser = new ManagedBrowser();

        private string NewObject(string type, string name)
        {
            string obj;
            Assert.True(browser.create_object(type, name, out obj));
            return obj;
        }

        [Fact]
        public void FindsObjectsByTheirValues()
        {
            string first = NewObject("Machine", "injection-first");
            string second = NewObject("Pump", "injection-second");
            browser.set_property_value("label", new List<string> { first }, "injection-label-first");
            browser.set_property_value("label", new List<string> { second }, "injection-label-second");
            browser.set_property_value("speed", new List<string> { first }, "1001");
            browser.set_property_value("speed", new List<string> { second }, "1002");

            Assert.Equal(first, browser.convert_string(browser.get_object_from_injection("label", "injection-label-first")));
            Assert.Equal(second, browser.convert_string(browser.get_object_from_injection("label", "injection-label-second")));
            // The value may be given typed or as text: the int 1002 and the text 1001 both match
            // speed values that were stored from text.
            Assert.Equal(second, browser.convert_string(browser.get_object_from_injection("speed", 1002)));
            Assert.Equal(first, browser.convert_string(browser.get_object_from_injection("speed", "1001")));
            // A value that no object holds gives the nil object rather than an exception.
            Assert.True(browser.get_object_from_injection("speed", 1003).Nil());
        }

        [Fact]
        public void ReadsRowsAsStringsAndAsEveryValueType()
        {
            string machine = NewObject("Machine", "read-machine");
            string other = NewObject("Pump", "read-other");
            // Each property maps to its text form and to the typed value that text must read back
            // as; count 4000000000 is above Int32 and hours is above Int64, so they need uint and
            // ulong.
            var rows = new Dictionary<string, Tuple<string, object>>
            {
                { "label", Tuple.Create("text", (object)"text") },
                { "running", Tuple.Create("true", (object)true) },
                { "rating", Tuple.Create("2.5", (object)2.5) },
                { "speed", Tuple.Create("-7", (object)(-7)) },
                { "installed", Tuple.Create("1000000500", (object)new DateTime(1970, 1, 1, 0, 0, 1).AddTicks(5)) },
                { "grade", Tuple.Create("g", (object)'g') },
                { "level", Tuple.Create("200", (object)(byte)200) },
                { "offset", Tuple.Create("-300", (object)(short)-300) },
                { "port", Tuple.Create("8080", (object)(ushort)8080) },
                { "ratio", Tuple.Create("0.1", (object)0.1f) },
                { "count", Tuple.Create("4000000000", (object)4000000000u) },
                { "serial", Tuple.Create("-9000000000", (object)-9000000000L) },
                { "hours", Tuple.Create("18000000000000000000", (object)18000000000000000000UL) },
                { "code", Tuple.Create("alpha", (object)new Symbol("alpha")) },
                { "partner", Tuple.Create(other, (object)browser.convert_object(other)) },
            };
            foreach (var row in rows)
            {
                // The property name is the failure message, so a failing assertion names the row
                // that broke.
                Assert.True(browser.set_property_value(row.Key, new List<string> { machine }, row.Value.Item1), row.Key);
                string value;
                Assert.True(browser.get_property_value(row.Key, new List<string> { machine }, out value));
                Assert.Equal(row.Value.Item1, value);
                object typed;
                Assert.True(browser.get_property_value_typed(row.Key, new List<string> { machine }, out typed));
                // Both sides are boxed, so Equals also compares CLR types: level must come back as
                // a byte 200, not an int 200, and ratio as the float 0.1f.
                Assert.Equal(row.Value.Item2, typed);
            }

            browser.set_property_value("speed", new List<string> { other }, "8");
            Dictionary<List<string>, string> values;
            Assert.True(browser.get_property_values("speed", out values));
            // Keys are List<string>, which compare by reference, so rows are found by a predicate
            // on the first key column instead of by a key lookup.
            Assert.Contains(values, x => x.Key[0] == machine && x.Value == "-7");
            Assert.Contains(values, x => x.Key[0] == other && x.Value == "8");
        }

        [Fact]
        public void WritesAndDeletesRows()
        {
            string site = NewObject("Site", "write-site");
            var first = new List<string> { site, "first" };
            var second = new List<string> { site, "second" };
            string machine = NewObject("Machine", "write-machine");
            var key = new List<string> { machine };
            string value;
            object typed;

            Assert.True(browser.set_property_value("setting", first, "one"));
            Assert.True(browser.set_property_value_typed("setting", second, "two"));
            // An empty string is stored as a value, not treated as a delete, and reads back as an
            // existing row.
            Assert.True(browser.set_property_value("setting", first, ""));
            Assert.True(browser.get_property_value("setting", first, out value));
            Assert.Equal("", value);
            Assert.True(browser.get_property_value("setting", second, out value));
            Assert.Equal("two", value);

            Assert.True(browser.set_property_value_typed("running", key, false));
            Assert.True(browser.set_property_value_typed("speed", key, 12));
            Assert.True(browser.set_property_value_typed("rating", key, 0.1));
            Assert.True(browser.set_property_value_typed("installed", key, new DateTime(2026, 12, 10)));
            Assert.True(browser.get_property_value("running", key, out value));
            // The text form of a typed write is lowercase false for the bool, and 0.1 for the
            // double below.
            Assert.Equal("false", value);
            Assert.True(browser.get_property_value("rating", key, out value));
            Assert.Equal("0.1", value);
            Assert.True(browser.get_property_value_typed("speed", key, out typed));
            Assert.Equal(12, typed);
            Assert.True(browser.get_property_value_typed("installed", key, out typed));
            Assert.Equal(new DateTime(2026, 12, 10), typed);

            // After the delete, reads of that key fail and a second delete returns false.
            Assert.True(browser.delete_property_value("setting", first));
            Assert.False(browser.get_property_value("setting", first, out value));
            Assert.False(browser.delete_property_value("setting", first));
        }

        [Fact]
        public void CommitsABatchAsAUser()
        {
            string first = NewObject("Machine", "commit-first");
            string second = NewObject("Machine", "commit-second");
            var commands = new List<PropertyCommand>
            {
                new PropertyCommand { property = "label", args = new List<string> { first }, value = "committed-first" },
                new PropertyCommand { property = "speed", args = new List<string> { second }, value = "33" },
            };
            // Commits both commands in one batch as a user; each one writes a row of a different
            // object.
            Assert.True(browser.set_property_values("alice", commands));
            string value;
            Assert.True(browser.get_property_value("label", new List<string> { first }, out value));
            Assert.Equal("committed-first", value);
            Assert.True(browser.get_property_value("speed", new List<string> { second }, out value));
            Assert.Equal("33", value);

            // The first command now carries a new label, and the appended one has a value speed
            // can't parse; the batch is refused and label keeps its old value, so even a command
            // ahead of the bad one is not applied.
            commands[0].value = "changed";
            commands.Add(new PropertyCommand { property = "speed", args = new List<string> { second }, value = "fast" });
            Assert.False(browser.set_property_values("alice", commands));
            Assert.True(browser.get_property_value("label", new List<string> { first }, out value));
            Assert.Equal("committed-first", value);
        }

        [Fact]
        public void TurnsDownUnknownPropertiesBadKeysAndBadValues()
        {
            string machine = NewObject("Machine", "bad-machine");
            string site = NewObject("Site", "bad-site");
            string value;
            Dictionary<List<string>, string> values;
            // An unknown property makes each of these three calls return false.
            Assert.False(browser.set_property_value("nope", new List<string> { machine }, "x"));
            Assert.False(browser.get_property_value("nope", new List<string> { machine }, out value));
            Assert.False(browser.get_property_values("nope", out values));

            // Rejected in turn: one key column too many, a Site object as the key of label, an
            // object name instead of its id:type string, fast as an integer, yes as a boolean, and
            // a Machine as a site value.
            Assert.False(browser.set_property_value("label", new List<string> { machine, "extra" }, "x"));
            Assert.False(browser.set_property_value("label", new List<string> { site }, "x"));
            Assert.False(browser.set_property_value("label", new List<string> { "bad-machine" }, "x"));
            Assert.False(browser.set_property_value("speed", new List<string> { machine }, "fast"));
            Assert.False(browser.set_property_value("running", new List<string> { machine }, "yes"));
            Assert.False(browser.set_property_value("site", new List<string> { machine }, machine));
            // No label was ever stored for this machine, since every write above failed, so the
            // read fails.
            Assert.False(browser.get_property_value("label", new List<string> { machine }, out value));

            object typed;
            Assert.True(browser.set_property_value("site", new List<string> { machine }, site));
            // Unlike the false returns above, a typed read of site and a float lookup on ratio
            // throw ArgumentException.
            Assert.Throws<ArgumentException>(() => browser.get_property_value_typed("site", new List<string> { machine }, out typed));
            Assert.Throws<ArgumentException>(() => browser.get_object_from_injection("ratio", 0.5f));
        }
    }
}
