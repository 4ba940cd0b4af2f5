// Stand-in for one Cassandra node, in memory: it runs the CQL that src/Core sends and the schema file that ships with the app.
// Its tables are shared by every session in the process and last as long as the process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cassandra
{
    internal static class Node
    {
        private class Table
        {
            public string[] Names;
            public string[] CqlTypes;
            public int KeyCount;
            public readonly SortedDictionary<string, object[]> Rows = new SortedDictionary<string, object[]>(StringComparer.Ordinal);
        }

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex CreateTable = new Regex(@"^CREATE\s+TABLE\s+(IF\s+NOT\s+EXISTS\s+)?(?<name>[\w.]+)\s*\((?<columns>.*)\)$", Options);
        /// <summary>
        /// CREATE KEYSPACE and CREATE TYPE are accepted and otherwise ignored here, while Cassandra
        /// creates the keyspace or type; tables are just named after the session's keyspace.
        /// </summary>
        private static readonly Regex CreateOther = new Regex(@"^CREATE\s+(KEYSPACE|TYPE)\s", Options);
        private static readonly Regex Insert = new Regex(@"^INSERT\s+INTO\s+(?<table>[\w.]+)\s*\((?<columns>[^)]*)\)\s*VALUES\s*\((?<values>[^)]*)\)$", Options);
        private static readonly Regex Select = new Regex(@"^SELECT\s+(?<columns>.+?)\s+FROM\s+(?<table>[\w.]+)(\s+WHERE\s+(?<where>.+))?$", Options);
        private static readonly Regex Delete = new Regex(@"^DELETE\s+FROM\s+(?<table>[\w.]+)\s+WHERE\s+(?<where>.+)$", Options);
        private static readonly Regex Condition = new Regex(@"^(?<column>\w+)\s*=\s*\?$", Options);
        private static readonly Regex ColumnDefinition = new Regex(@"^(?<name>\w+)\s+(?<type>.+?)(?<key>\s+PRIMARY\s+KEY)?$", Options);
        private static readonly Regex KeyDefinition = new Regex(@"^PRIMARY\s+KEY\s*\((?<names>.*)\)$", Options);
        private static readonly Regex Generic = new Regex(@"^(?<kind>\w+)\s*<(?<args>.*)>$", Options);

        private static readonly object sync = new object();
        private static readonly HashSet<string> keyspaces = new HashSet<string>();
        private static readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();

        /// <summary>The first time a session uses a keyspace, runs the schema file named after it beside the app's assemblies, as cqlsh -f would.</summary>
        internal static void UseKeyspace(string keyspace)
        {
            lock (sync)
            {
                keyspace = keyspace.ToLowerInvariant();
                if (keyspaces.Contains(keyspace))
                    return;
                var domain = AppDomain.CurrentDomain;
                var folders = (domain.RelativeSearchPath ?? "").Split(';').Where(f => f != "").Select(f => Path.Combine(domain.BaseDirectory, f));
                var file = folders.Concat(new[] { domain.BaseDirectory }).Select(f => Path.Combine(f, keyspace + ".cql")).FirstOrDefault(File.Exists);
                // A missing schema file throws InvalidOperationException here, where the driver
                // reports a keyspace that does not exist with an InvalidQueryException.
                if (file == null)
                    throw new InvalidOperationException("Keyspace '" + keyspace + "' does not exist");
                foreach (var cql in Regex.Replace(File.ReadAllText(file), "--[^\n]*", "").Split(';').Where(s => s.Trim() != ""))
                    Execute(keyspace, null, cql, new object[0], 0, null);
                keyspaces.Add(keyspace);
            }
        }

        internal static RowSet Execute(string keyspace, IDictionary<string, Type> udts, string cql, object[] values, int pageSize, byte[] pagingState)
        {
            lock (sync)
            {
                var text = cql.Trim().TrimEnd(';').Trim();
                Match m;
                if ((m = Select.Match(text)).Success)
                {
                    var table = Find(keyspace, m);
                    var selected = m.Groups["columns"].Value.Trim() == "*" ? Enumerable.Range(0, table.Names.Length).ToArray()
                        : Split(m.Groups["columns"].Value).Select(c => ColumnIndex(table, c)).ToArray();
                    var conditions = Conditions(table, m.Groups["where"].Value, values, udts);
                    // Any column may be filtered on here without ALLOW FILTERING, and rows come in
                    // ordinal order of their joined key text, whereas Cassandra orders partitions
                    // by the token of the partition key.
                    var rows = table.Rows.Values.Where(row => conditions.All(c => Equals(row[c.Key], c.Value))).ToList();
                    // The paging state here is just the offset of the next row as four bytes from
                    // BitConverter, rather than the opaque state Cassandra sends.
                    return Page(table, selected, rows, udts, pageSize, pagingState == null ? 0 : BitConverter.ToInt32(pagingState, 0));
                }
                if ((m = Insert.Match(text)).Success)
                    Upsert(Find(keyspace, m), udts, Split(m.Groups["columns"].Value), Split(m.Groups["values"].Value), values);
                else if ((m = Delete.Match(text)).Success)
                {
                    var table = Find(keyspace, m);
                    var row = new object[table.Names.Length];
                    foreach (var condition in Conditions(table, m.Groups["where"].Value, values, udts))
                        row[condition.Key] = condition.Value;
                    // DELETE needs a value for every primary key column here, since Key throws
                    // otherwise; Cassandra also accepts the partition key alone and then removes
                    // the whole partition.
                    table.Rows.Remove(Key(table, row));
                }
                else if ((m = CreateTable.Match(text)).Success)
                    Create(Qualify(keyspace, m.Groups["name"].Value), m.Groups["columns"].Value);
                else if (!CreateOther.IsMatch(text))
                    throw new NotSupportedException("The stand-in node does not run: " + text);
                return new RowSet(new List<Row>(), null, null);
            }
        }

        /// <summary>The column and value of each "column = ?" joined by AND, in the order of the bound values.</summary>
        private static List<KeyValuePair<int, object>> Conditions(Table table, string where, object[] values, IDictionary<string, Type> udts)
        {
            var conditions = where == "" ? new string[0] : Regex.Split(where, @"\s+AND\s+", Options);
            // Only "column = ?" conditions joined by AND are taken here, while Cassandra also
            // allows literal values, IN, and ranges on clustering columns.
            if (values.Length != conditions.Length || conditions.Any(c => !Condition.IsMatch(c.Trim())))
                throw new ArgumentException("Expected \"column = ?\" with a bound value for each condition in: " + where);
            return conditions.Select(c => ColumnIndex(table, Condition.Match(c.Trim()).Groups["column"].Value))
                .Select((index, i) => new KeyValuePair<int, object>(index, ToColumn(table.CqlTypes[index], values[i], udts))).ToList();
        }

        /// <summary>At most a page of the selected columns from an offset on; a page that leaves rows behind carries the offset of the next.</summary>
        private static RowSet Page(Table table, int[] selected, List<object[]> found, IDictionary<string, Type> udts, int pageSize, int offset)
        {
            lock (sync)
            {
                var columns = selected.Select(i => new CqlColumn { Name = table.Names[i], Type = ClrType(table.CqlTypes[i], udts) }).ToArray();
                var rows = found.Skip(offset).Take(pageSize).Select(values => new Row(columns, selected.Select(i => values[i]).ToArray())).ToList();
                var next = offset + rows.Count;
                return new RowSet(rows, next < found.Count ? BitConverter.GetBytes(next) : null,
                    state => Page(table, selected, found, udts, pageSize, BitConverter.ToInt32(state, 0)));
            }
        }

        /// <summary>Cassandra's upsert: the row with the same primary key is replaced in the columns given.</summary>
        private static void Upsert(Table table, IDictionary<string, Type> udts, string[] columns, string[] markers, object[] values)
        {
            // Every value must be a bind marker here, while Cassandra also takes literals in
            // VALUES.
            if (markers.Any(v => v != "?") || values.Length != columns.Length)
                throw new ArgumentException("Expected a bound value for each of " + string.Join(", ", columns));
            var row = new object[table.Names.Length];
            var given = new bool[row.Length];
            for (var i = 0; i < columns.Length; i++)
            {
                var index = ColumnIndex(table, columns[i]);
                row[index] = ToColumn(table.CqlTypes[index], values[i], udts);
                given[index] = true;
            }
            var key = Key(table, row);
            object[] old;
            if (table.Rows.TryGetValue(key, out old))
                for (var i = 0; i < row.Length; i++)
                    row[i] = given[i] ? row[i] : old[i];
            table.Rows[key] = row;
        }

        /// <summary>Columns in Cassandra's order: the primary key's first, then the others by name.</summary>
        private static void Create(string name, string columns)
        {
            var definitions = new Dictionary<string, string>();
            var key = new List<string>();
            foreach (var part in Split(columns.ToLowerInvariant()))
            {
                var primary = KeyDefinition.Match(part);
                var column = ColumnDefinition.Match(part);
                if (primary.Success)
                    key.AddRange(primary.Groups["names"].Value.Replace("(", "").Replace(")", "").Split(',').Select(n => n.Trim()));
                else
                {
                    definitions[column.Groups["name"].Value] = column.Groups["type"].Value;
                    if (column.Groups["key"].Success)
                        key.Add(column.Groups["name"].Value);
                }
            }
            var names = key.Concat(definitions.Keys.Except(key).OrderBy(n => n, StringComparer.Ordinal)).ToArray();
            // A second CREATE TABLE for a name silently keeps the first table here, even without
            // IF NOT EXISTS, where Cassandra rejects it as already existing.
            if (!tables.ContainsKey(name))
                tables[name] = new Table { Names = names, CqlTypes = names.Select(n => definitions[n]).ToArray(), KeyCount = key.Count };
        }

        private static Type ClrType(string cqlType, IDictionary<string, Type> udts)
        {
            var generic = Generic.Match(cqlType);
            var args = generic.Success ? Split(generic.Groups["args"].Value).Select(a => ClrType(a, udts)).ToArray() : null;
            switch (generic.Success ? generic.Groups["kind"].Value : cqlType)
            {
                case "frozen":
                    return args[0];
                case "set":
                case "list":
                    return args[0].MakeArrayType();
                case "map":
                    return typeof(SortedDictionary<,>).MakeGenericType(args);
                case "text":
                    return typeof(string);
                case "int":
                    return typeof(int);
                case "uuid":
                    return typeof(Guid);
                case "timestamp":
                    return typeof(DateTimeOffset);
            }
            Type mapped;
            return udts.TryGetValue(cqlType, out mapped) ? mapped : typeof(object);
        }

        /// <summary>A bound value as the column holds it: sets sorted without repeats, timestamps with their offset.</summary>
        private static object ToColumn(string cqlType, object value, IDictionary<string, Type> udts)
        {
            var type = ClrType(cqlType, udts);
            if (value is DateTime && type == typeof(DateTimeOffset))
                return new DateTimeOffset((DateTime)value);
            if (type.IsArray && value is IEnumerable && !(value is string))
            {
                var items = ((IEnumerable)value).Cast<object>();
                if (cqlType.StartsWith("set"))
                    items = items.Distinct().OrderBy(v => v);
                var list = items.ToArray();
                var array = Array.CreateInstance(type.GetElementType(), list.Length);
                Array.Copy(list, array, list.Length);
                return array;
            }
            if (value != null && !type.IsInstanceOfType(value))
                throw new InvalidCastException("A " + value.GetType().Name + " can't be stored in a " + cqlType + " column");
            return value;
        }

        private static string Key(Table table, object[] row)
        {
            var missing = Array.IndexOf(row, null, 0, table.KeyCount);
            if (missing >= 0)
                throw new InvalidOperationException("Missing value for primary key column " + table.Names[missing]);
            return string.Join("\u0000", row.Take(table.KeyCount).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
        }

        private static int ColumnIndex(Table table, string column)
        {
            var index = Array.IndexOf(table.Names, column.Trim().ToLowerInvariant());
            if (index < 0)
                throw new InvalidOperationException("Undefined column name " + column);
            return index;
        }

        private static Table Find(string keyspace, Match m)
        {
            Table table;
            if (!tables.TryGetValue(Qualify(keyspace, m.Groups["table"].Value), out table))
                throw new InvalidOperationException("unconfigured table " + m.Groups["table"].Value);
            return table;
        }

        private static string Qualify(string keyspace, string name)
        {
            return (name.Contains(".") ? name : keyspace + "." + name).ToLowerInvariant();
        }

        /// <summary>Splits at the commas that stand outside any brackets.</summary>
        private static string[] Split(string list)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (var i = 0; i < list.Length; i++)
            {
                depth += list[i] == '<' || list[i] == '(' ? 1 : list[i] == '>' || list[i] == ')' ? -1 : 0;
                if (list[i] == ',' && depth == 0)
                {
                    parts.Add(list.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(list.Substring(start).Trim());
            return parts.ToArray();
        }
    }
}
