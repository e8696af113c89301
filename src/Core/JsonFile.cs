using System;
using System.IO;
using System.Text;

namespace WelbeZo.Core;

/// <summary>
/// I/O JSON souborů s atomickým zápisem (tmp soubor → Replace, fallback Move) a uchováním poškozeného
/// souboru (.poskozeny). Volající se rozhodne, jak na null reagovat.
/// </summary>
public static class JsonFile
{
    /// <summary>Volitelný výstup diagnostických hlášek.</summary>
    public static Action<string>? Diagnostic { get; set; }

    /// <summary>
    /// Načte JSON soubor jako <see cref="JsonObj"/>. Chybějící nebo nečitelný soubor vrací null;
    /// nečitelný se navíc zkopíruje jako .poskozeny.
    /// </summary>
    public static JsonObj? ReadObject(string path)
    {
        // A missing file is not copied aside as damaged; only unreadable ones are.
        if (!File.Exists(path)) { Diagnostic?.Invoke("Soubor nenalezen: " + path); return null; }
        try
        {
            // A root that is valid JSON but not an object is routed into the same damaged-file
            // path.
            return MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObj
                ?? throw new FormatException("Kořen není objekt.");
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught and propagate to the caller.
            Diagnostic?.Invoke($"Soubor nejde načíst: {path} – {ex.GetType().Name}: {ex.Message}");
            // The copy overwrites any earlier .poskozeny file, and any failure is ignored so the
            // read still returns null.
            try { File.Copy(path, path + ".poskozeny", true); } catch { }
            return null;
        }
    }

    /// <summary>
    /// Zapíše <see cref="JsonObj"/> do souboru atomicky (tmp + Replace se záložní kopií .bak).
    /// Vytvoří složku, je-li chybějící.
    /// </summary>
    public static void Write(string path, JsonObj value)
    {
        // The path must include a directory part, otherwise the null-forgiving result throws here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        // Writing to a separate tmp file first means a crash leaves the previous file untouched;
        // UTF-8 is written without a BOM.
        File.WriteAllText(tmp, MiniJson.Write(value), new UTF8Encoding(false));
        // Replace needs an existing target, so the first write uses Move instead; later writes
        // keep the previous content as .bak.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak", true);
        else File.Move(tmp, path);
    }
}

/// <summary>
/// JSON objekt s uchováním pořadí klíčů (na rozdíl od běžného <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/>).
/// Klíče se porovnávají case-insensitively (OrdinalIgnoreCase).
/// </summary>
public sealed class JsonObj : System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>>
{
    /// <summary>
    /// The list keeps insertion order and duplicates for enumeration and writing, while the map
    /// serves case-insensitive lookup.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, object?>> _items = new();
    private readonly System.Collections.Generic.Dictionary<string, object?> _map =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Přidá klíč; při duplicitě platí pro vyhledání poslední hodnota.</summary>
    public void Add(string key, object? value) { _items.Add(new(key, value)); _map[key] = value; }

    /// <summary>Hodnota klíče; null = klíč chybí nebo hodnota je null.</summary>
    public object? this[string key]
    {
        get => this._map.TryGetValue(key, out var v) ? v : null;
        // Nastaví hodnotu na místě prvního výskytu klíče, jinak ji přidá na konec.
        set
        {
            int i = this._items.FindIndex(p => string.Equals(p.Key, key, System.StringComparison.OrdinalIgnoreCase));
            if (i < 0) { this.Add(key, value); return; }
            this._items[i] = new(key, value);
            this._map[key] = value;
        }
    }

    /// <summary>Hodnota string, nebo null když klíč chybí / není string.</summary>
    public string? Str(string key) => this[key] as string;

    /// <summary>Hodnota <see cref="bool"/>, nebo <paramref name="fallback"/> když klíč chybí / není bool.</summary>
    public bool Bool(string key, bool fallback) => this[key] is bool b ? b : fallback;

    /// <summary>Hodnota celého čísla (zkrácena k nule) nebo <paramref name="fallback"/> při chybějícím /
    /// nečíselném klíči nebo čísle mimo rozsah int.</summary>
    public int Int(string key, int fallback) => this[key] is decimal d && d >= int.MinValue && d <= int.MaxValue
        ? (int)decimal.Truncate(d) : fallback;

    /// <summary>
    /// Vnořený objekt nebo null u chybějícího klíče / hodnoty jiného typu.
    /// </summary>
    public JsonObj? Obj(string key) => this[key] as JsonObj;

    /// <summary>
    /// Celočíselná hodnota v rozsahu [0, UInt64.MaxValue]; u nečíselné / záporné / příliš velké hodnoty 0.
    /// </summary>
    public ulong ULong(string key) =>
        this[key] is decimal d && d >= 0m && d <= ulong.MaxValue ? (ulong)decimal.Truncate(d) : 0UL;

    /// <summary>
    /// Hodnota enumerovaného typu podle jména (bez rozlišení velikosti písma) nebo čísla,
    /// jinak <paramref name="fallback"/>.
    /// </summary>
    public T Enum<T>(string key, T fallback) where T : struct
    {
        // Numbers are cast to int without a range check before IsDefined; a name must be a defined
        // member, so a numeric string like "7" for an undefined value falls back.
        var v = this[key];
        return v is string s && System.Enum.TryParse<T>(s, true, out var e) && System.Enum.IsDefined(typeof(T), e) ? e
            : v is decimal d && System.Enum.IsDefined(typeof(T), (int)d) ? (T)System.Enum.ToObject(typeof(T), (int)d)
            : fallback;
    }

    /// <summary>
    /// Enumeration returns every added pair, including duplicate keys, in insertion order.
    /// </summary>
    public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, object?>> GetEnumerator() => this._items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
}
