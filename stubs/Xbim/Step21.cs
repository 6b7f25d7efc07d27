// Part of the replacement for the xBIM toolkit (not served here): the schema enum and the STEP (ISO 10303-21) file reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Common.Step21;

/// <summary>
/// xBIM's XbimSchemaVersion has further members, such as Ifc4x1, that this stub's enum lacks.
/// </summary>
public enum XbimSchemaVersion { Ifc2X3, Ifc4, Unsupported }

// A #n as read; replaced by its entity once every record is in.
internal sealed record Ref(int Id);

// A typed value such as IFCLABEL('x'); it is also what NominalValue hands out.
internal sealed class Typed : IIfcValue
{
    internal string Type;
    public object Value { get; internal set; }
}

// Values: null ($ and *), long, double, string, bool (.T./.F.; .U. is null), other enumerations as
// their name without dots, List<object>, Typed, Ref.
internal sealed class StepReader
{
    readonly string s;
    int p;
    internal string Schema;
    internal readonly List<(int Id, string Name, List<object> Args)> Records = new();

    internal StepReader(string text)
    {
        s = text;
        Ws();
        if (Word() != "ISO-10303-21") throw new InvalidDataException("Not a STEP file");
        Ws(); Expect(';');
        bool data = false;
        for (Ws(); p < s.Length; Ws())
        {
            if (s[p] == '#')
            {
                p++;
                int id = (int)(long)Val();
                Ws(); Expect('='); Ws();
                // A complex record (IFCA(...)IFCB(...)) is kept as one plain entity named by its longest part.
                string name = null; List<object> args = new();
                if (s[p] == '(') foreach (Typed t in List()) { if (t.Type.Length > (name?.Length ?? 0)) name = t.Type; }
                else { name = Word(); args = List(); }
                Records.Add((id, name, args));
            }
            else
            {
                var w = Word();
                if (w == "END-ISO-10303-21") break;
                data |= w == "DATA";
                Ws();
                if (p < s.Length && s[p] == '(' && List() is var a && w == "FILE_SCHEMA") Schema = (a[0] as List<object>)?[0] as string;
            }
            Ws(); Expect(';');
        }
        if (!data) throw new InvalidDataException("No DATA section");
    }

    void Ws()
    {
        while (p < s.Length)
            if (char.IsWhiteSpace(s[p])) p++;
            else if (At(s, p, "/*")) { int e = s.IndexOf("*/", p + 2, StringComparison.Ordinal); p = e < 0 ? s.Length : e + 2; }
            else break;
    }

    void Expect(char c)
    {
        if (p >= s.Length || s[p] != c) throw new InvalidDataException($"'{c}' expected at offset {p}");
        p++;
    }

    string Word()
    {
        int b = p;
        while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] is '_' or '-')) p++;
        if (b == p) throw new InvalidDataException($"Unexpected text at offset {p}");
        return s[b..p].ToUpperInvariant();
    }

    List<object> List()
    {
        Ws(); Expect('(');
        var l = new List<object>();
        for (Ws(); s[p] != ')'; Ws())
        {
            l.Add(Val());
            Ws();
            if (s[p] == ',') p++;
        }
        p++;
        return l;
    }

    object Val()
    {
        Ws();
        char c = s[p];
        switch (c)
        {
            case '(': return List();
            case '\'': return Str();
            case '#': p++; return new Ref((int)(long)Val());
            case '$' or '*': p++; return null;
            case '.' or '"':
                int e = s.IndexOf(c, p + 1);
                var v = s[(p + 1)..e];
                p = e + 1;
                return c == '"' ? v : v switch { "T" => true, "F" => false, "U" => null, _ => v };
        }
        if (char.IsLetter(c))
        {
            var t = new Typed { Type = Word() };
            var a = List();
            t.Value = a.Count == 1 ? a[0] : a;
            return t;
        }
        int b = p;
        while (p < s.Length && (char.IsDigit(s[p]) || s[p] is '+' or '-' or '.' or 'E' or 'e')) p++;
        var n = s[b..p];
        return n.IndexOfAny(['.', 'E', 'e']) >= 0 ? (object)double.Parse(n, CultureInfo.InvariantCulture) : long.Parse(n, CultureInfo.InvariantCulture);
    }

    string Str()
    {
        var sb = new StringBuilder();
        for (p++; ; p++)
        {
            if (s[p] == '\'' && (++p >= s.Length || s[p] != '\'')) break;
            sb.Append(s[p]);
        }
        return Decode(sb.ToString());
    }

    // The format's own escapes: \\, \S\c (c + 128), \X\hh (ISO-8859-1), \X2\hhhh…\X0\ (UTF-16), \X4\hhhhhhhh…\X0\, \P?\ (code page, ignored).
    static string Decode(string r)
    {
        if (r.IndexOf('\\') < 0) return r;
        var sb = new StringBuilder();
        for (int i = 0; i < r.Length; i++)
        {
            if (r[i] != '\\' || i + 1 >= r.Length) sb.Append(r[i]);
            else if (At(r, i, "\\X2\\") || At(r, i, "\\X4\\"))
            {
                int w = r[i + 2] == '2' ? 4 : 8;
                for (i += 4; i + w <= r.Length && !At(r, i, "\\X0\\"); i += w)
                {
                    int cp = Convert.ToInt32(r.Substring(i, w), 16);
                    sb.Append(w == 4 ? ((char)cp).ToString() : char.ConvertFromUtf32(cp));
                }
                i += 3;
            }
            else if (At(r, i, "\\X\\")) { sb.Append((char)Convert.ToInt32(r.Substring(i + 3, 2), 16)); i += 4; }
            else if (At(r, i, "\\S\\")) { sb.Append((char)(r[i + 3] + 128)); i += 3; }
            else if (r[i + 1] == 'P' && i + 3 < r.Length && r[i + 3] == '\\') i += 3;
            else if (r[i + 1] == '\\') { sb.Append('\\'); i++; }
            else sb.Append('\\');
        }
        return sb.ToString();
    }

    static bool At(string a, int i, string b) => string.CompareOrdinal(a, i, b, 0, b.Length) == 0;
}
