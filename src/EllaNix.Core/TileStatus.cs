namespace EllaNix.Core;

/// <summary>A tile's status line: one message at a time, as a string key with its arguments.</summary>
public sealed class TileStatus
{
    private string? _key;
    private object[] _args = [];
    private int _id;

    public bool IsEmpty => _key is null;
    public bool IsError { get; private set; }

    /// <summary>Replaces the message; the id it returns lets its owner clear it later.</summary>
    public int Set(string key, bool error, params object[] args)
    {
        _key = key;
        IsError = error;
        _args = args;
        return ++_id;
    }

    /// <summary>Empties the status only while <paramref name="id"/> is still the message shown, so
    /// a late clear does not remove a newer message.</summary>
    public bool Clear(int id)
    {
        if (id != _id || _key is null) return false;
        _key = null;
        IsError = false;
        return true;
    }

    public string Text(Func<string, string> t) => _key is null ? "" : string.Format(t(_key), _args);
}
