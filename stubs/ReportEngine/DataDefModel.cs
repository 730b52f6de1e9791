// Stand-in for the report engine SDK: the data side of the in-memory report model (tables, their
// connection info and fields, table links, formula fields) and the list-backed collection base
// that every collection of the stand-in uses. Only what src/ calls, written from those calls.
// src/ asks for a shallow copy only of a Table: every other Clone copies deeply.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ReportEngineStandIn
{
    /// <summary>
    /// List-backed collection. A foreach walks a snapshot of the items as they were when it began,
    /// so the caller may add or remove items while walking.
    /// </summary>
    public class ItemCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count { get { return Items.Count; } }
        public T this[int index] { get { return Items[index]; } }
        public void Add(T item) { Items.Add(item); }
        public void Remove(int index) { Items.RemoveAt(index); }
        public void RemoveAll() { Items.Clear(); }
        public IEnumerator<T> GetEnumerator() { return new List<T>(Items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace CrystalDecisions.ReportAppServer.DataDefModel
{
    using ReportEngineStandIn;

    public enum CrConnectionInfoKindEnum { crConnectionInfoKindCRQE = 1 }

    public enum CrTableJoinTypeEnum
    {
        crTableJoinTypeEqualJoin, crTableJoinTypeLeftOuterJoin, crTableJoinTypeRightOuterJoin,
        crTableJoinTypeOuterJoin, crTableJoinTypeGreaterThanJoin, crTableJoinTypeLessThanJoin,
        crTableJoinTypeGreaterOrEqualJoin, crTableJoinTypeLessOrEqualJoin, crTableJoinTypeNotEqualJoin,
        crTableJoinTypeAdvance
    }

    /// <summary>Named values in the order they were added; a value may itself be a bag.</summary>
    public class PropertyBag
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        private int IndexOf(string name)
        {
            return entries.FindIndex(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        public void Add(string name, object value)
        {
            if (IndexOf(name) >= 0) throw new ArgumentException("The property bag already holds " + name);
            entries.Add(new KeyValuePair<string, object>(name, value));
        }

        [IndexerName("Value")]
        public object this[string name]
        {
            get { int i = IndexOf(name); return i < 0 ? null : entries[i].Value; }
            set
            {
                int i = IndexOf(name);
                if (i < 0) entries.Add(new KeyValuePair<string, object>(name, value));
                else entries[i] = new KeyValuePair<string, object>(name, value);
            }
        }

        public void set_Item(string name, object value) { this[name] = value; }

        /// <summary>The value as text; an empty string when the bag has no such value.</summary>
        public string get_StringValue(string name)
        {
            object value = this[name];
            return value == null ? "" : value.ToString();
        }

        internal PropertyBag Copy()
        {
            PropertyBag copy = new PropertyBag();
            foreach (KeyValuePair<string, object> e in entries)
            {
                PropertyBag inner = e.Value as PropertyBag;
                copy.entries.Add(new KeyValuePair<string, object>(e.Key, inner != null ? inner.Copy() : e.Value));
            }
            return copy;
        }
    }

    public class PropertyBagClass : PropertyBag { }

    public class ConnectionInfo
    {
        public PropertyBag Attributes { get; set; } = new PropertyBag();
        public string UserName { get; set; }
        public string Password { get; set; }
        public CrConnectionInfoKindEnum Kind { get; set; }

        public ConnectionInfo Clone(bool deep)
        {
            ConnectionInfo copy = (ConnectionInfo)MemberwiseClone();
            if (Attributes != null) copy.Attributes = Attributes.Copy();
            return copy;
        }
    }

    public class ConnectionInfoClass : ConnectionInfo { }

    public class Field
    {
        public string Name { get; set; }
    }

    public class Fields : ItemCollection<Field> { }

    public class Table
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string QualifiedName { get; set; }
        public ConnectionInfo ConnectionInfo { get; set; } = new ConnectionInfo();
        public Fields DataFields { get; internal set; } = new Fields();

        public Table Clone(bool deep)
        {
            Table copy = (Table)MemberwiseClone();
            if (deep)
            {
                copy.ConnectionInfo = ConnectionInfo == null ? null : ConnectionInfo.Clone(true);
                copy.DataFields = new Fields();
                foreach (Field f in DataFields) copy.DataFields.Add(new Field { Name = f.Name });
            }
            return copy;
        }
    }

    public class TableClass : Table { }

    public class Tables : ItemCollection<Table>
    {
        /// <summary>The table with that alias (case ignored), or null.</summary>
        public Table FindTableByAlias(string alias)
        {
            return Items.Find(t => string.Equals(t.Alias, alias, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Strings : ItemCollection<string> { }

    public class StringsClass : Strings { }

    public class TableLink
    {
        public string SourceTableAlias { get; set; }
        public string TargetTableAlias { get; set; }
        public Strings SourceFieldNames { get; set; } = new Strings();
        public Strings TargetFieldNames { get; set; } = new Strings();
        public CrTableJoinTypeEnum JoinType { get; set; }

        internal TableLink Copy()
        {
            TableLink copy = new TableLink { SourceTableAlias = SourceTableAlias, TargetTableAlias = TargetTableAlias, JoinType = JoinType };
            foreach (string s in SourceFieldNames) copy.SourceFieldNames.Add(s);
            foreach (string s in TargetFieldNames) copy.TargetFieldNames.Add(s);
            return copy;
        }

        /// <summary>True when both links join the same two aliases, in either direction (case ignored).</summary>
        internal bool Joins(string alias1, string alias2)
        {
            return Is(SourceTableAlias, alias1) && Is(TargetTableAlias, alias2) || Is(SourceTableAlias, alias2) && Is(TargetTableAlias, alias1);
        }

        internal static bool Is(string alias, string other) { return string.Equals(alias, other, StringComparison.OrdinalIgnoreCase); }

        internal bool SameAs(TableLink other)
        {
            return other != null && SourceTableAlias == other.SourceTableAlias && TargetTableAlias == other.TargetTableAlias
                && JoinType == other.JoinType && string.Join(",", SourceFieldNames) == string.Join(",", other.SourceFieldNames)
                && string.Join(",", TargetFieldNames) == string.Join(",", other.TargetFieldNames);
        }
    }

    public class TableLinkClass : TableLink { }

    public class TableLinks : ItemCollection<TableLink>
    {
        public TableLinks Clone(bool deep)
        {
            TableLinks copy = new TableLinks();
            foreach (TableLink l in Items) copy.Add(l.Copy());
            return copy;
        }
    }

    /// <summary>src/ only holds a database through these names; it calls no member on them.</summary>
    public interface IISCRDatabase { }

    public interface ISCRDatabase : IISCRDatabase { }

    public class Database : ISCRDatabase
    {
        public Tables Tables { get; } = new Tables();
        public TableLinks TableLinks { get; } = new TableLinks();

        /// <summary>A deep copy: what every getter of a Database hands out (see ClientDocument.cs).</summary>
        internal Database Copy()
        {
            Database copy = new Database();
            foreach (Table t in Tables.Items) copy.Tables.Add(t.Clone(true));
            foreach (TableLink l in TableLinks.Items) copy.TableLinks.Add(l.Copy());
            return copy;
        }
    }

    public class FormulaField
    {
        public string Name { get; set; }
        public string Text { get; set; }

        public FormulaField Clone(bool deep) { return (FormulaField)MemberwiseClone(); }
    }

    public class FormulaFields : ItemCollection<FormulaField> { }

    public class DataDefinition
    {
        public FormulaFields FormulaFields { get; } = new FormulaFields();
    }
}
