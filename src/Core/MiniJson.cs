using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace WelbeZo.Core;

/// <summary>
/// Malý JSON parser a zapisovač pro soubory nastavení, spotřeby a feed verzí, aby program
/// nepotřeboval žádnou knihovnu navíc. Objekt je <see cref="JsonObj"/>, pole List&lt;object&gt;,
/// číslo decimal (double jen tam, kam se decimal nevejde).
/// </summary>
public static class MiniJson
{
    /// <summary>
    /// Přečte jednu hodnotu JSON. Chybný text nebo cokoli za hodnotou hází
    /// <see cref="FormatException"/>, jedinou výjimku, kterou volající chytají.
    /// </summary>
    public static object? Parse(string text)
    {
        int i = 0;
        object? value = ReadValue(text, ref i);
        SkipSpace(text, ref i);
        // Text after the value is an error, so "{} x" fails even though it starts with a valid
        // object.
        if (i < text.Length) throw Error("Za hodnotou následuje další text", i);
        return value;
    }

    /// <summary>Odsazený JSON, který <see cref="Parse"/> přečte zpět; čísla v invariantní kultuře.</summary>
    public static string Write(JsonObj value)
    {
        var sb = new StringBuilder();
        WriteValue(sb, value, 0);
        return sb.ToString();
    }

    private static FormatException Error(string what, int at) => new($"{what} (znak {at}).");

    private static void SkipSpace(string s, ref int i)
    {
        while (i < s.Length && s[i] is ' ' or '\t' or '\r' or '\n') i++;
    }

    private static object? ReadValue(string s, ref int i)
    {
        SkipSpace(s, ref i);
        // Empty or whitespace-only text fails here.
        if (i >= s.Length) throw Error("Chybí hodnota", i);
        switch (s[i])
        {
            case '{': return ReadObject(s, ref i);
            case '[': return ReadArray(s, ref i);
            case '"': return ReadString(s, ref i);
            case 't': return ReadWord(s, ref i, "true", true);
            case 'f': return ReadWord(s, ref i, "false", false);
            case 'n': return ReadWord(s, ref i, "null", null);
            // Every other first character goes to ReadNumber, which rejects anything that is not a
            // number.
            default: return ReadNumber(s, ref i);
        }
    }

