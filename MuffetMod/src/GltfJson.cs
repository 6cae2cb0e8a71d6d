using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MuffetMod;

/// <summary>
/// Minimal JSON reader for the glTF document. Objects become Dictionary&lt;string, object&gt;,
/// arrays List&lt;object&gt;, numbers double, and true/false/null bool or null. The lookups
/// take any object, so a missing key, a wrong type or a null parent gives the default instead
/// of throwing.
/// </summary>
internal static class GltfJson
{
    internal static object Parse(string text)
    {
        int at = 0;
        // Whatever follows the first value is ignored, which covers the padding at the end of
        // the GLB JSON chunk.
        return ParseValue(text, ref at);
    }

    internal static object Get(object o, string key)
    {
        return o is Dictionary<string, object> map && map.TryGetValue(key, out object value) ? value : null;
    }

    /// <summary>
    /// A missing or non-array value gives a new empty list, so callers can loop and read Count
    /// without a null check.
    /// </summary>
    internal static List<object> GetArray(object o, string key)
    {
        return Get(o, key) as List<object> ?? new List<object>();
    }

    internal static int GetInt(object o, string key, int def)
    {
        return Get(o, key) is double number ? (int)number : def;
    }

    internal static string GetString(object o, string key, string def)
    {
        return Get(o, key) as string ?? def;
    }

    static object ParseValue(string text, ref int at)
    {
        SkipSpace(text, ref at);
        if (at >= text.Length) throw Fail(at);
        char c = text[at];
        if (c == '{') return ParseObject(text, ref at);
        if (c == '[') return ParseArray(text, ref at);
        if (c == '"') return ParseString(text, ref at);
        if (Word(text, ref at, "true")) return true;
        if (Word(text, ref at, "false")) return false;
        if (Word(text, ref at, "null")) return null;
        return ParseNumber(text, ref at);
    }

    static Dictionary<string, object> ParseObject(string text, ref int at)
    {
        var map = new Dictionary<string, object>(StringComparer.Ordinal);
        at++;
        SkipSpace(text, ref at);
        if (at < text.Length && text[at] == '}') { at++; return map; }
        while (true)
        {
            SkipSpace(text, ref at);
            if (at >= text.Length || text[at] != '"') throw Fail(at);
            string key = ParseString(text, ref at);
            SkipSpace(text, ref at);
            if (at >= text.Length || text[at] != ':') throw Fail(at);
            at++;
            // A repeated key keeps its last value.
            map[key] = ParseValue(text, ref at);
            SkipSpace(text, ref at);
            if (at >= text.Length) throw Fail(at);
            if (text[at] == ',') { at++; continue; }
            if (text[at] == '}') { at++; return map; }
            throw Fail(at);
        }
    }

    static List<object> ParseArray(string text, ref int at)
    {
        var list = new List<object>();
        at++;
        SkipSpace(text, ref at);
        if (at < text.Length && text[at] == ']') { at++; return list; }
        while (true)
        {
            list.Add(ParseValue(text, ref at));
            SkipSpace(text, ref at);
            if (at >= text.Length) throw Fail(at);
            if (text[at] == ',') { at++; continue; }
            if (text[at] == ']') { at++; return list; }
            throw Fail(at);
        }
    }

    static string ParseString(string text, ref int at)
    {
        var sb = new StringBuilder();
        at++;
        while (at < text.Length)
        {
            char c = text[at++];
            if (c == '"') return sb.ToString();
            if (c != '\\') { sb.Append(c); continue; }
            if (at >= text.Length) break;
            char e = text[at++];
            switch (e)
            {
                case '"': sb.Append('"'); break;
                case '\\': sb.Append('\\'); break;
                case '/': sb.Append('/'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'u':
                    // Four hex digits give one UTF-16 unit; a surrogate pair arrives as two
                    // escapes and is appended unit by unit.
                    if (at + 4 > text.Length) throw Fail(at);
                    sb.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    at += 4;
                    break;
                default: throw Fail(at - 1);
            }
        }
        throw Fail(at);
    }

    static double ParseNumber(string text, ref int at)
    {
        int start = at;
        while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
        if (at == start) throw Fail(at);
        return double.Parse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    static bool Word(string text, ref int at, string word)
    {
        if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
        at += word.Length;
        return true;
    }

    static void SkipSpace(string text, ref int at)
    {
        while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r')) at++;
    }

    static FormatException Fail(int at)
    {
        return new FormatException("Invalid glTF JSON at character " + at);
    }
}
