// Stand-in for the maker's native data-model client library: an in-memory data model whose schema is read from definitions.txt beside it.
// Answers are written to buffer handles in the layout that the platform stand-in's marshallers read.
#include <nlohmann/json.hpp>
#include <dlfcn.h>
#include <charconv>
#include <cstdint>
#include <cstring>
#include <fstream>
#include <map>
#include <set>
#include <sstream>
#include <string>
#include <vector>

typedef void (*SingleRowCallback)(const char* prop, int32_t propLength, const char* row, int32_t rowLength);
typedef void (*RowChangeCallback)(const char* prop, int32_t propLength, const char* before, int32_t beforeLength, const char* row, int32_t rowLength);
typedef void (*StatelessCallback)();

namespace
{
    typedef std::vector<std::string> Row;
    typedef std::map<Row, std::string> Table;

    // The Symbol that objects of a definitions type carry as their dynamic type is the type's name behind this prefix.
    const std::string SystemPrefix = "udm.";

    struct Property
    {
        std::string valueType;
        Row keyTypes;
        bool operator==(const Property&) const = default;
    };

    struct Definitions
    {
        std::map<std::string, std::string> parents;
        std::map<std::string, Property> properties;
        bool operator==(const Definitions&) const = default;
    };

    struct Object
    {
        std::string type;
        std::string name;
    };

    // A change to a row of a property; before or after is empty for an insert or a removal.
    struct Event
    {
        std::string prop;
        Row before;
        Row after;
    };

    Definitions definitions;
    bool loaded = false;
    std::map<uint64_t, Object> objects;
    uint64_t lastId = 0;
    std::map<std::string, Table> tables;
    std::set<std::string> subscribed;
    std::string cell;
    int32_t realTimeMode = 0;
    SingleRowCallback onInsert;
    RowChangeCallback onUpdate;
    SingleRowCallback onRemove;
    StatelessCallback onEstablish;
    StatelessCallback onSchemaChanged;

    struct Writer
    {
        std::string& out;

        template <class T> void put(T value)
        {
            out.append(reinterpret_cast<const char*>(&value), sizeof value);
        }

        void text(const std::string& value)
        {
            put<int32_t>(value.size());
            out += value;
        }

        void row(const Row& row)
        {
            put<int32_t>(row.size());
            for (const std::string& column : row)
            {
                text(column);
            }
        }
    };

    struct Reader
    {
        const char* next;
        const char* end;

        template <class T> bool get(T& value)
        {
            if (end - next < static_cast<long>(sizeof value))
            {
                return false;
            }
            std::memcpy(&value, next, sizeof value);
            next += sizeof value;
            return true;
        }

        bool text(std::string& value)
        {
            int32_t size;
            if (!get(size) || size < 0 || end - next < size)
            {
                return false;
            }
            value.assign(next, size);
            next += size;
            return true;
        }

        bool row(Row& row)
        {
            int32_t size;
            if (!get(size) || size < 0)
            {
                return false;
            }
            row.resize(size);
            for (std::string& column : row)
            {
                if (!text(column))
                {
                    return false;
                }
            }
            return true;
        }
    };

    Writer buffer(void* handle)
    {
        return Writer{*static_cast<std::string*>(handle)};
    }

    bool readDefinitions()
    {
        Dl_info library;
        dladdr(reinterpret_cast<void*>(&readDefinitions), &library);
        std::string path = library.dli_fname;
        std::ifstream file(path.substr(0, path.find_last_of('/') + 1) + "definitions.txt");
        if (!file)
        {
            return false;
        }
        Definitions read;
        std::string line, word, name;
        while (std::getline(file, line))
        {
            std::istringstream words(line);
            if (!(words >> word >> name))
            {
                continue;
            }
            if (word == "type")
            {
                words >> read.parents[name];
            }
            else if (word == "property")
            {
                Property& property = read.properties[name];
                words >> property.valueType;
                while (words >> word)
                {
                    property.keyTypes.push_back(word);
                }
            }
        }
        bool changed = loaded && !(read == definitions);
        definitions = read;
        loaded = true;
        if (changed && onSchemaChanged)
        {
            onSchemaChanged();
        }
        return true;
    }

