/*
 * Checks the schema and object side of ManagedBrowser: it lists types and properties after the
 * definitions are refreshed, and maps type names to and from platform symbols with the udm.
 * prefix. It also creates, finds, names and deletes objects by type and name, lists a type's
 * objects with or without descendants, and rejects unknown types, unknown properties and names
 * already taken within a type.
 */
using System.Collections.Generic;
using Xunit;
using Zaltario.UBase;

namespace Zaltario.UDMAPI.Tests
{
    public class ModelTests
    {
        private readonly ManagedBrowser browser = new ManagedBrowser();

        [Fact]
        public void BrowsesTheSchemaAfterRefreshingIt()
        {
            Assert.True(browser.update_definitions());
            // Types are listed in this exact order, so the definitions file must be as EventTests
            // restores it.
            Assert.Equal(new List<string> { "Machine", "Pump", "Site" }, browser.all_types());
            Assert.Contains("label", browser.all_properties());
            Assert.Contains("setting", browser.all_properties());
            // setting is keyed by a Site object and a string, the two columns that RowTests and
            // EventTests pass.
            Assert.Equal(new List<string> { "Site", "String" }, browser.get_property_key_types("setting"));
            Assert.Equal("Double", browser.get_property_value_type("rating"));
            Assert.Equal("String", browser.get_property_value_type("label"));
        }

        [Fact]
        public void MapsTypesBothWays()
        {
            Assert.Equal("udm.Pump", TypeUtils.udm_type_to_system_type("Pump").Name);
            Assert.Equal("Machine", TypeUtils.system_type_to_udm_type(new Symbol("udm.Machine")));
            // An unknown name maps to the default symbol, and a symbol without the udm. prefix
            // maps to null.
            Assert.Equal(default(Symbol), TypeUtils.udm_type_to_system_type("Nope"));
            Assert.Null(TypeUtils.system_type_to_udm_type(new Symbol("Machine")));
        }

        [Fact]
        public void CreatesFindsNamesAndDeletesObjects()
        {
            string machine, pump;
            Assert.True(browser.create_object("Machine", "objects-machine", out machine));
            Assert.True(browser.create_object("Pump", "objects-pump", out pump));
            Assert.EndsWith(":udm.Pump", pump);
            Assert.Equal(machine, browser.get_object("Machine", "objects-machine"));
            Assert.Equal("objects-pump", browser.get_name(pump));

            Assert.True(browser.delete_object(machine));
            Assert.True(browser.delete_named_object("Pump", "objects-pump"));
            Assert.Null(browser.get_object("Machine", "objects-machine"));
            Assert.Null(browser.get_name(pump));
            // Deleting again, by string or by type and name, returns false rather than throwing.
            Assert.False(browser.delete_object(machine));
            Assert.False(browser.delete_named_object("Pump", "objects-pump"));
        }

        [Fact]
        public void ListsTheObjectsOfATypeWithAndWithoutDescendants()
        {
            string machine, pump;
            browser.create_object("Machine", "list-machine", out machine);
            browser.create_object("Pump", "list-pump", out pump);

            Dictionary<string, string> names;
            Assert.True(browser.get_named_objects("Machine", out names));
            Assert.Equal("list-machine", names[machine]);
            // Without descendants, only objects of exactly Machine are listed, so the Pump is left
            // out.
            Assert.DoesNotContain(pump, names.Keys);

            // With descendants the Pump is listed too, so the definitions make Pump a descendant
            // of Machine.
            Assert.True(browser.get_named_objects_with_descendants("Machine", out names));
            Assert.Equal("list-machine", names[machine]);
            Assert.Equal("list-pump", names[pump]);

            Dictionary<UObject, string> objects;
            // The UObject-keyed overload is looked up with convert_object results, which match by
            // id and type.
            Assert.True(browser.get_named_objects_with_descendants("Machine", out objects));
            Assert.Equal("list-machine", objects[browser.convert_object(machine)]);
            Assert.Equal("list-pump", objects[browser.convert_object(pump)]);
        }

        [Fact]
        public void TurnsDownUnknownTypesAndPropertiesAndTakenNames()
        {
            string obj;
            Assert.Empty(browser.get_property_key_types("nope"));
            Assert.Equal("", browser.get_property_value_type("nope"));
            Assert.False(browser.create_object("Nope", "unknown-type", out obj));
            // A failed create sets the out string to empty, not null.
            Assert.Equal("", obj);
            Dictionary<string, string> names;
            Assert.False(browser.get_named_objects("Nope", out names));
            Assert.False(browser.get_named_objects_with_descendants("Nope", out names));

            Assert.True(browser.create_object("Site", "taken", out obj));
            // Names are unique per type: the same name fails a second time for Site but succeeds
            // for Machine.
            Assert.False(browser.create_object("Site", "taken", out obj));
            Assert.True(browser.create_object("Machine", "taken", out obj));
        }
    }
}
