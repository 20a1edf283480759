/*
 * Defines the serializable structure of a book: a Book holds Table objects keyed by int, and each
 * table holds Field objects keyed by name. A field carries optional Lookup, Default and
 * DetailAggregate parts, which stay null when unset. Book, Table and Field each carry a
 * BinarySettings store that returns byte arrays by string key, with a fallback supplied by the
 * caller. Every class is marked [Serializable], so a BinaryFormatter can write and read the whole
 * graph. AutoIncrement also inherits Deserialize from BinaryObject, which reads bytes back through
 * BookTypesBinder.
 */
using System;
using System.Collections.Generic;

namespace SeasonWorkshop.BookCore.Book {
    /// <summary>
    /// A BinaryFormatter stores an enum by its numeric value, so reordering or inserting members
    /// changes the meaning of books that are already serialized; the same holds for the two enums
    /// below.
    /// </summary>
    public enum FieldBaseType { String, Number, DateTime, Boolean, Binary }
    public enum ExpressionType { None, Expression }
    public enum AggregateType { None, Sum, Average, Count, Min, Max }

    /// <summary>
    /// Binary settings by key; a key that is not set gives the default.
    /// </summary>
    [Serializable]
    public class BinarySettings {
        /// <summary>
        /// Uses the default comparer, so keys are case-sensitive, and a null key throws
        /// ArgumentNullException on both read and write.
        /// </summary>
        private readonly Dictionary<string, byte[]> _Values = new Dictionary<string, byte[]>();

        /// <summary>
        /// The second index argument matters only when reading; the setter ignores it. For example,
        /// after settings["card_layout", null] = {1}, settings["card_layout", x] gives {1}, while
        /// an unknown key gives x.
        /// </summary>
        public byte[] this[string pKey, byte[] pDefault] {
            get {
                byte[] value;
                // TryGetValue finds the key in a single lookup. A key that was set to null returns
                // null, not pDefault, because only a missing key falls back.
                return _Values.TryGetValue(pKey, out value) ? value : pDefault;
            }
            // Overwrites any existing value and stores the given array itself, so later changes to
            // that array show through.
            set { _Values[pKey] = value; }
        }
    }

    [Serializable]
    public class Book {
        /// <summary>
        /// The key and Table.Index are separate values. The tests build books with the two equal.
        /// </summary>
        public Dictionary<int, Table> Tables { get; } = new Dictionary<int, Table>();
        public BinarySettings BinarySettings { get; } = new BinarySettings();
    }

    [Serializable]
    public class Table {
        public int Index { get; set; }
        public Dictionary<string, Field> Fields { get; } = new Dictionary<string, Field>();
        public BinarySettings BinarySettings { get; } = new BinarySettings();

        /// <summary>
        /// The name of the table that holds this table's data in the book
        /// </summary>
        public string GetTableName() {
            // Index 5 gives "table_5", and the tests create table_0 for the table with index 0.
            return "table_" + Index;
        }
    }

    [Serializable]
    public class Field {
        public string Name { get; set; }
        public FieldBaseType BaseType { get; set; }
        public int UniqueID { get; set; }
        public int Size { get; set; }
        public ExpressionType ExpressionType { get; set; }
        public string ExpressionString { get; set; }
        public bool ControlEnabled { get; set; }
        public string ControlClassName { get; set; }
        public string ControlOptions { get; set; }
        public string ControlSettings { get; set; }
        public BinarySettings BinarySettings { get; } = new BinarySettings();
        /// <summary>
        /// Null when the field has no lookup; DefaultOptions and DetailAggregate follow the same
        /// rule.
        /// </summary>
        public Lookup Lookup { get; set; }
        public Default DefaultOptions { get; set; }
        public DetailAggregate DetailAggregate { get; set; }
    }

    [Serializable]
    public class Lookup {
        private readonly Field _Field;

        /// <summary>
        /// The lookup keeps its owning field, so serializing a field with a lookup forms a cycle.
        /// BinaryFormatter records this cycle by object reference.
        /// </summary>
        public Lookup(Field pField) {
            _Field = pField;
        }
        public bool Enabled { get; set; }
        public string FilePath { get; set; }
        public int TableIndex { get; set; }
        public string LookupKeyField { get; set; }
        public Dictionary<string, string> FieldMappings { get; } = new Dictionary<string, string>();
        public Dictionary<string, LookupReplacement> ReplacementList { get; } = new Dictionary<string, LookupReplacement>();
        public bool FilterEnabled { get; set; }
        public string AdvanceFilter { get; set; }
    }

    [Serializable]
    public class LookupReplacement {
        public string FieldName { get; set; }
        public string Expression { get; set; }
    }

    [Serializable]
    public class Default {
        public bool Enabled { get; set; }
        /// <summary>
        /// Holds a serialized default, such as an AutoIncrement in the tests.
        /// </summary>
        public byte[] Data { get; set; }
    }

    [Serializable]
    public class DetailAggregate {
        /// <summary>
        /// The index of a table within Book.Tables whose field FieldName is aggregated.
        /// </summary>
        public int DetailTableIndex { get; set; }
        public string FieldName { get; set; }
        public AggregateType Aggregate { get; set; }
    }
}

namespace SeasonWorkshop.BookCore.Book.DefaultValue {
    [Serializable]
    public class AutoIncrement : BinaryObject {
        public string DefaultPattern { get; set; }
        public string ResetPattern { get; set; }
    }
}