    void load()
    {
        if (!loaded)
        {
            readDefinitions();
        }
    }

    bool isA(std::string type, const std::string& ancestor)
    {
        while (!type.empty() && type != ancestor)
        {
            auto parent = definitions.parents.find(type);
            type = parent == definitions.parents.end() ? "" : parent->second;
        }
        return !type.empty();
    }

    std::string column(std::map<uint64_t, Object>::const_iterator object)
    {
        return std::to_string(object->first) + ":" + SystemPrefix + object->second.type;
    }

    // The object that a column string "id:Type" names, or objects.end().
    std::map<uint64_t, Object>::const_iterator findObject(const std::string& str)
    {
        uint64_t id = 0;
        std::from_chars(str.data(), str.data() + str.size(), id);
        auto object = objects.find(id);
        return (object != objects.end() && column(object) == str) ? object : objects.end();
    }

    void writeObject(Writer out, std::map<uint64_t, Object>::const_iterator object)
    {
        out.put<uint64_t>(object->first);
        out.text(SystemPrefix + object->second.type);
    }

    // Calls action with a zero of the C++ type that a number type name stands for; false for other names.
    template <class Action> bool numberType(const std::string& type, Action action)
    {
        if (type == "UChar")
            action(uint8_t());
        else if (type == "Short")
            action(int16_t());
        else if (type == "UShort")
            action(uint16_t());
        else if (type == "Int")
            action(int32_t());
        else if (type == "UInt")
            action(uint32_t());
        else if (type == "LongLong")
            action(int64_t());
        else if (type == "ULongLong" || type == "Time")
            action(uint64_t());
        else if (type == "Float")
            action(float());
        else if (type == "Double")
            action(double());
        else
            return false;
        return true;
    }

    template <class T> std::string toString(T value)
    {
        char digits[64];
        return std::string(digits, std::to_chars(digits, digits + sizeof digits, value).ptr);
    }

    template <class T> bool parse(const std::string& str, T& value)
    {
        auto [end, error] = std::from_chars(str.data(), str.data() + str.size(), value);
        return !str.empty() && error == std::errc() && end == str.data() + str.size();
    }

    // Reads a column string as the given type into its canonical form; false when it doesn't read as that type.
    bool canonical(const std::string& type, const std::string& str, std::string& out)
    {
        bool taken = false;
        out = str;
        if (type == "String" || type == "Symbol")
            return true;
        if (type == "Bool")
            return str == "true" || str == "false";
        if (type == "Char")
            return str.size() == 1 && static_cast<unsigned char>(str[0]) < 0x80;
        if (numberType(type, [&](auto value) { taken = parse(str, value); out = toString(value); }))
            return taken;
        auto object = findObject(str);
        return object != objects.end() && (type == "Object" || isA(object->second.type, type));
    }

    // Writes a canonical column string in the typed layout of its type.
    void writeTyped(Writer out, const std::string& type, const std::string& str)
    {
        if (type == "String" || type == "Symbol")
            out.text(str);
        else if (type == "Bool")
            out.put<uint8_t>(str == "true");
        else if (type == "Char")
            out.put<uint16_t>(str[0]);
        else if (!numberType(type, [&](auto value) { parse(str, value); out.put(value); }))
            writeObject(out, findObject(str));
    }

    // Reads a value in the typed layout of its type into a column string; false for a layout that it can't read.
    bool readTyped(Reader in, const std::string& type, std::string& str)
    {
        bool taken = false;
        uint8_t flag = 0;
        if (type == "String" || type == "Symbol")
            return in.text(str);
        if (type == "Bool")
        {
            taken = in.get(flag);
            str = flag ? "true" : "false";
        }
        else
        {
            numberType(type, [&](auto value) { taken = in.get(value); str = toString(value); });
        }
        return taken;
    }