    private static JsonObj ReadObject(string s, ref int i)
    {
        var obj = new JsonObj();
        i++; // {
        SkipSpace(s, ref i);
        // The empty object is handled before the loop, because the loop requires a key. A trailing
        // comma, as in {"a":1,}, therefore fails with "Očekáván klíč".
        if (i < s.Length && s[i] == '}') { i++; return obj; }
        while (true)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length || s[i] != '"') throw Error("Očekáván klíč", i);
            string key = ReadString(s, ref i);
            SkipSpace(s, ref i);
            if (i >= s.Length || s[i] != ':') throw Error("Očekávána dvojtečka", i);
            i++;
            obj.Add(key, ReadValue(s, ref i));
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == ',') { i++; continue; }
            if (i < s.Length && s[i] == '}') { i++; return obj; }
            throw Error("Očekávána čárka nebo }", i);
        }
    }

    private static List<object?> ReadArray(string s, ref int i)
    {
        var list = new List<object?>();
        i++; // [
        SkipSpace(s, ref i);
        // An empty array is handled the same way. In [1,] the ']' reaches ReadNumber and fails
        // there.
        if (i < s.Length && s[i] == ']') { i++; return list; }
        while (true)
        {
            list.Add(ReadValue(s, ref i));
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == ',') { i++; continue; }
            if (i < s.Length && s[i] == ']') { i++; return list; }
            throw Error("Očekávána čárka nebo ]", i);
        }
    }

    private static string ReadString(string s, ref int i)
    {
        var sb = new StringBuilder();
        i++; // "
        while (i < s.Length)
        {
            char c = s[i++];
            if (c == '"') return sb.ToString();
            // A raw control character is rejected, as JSON requires. WriteString escapes all of
            // them, so written text reads back.
            if (c < ' ') throw Error("Řídicí znak v řetězci", i - 1);
            if (c != '\\') { sb.Append(c); continue; }
            // A backslash at the very end breaks out of the loop and is reported as an
            // unterminated string.
            if (i >= s.Length) break;
            char e = s[i++];
            switch (e)
            {
                case '"': case '\\': case '/': sb.Append(e); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    // Exactly four hex digits are required, with no sign or spaces. A surrogate
                    // pair comes as two escapes and is appended one half at a time, so the UTF-16
                    // pair forms correctly.
                    if (i + 4 > s.Length || !ushort.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier,
                            CultureInfo.InvariantCulture, out ushort code))
                        throw Error("Chybná sekvence \\u", i);
                    sb.Append((char)code);
                    i += 4;
                    break;
                default: throw Error("Neznámá sekvence \\" + e, i - 1);
            }
        }
        throw Error("Neukončený řetězec", i);
    }

    private static object? ReadWord(string s, ref int i, string word, object? value)
    {
        // Only the word itself is checked. For "truex" the leftover "x" fails in the caller.
        if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) throw Error("Neznámá hodnota", i);
        i += word.Length;
        return value;
    }

    /// <summary>
    /// Číslo podle gramatiky JSON; decimal, když se do něj vejde, jinak double.
    /// </summary>
    private static object ReadNumber(string s, ref int i)
    {
        int start = i;
        if (i < s.Length && s[i] == '-') i++;
        // A leading zero takes no further digits, so in "01" only "0" is read and the "1" fails in
        // the caller.
        if (i < s.Length && s[i] == '0') i++;
        else if (!Digits(s, ref i)) throw Error("Neplatná hodnota", start);
        if (i < s.Length && s[i] == '.')
        {
            i++;
            if (!Digits(s, ref i)) throw Error("Chybí desetinná místa", i);
        }
        if (i < s.Length && s[i] is 'e' or 'E')
        {
            i++;
            if (i < s.Length && s[i] is '+' or '-') i++;
            if (!Digits(s, ref i)) throw Error("Chybí exponent", i);
        }
        string text = s.Substring(start, i - start);
        // Decimal keeps values like 0.1 exact. A number beyond decimal's range, for example 1e30,
        // fails TryParse and is read as a double.
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal m)) return m;
        return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static bool Digits(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
        return i > start;
    }

    private static void WriteValue(StringBuilder sb, object? value, int depth)
    {
        switch (value)
        {
            case null: sb.Append("null"); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case string str: WriteString(sb, str); break;
            case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
            case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
            // The invariant culture keeps '.' as the decimal separator under a culture such as
            // Czech, which uses a comma.
            case decimal or int or long or uint or ulong or short or ushort or byte or sbyte:
                sb.Append(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
                break;
            // This case must stay before IEnumerable, because a JsonObj is enumerated as pairs. A
            // string is also IEnumerable, so its case must stay earlier too.
            case JsonObj obj:
                sb.Append('{');
                bool firstPair = true;
                foreach (var pair in obj)
                {
                    sb.Append(firstPair ? "" : ",");
                    firstPair = false;
                    NewLine(sb, depth + 1);
                    WriteString(sb, pair.Key);
                    sb.Append(": ");
                    WriteValue(sb, pair.Value, depth + 1);
                }
                // An empty object is written as "{}" with no line break, and an empty array as
                // "[]".
                if (!firstPair) NewLine(sb, depth);
                sb.Append('}');
                break;
            case IEnumerable list:
                sb.Append('[');
                bool firstItem = true;
                foreach (object? item in list)
                {
                    sb.Append(firstItem ? "" : ",");
                    firstItem = false;
                    NewLine(sb, depth + 1);
                    WriteValue(sb, item, depth + 1);
                }
                if (!firstItem) NewLine(sb, depth);
                sb.Append(']');
                break;
            default: throw new ArgumentException("JSON neumí typ " + value.GetType().Name);
        }
    }

    /// <summary>
    /// Lines end in '\n', indented two spaces per level.
    /// </summary>
    private static void NewLine(StringBuilder sb, int depth) => sb.Append('\n').Append(' ', depth * 2);

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
