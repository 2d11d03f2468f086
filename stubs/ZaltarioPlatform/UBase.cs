// Stand-in for the maker's platform types Zaltario.UBase and Zaltario.USpatial: only the members that ManagedBrowser calls.
using System;

namespace Zaltario.UBase
{
    public struct Symbol : IComparable<Symbol>, IEquatable<Symbol>
    {
        public Symbol(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int CompareTo(Symbol other)
        {
            return string.CompareOrdinal(Name, other.Name);
        }

        public bool Equals(Symbol other)
        {
            return Name == other.Name;
        }

        public override bool Equals(object obj)
        {
            return obj is Symbol && Equals((Symbol)obj);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public struct Id
    {
        internal ulong Value;

        public void FromString(string str)
        {
            Value = ulong.Parse(str);
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    // An object reference; the default, with the zero id, is nil.
    public struct UObject : IComparable<UObject>, IEquatable<UObject>
    {
        // The third argument, the maker's own type code, is not kept by the stand-in.
        public UObject(Id id, Symbol dynamicType, uint typeCode)
        {
            Id = id;
            DynamicType = dynamicType;
        }

        public Id Id { get; }

        public Symbol DynamicType { get; }

        public bool Nil()
        {
            return Id.Value == 0;
        }

        public int CompareTo(UObject other)
        {
            int byId = Id.Value.CompareTo(other.Id.Value);
            return byId != 0 ? byId : DynamicType.CompareTo(other.DynamicType);
        }

        public bool Equals(UObject other)
        {
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return obj is UObject && Equals((UObject)obj);
        }

        public override int GetHashCode()
        {
            return Id.Value.GetHashCode();
        }
    }

    public class Object
    {
        internal UObject Target;

        public void Narrow(UObject target)
        {
            Target = target;
        }
    }
}

namespace Zaltario.USpatial
{
    public class Cell : Zaltario.UBase.Object
    {
    }
}