    const Property* findProperty(const std::string& prop)
    {
        load();
        auto property = definitions.properties.find(prop);
        return property == definitions.properties.end() ? nullptr : &property->second;
    }

    // Reads a marshalled key of a property into its canonical columns; false when it isn't taken.
    bool readKey(const Property& property, const char* bytes, int32_t length, Row& key)
    {
        Row columns;
        if (!Reader{bytes, bytes + length}.row(columns) || columns.size() != property.keyTypes.size())
        {
            return false;
        }
        key.resize(columns.size());
        for (size_t i = 0; i < columns.size(); i++)
        {
            if (!canonical(property.keyTypes[i], columns[i], key[i]))
            {
                return false;
            }
        }
        return true;
    }

    Row withValue(Row key, const std::string& value)
    {
        key.push_back(value);
        return key;
    }

    // Puts the value at the key of a property in the given tables, or removes that row when value is null; false when not taken.
    bool put(std::map<std::string, Table>& into, const std::string& prop, const Row& key, const std::string* value, std::vector<Event>& events)
    {
        Table& table = into[prop];
        auto row = table.find(key);
        Row before = row == table.end() ? Row() : withValue(key, row->second);
        std::string str;
        if (!value)
        {
            if (row == table.end())
            {
                return false;
            }
            table.erase(row);
            events.push_back(Event{prop, before, Row()});
            return true;
        }
        if (!canonical(findProperty(prop)->valueType, *value, str))
        {
            return false;
        }
        table[key] = str;
        events.push_back(Event{prop, before, withValue(key, str)});
        return true;
    }

    void publish(const std::vector<Event>& events)
    {
        for (const Event& event : events)
        {
            if (!subscribed.count(event.prop))
            {
                continue;
            }
            std::string before, after;
            Writer{before}.row(event.before);
            Writer{after}.row(event.after);
            if (event.before.empty())
                onInsert(event.prop.data(), event.prop.size(), after.data(), after.size());
            else if (event.after.empty())
                onRemove(event.prop.data(), event.prop.size(), before.data(), before.size());
            else
                onUpdate(event.prop.data(), event.prop.size(), before.data(), before.size(), after.data(), after.size());
        }
    }

    bool change(const char* prop, const char* keyBytes, int32_t keyLength, const std::string* value)
    {
        const Property* property = findProperty(prop);
        Row key;
        std::vector<Event> events;
        if (!property || !readKey(*property, keyBytes, keyLength, key) || !put(tables, prop, key, value, events))
        {
            return false;
        }
        publish(events);
        return true;
    }

    // Answers with the object, the first key column, whose value of prop is the given column string.
    bool findByValue(void* handle, const std::string& prop, const std::string& value)
    {
        std::string str;
        if (!canonical(findProperty(prop)->valueType, value, str))
        {
            return false;
        }
        for (const auto& [key, rowValue] : tables[prop])
        {
            if (rowValue == str && !key.empty() && findObject(key[0]) != objects.end())
            {
                writeObject(buffer(handle), findObject(key[0]));
                return true;
            }
        }
        return false;
    }

    bool writeNamedObjects(void* handle, const std::string& type, bool withDescendants)
    {
        load();
        if (!definitions.parents.count(type))
        {
            return false;
        }
        Writer out = buffer(handle);
        std::vector<std::map<uint64_t, Object>::const_iterator> found;
        for (auto object = objects.cbegin(); object != objects.cend(); ++object)
        {
            if (object->second.type == type || (withDescendants && isA(object->second.type, type)))
            {
                found.push_back(object);
            }
        }
        out.put<int32_t>(found.size());
        for (auto object : found)
        {
            writeObject(out, object);
            out.text(object->second.name);
        }
        return true;
    }

    // Answers with the names that a map holds as its keys.
    template <class Map> bool writeNames(void* handle, const Map& map)
    {
        Writer out = buffer(handle);
        out.put<int32_t>(map.size());
        for (const auto& entry : map)
        {
            out.text(entry.first);
        }
        return true;
    }

