// Stand-in for Sap.Data.Hana.HanaParameter and its collection: plain holders of a name and a value,
// handed on to Npgsql by HanaCommand.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;

namespace Sap.Data.Hana;

public sealed class HanaParameter : DbParameter
{
    public HanaParameter() { }

    public HanaParameter(string name, object? value)
    {
        ParameterName = name;
        Value = value;
    }

    public override DbType DbType { get; set; } = DbType.String;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; } = true;
    [AllowNull] public override string ParameterName { get; set; } = "";
    public override int Size { get; set; }
    [AllowNull] public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override object? Value { get; set; }
    public override void ResetDbType() => DbType = DbType.String;
}

public sealed class HanaParameterCollection : DbParameterCollection
{
    private readonly List<HanaParameter> _items = new();

    public override int Count => _items.Count;
    public override object SyncRoot => _items;

    public HanaParameter Add(string name, object? value)
    {
        var parameter = new HanaParameter(name, value);
        _items.Add(parameter);
        return parameter;
    }

    public HanaParameter AddWithValue(string name, object? value) => Add(name, value);

    public override int Add(object value) { _items.Add((HanaParameter)value); return _items.Count - 1; }
    public override void AddRange(Array values) { foreach (var value in values) Add(value!); }
    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => value is HanaParameter p && _items.Contains(p);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => _items.GetEnumerator();
    public override int IndexOf(object value) => value is HanaParameter p ? _items.IndexOf(p) : -1;
    public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);
    public override void Insert(int index, object value) => _items.Insert(index, (HanaParameter)value);
    public override void Remove(object value) { if (value is HanaParameter p) _items.Remove(p); }
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) { var i = IndexOf(parameterName); if (i >= 0) _items.RemoveAt(i); }
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = (HanaParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (HanaParameter)value;
}