    std::map<uint64_t, Object>::const_iterator findNamed(const std::string& type, const std::string& name)
    {
        load();
        for (auto object = objects.cbegin(); object != objects.cend(); ++object)
        {
            if (object->second.type == type && object->second.name == name)
            {
                return object;
            }
        }
        return objects.cend();
    }
}

extern "C"
{
    void USetRowCallbacks(SingleRowCallback insert, RowChangeCallback update, SingleRowCallback remove, StatelessCallback establish, StatelessCallback schemaChanged)
    {
        onInsert = insert;
        onUpdate = update;
        onRemove = remove;
        onEstablish = establish;
        onSchemaChanged = schemaChanged;
    }

    void* UCreateBufferHandle()
    {
        return new std::string();
    }

    const char* UGetBufferData(void* handle, int32_t* size)
    {
        std::string* data = static_cast<std::string*>(handle);
        *size = data->size();
        return data->data();
    }

    void UReleaseBufferHandle(void* handle)
    {
        delete static_cast<std::string*>(handle);
    }

    int32_t UpdateBrowserDefinitions()
    {
        return readDefinitions();
    }

    int32_t UGetAllProperties(void* handle)
    {
        load();
        return writeNames(handle, definitions.properties);
    }

    int32_t UGetAllTypes(void* handle)
    {
        load();
        return writeNames(handle, definitions.parents);
    }

    int32_t UGetPropertyKeyTypes(void* handle, const char* prop)
    {
        const Property* property = findProperty(prop);
        if (property)
        {
            buffer(handle).row(property->keyTypes);
        }
        return property != nullptr;
    }

    int32_t UGetPropertyValueType(void* handle, const char* prop)
    {
        const Property* property = findProperty(prop);
        if (property)
        {
            buffer(handle).text(property->valueType);
        }
        return property != nullptr;
    }

    int32_t UCreateObject(void* handle, const char* type, const char* name)
    {
        load();
        if (!definitions.parents.count(type) || findNamed(type, name) != objects.cend())
        {
            return false;
        }
        objects[++lastId] = Object{type, name};
        writeObject(buffer(handle), objects.find(lastId));
        return true;
    }

    int32_t UDeleteNamedObject(const char* type, const char* name)
    {
        auto object = findNamed(type, name);
        if (object == objects.cend())
        {
            return false;
        }
        objects.erase(object);
        return true;
    }

    int32_t UDeleteObject(const char* obj)
    {
        auto object = findObject(obj);
        if (object == objects.cend())
        {
            return false;
        }
        objects.erase(object);
        return true;
    }

    int32_t UGetObject(void* handle, const char* type, const char* name)
    {
        auto object = findNamed(type, name);
        if (object == objects.cend())
        {
            return false;
        }
        writeObject(buffer(handle), object);
        return true;
    }

    int32_t UGetName(void* handle, const char* obj)
    {
        auto object = findObject(obj);
        if (object == objects.cend())
        {
            return false;
        }
        buffer(handle).text(object->second.name);
        return true;
    }

    int32_t UGetNamedObjects(void* handle, const char* type)
    {
        return writeNamedObjects(handle, type, false);
    }

    int32_t UGetNamedObjectsWithDescendants(void* handle, const char* type)
    {
        return writeNamedObjects(handle, type, true);
    }

    int32_t UGetObjectFromStringInjection(void* handle, const char* prop, const char* value)
    {
        return findProperty(prop) && findByValue(handle, prop, value);
    }

    int32_t UGetObjectFromTypedInjection(void* handle, const char* prop, const char* value, int32_t valueLength)
    {
        const Property* property = findProperty(prop);
        std::string str;
        return property && readTyped(Reader{value, value + valueLength}, property->valueType, str) && findByValue(handle, prop, str);
    }

    int32_t UGetPropertyValue(void* handle, const char* prop, const char* key, int32_t keyLength)
    {
        const Property* property = findProperty(prop);
        Row row;
        if (!property || !readKey(*property, key, keyLength, row) || !tables[prop].count(row))
        {
            return false;
        }
        buffer(handle).text(tables[prop][row]);
        return true;
    }

    int32_t UGetPropertyValueTyped(void* handle, const char* prop, const char* key, int32_t keyLength)
    {
        const Property* property = findProperty(prop);
        Row row;
        if (!property || !readKey(*property, key, keyLength, row) || !tables[prop].count(row))
        {
            return false;
        }
        writeTyped(buffer(handle), property->valueType, tables[prop][row]);
        return true;
    }

    int32_t UGetPropertyValues(void* handle, const char* prop)
    {
        if (!findProperty(prop))
        {
            return false;
        }
        Writer out = buffer(handle);
        out.put<int32_t>(tables[prop].size());
        for (const auto& [key, value] : tables[prop])
        {
            out.row(key);
            out.text(value);
        }
        return true;
    }

    int32_t USetPropertyValue(const char* prop, const char* key, int32_t keyLength, const char* value)
    {
        std::string str = value;
        return change(prop, key, keyLength, &str);
    }

    int32_t USetPropertyValueTyped(const char* prop, const char* key, int32_t keyLength, const char* value, int32_t valueLength)
    {
        const Property* property = findProperty(prop);
        std::string str;
        return property && readTyped(Reader{value, value + valueLength}, property->valueType, str) && change(prop, key, keyLength, &str);
    }

    int32_t UDeletePropertyValue(const char* prop, const char* key, int32_t keyLength)
    {
        return change(prop, key, keyLength, nullptr);
    }

    // Applies a JSON list of commands {property, args, value} as one change: all of them, or none when one is not taken.
    int32_t UCommitChanges(const char* user, const char* json)
    {
        std::map<std::string, Table> staged = tables;
        std::vector<Event> events;
        try
        {
            for (const nlohmann::json& command : nlohmann::json::parse(json))
            {
                std::string prop = command.at("property").get<std::string>();
                std::string value = command.at("value").get<std::string>();
                const Property* property = findProperty(prop);
                std::string bytes;
                Writer{bytes}.row(command.at("args").get<Row>());
                Row key;
                if (!property || !readKey(*property, bytes.data(), bytes.size(), key) || !put(staged, prop, key, &value, events))
                {
                    return false;
                }
            }
        }
        catch (const nlohmann::json::exception&)
        {
            return false;
        }
        tables = staged;
        publish(events);
        return true;
    }

    int32_t UAddCallbackProperty(const char* prop)
    {
        if (!findProperty(prop))
        {
            return false;
        }
        subscribed.insert(prop);
        std::vector<Event> events;
        for (const auto& [key, value] : tables[prop])
        {
            events.push_back(Event{prop, Row(), withValue(key, value)});
        }
        publish(events);
        onEstablish();
        return true;
    }

    void URemoveCallbackProperty(const char* prop)
    {
        subscribed.erase(prop);
    }

    void ULoadCell(const char* bytes, int32_t length)
    {
        cell.assign(bytes, length);
    }

    int32_t UTargetCell(void* handle)
    {
        *static_cast<std::string*>(handle) = cell;
        return !cell.empty();
    }

    int32_t UGetRealTimeMode()
    {
        return realTimeMode;
    }

    void USetRealTimeMode(int32_t mode)
    {
        realTimeMode = mode;
    }

    int32_t UDMTypeToSystemType(void* handle, const char* udmType)
    {
        load();
        if (!definitions.parents.count(udmType))
        {
            return false;
        }
        buffer(handle).text(SystemPrefix + udmType);
        return true;
    }

    int32_t SystemTypeToUDMType(void* handle, const char* systemTypeName)
    {
        load();
        std::string name = systemTypeName;
        if (name.compare(0, SystemPrefix.size(), SystemPrefix) != 0 || !definitions.parents.count(name.substr(SystemPrefix.size())))
        {
            return false;
        }
        buffer(handle).text(name.substr(SystemPrefix.size()));
        return true;
    }
}
