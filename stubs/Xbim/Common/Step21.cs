// Stand-in (remplacement minimal) du toolkit xBIM (Xbim.Common, Xbim.Common.Step21) : seuls les
// membres appelés par MelriLix (IfcValidator, IfcExtractor). Lecteur de fichiers STEP ISO 10303-21
// (en-tête, FILE_SCHEMA, lignes #id=ENTITE(...)) écrit à partir de ces appelants.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Xbim.Common
{
    /// <summary>Entité d'un modèle STEP, repérée par son numéro #id.</summary>
    public interface IPersistEntity
    {
        int EntityLabel { get; }
    }

    /// <summary>Toutes les entités d'un modèle ; OfType&lt;T&gt; filtre par classe ou interface (héritage compris).</summary>
    public interface IEntityCollection : IEnumerable<IPersistEntity>
    {
        IEnumerable<T> OfType<T>();
    }
}

namespace Xbim.Common.Step21
{
    public enum XbimSchemaVersion { Unsupported, Ifc2X3, Ifc4, Ifc4x1, Ifc4x3 }

    // Valeurs brutes d'un paramètre STEP : null ($ et *), string, long, double, StepEnum (.X.),
    // StepRef (#id), List<object?> (liste) ou StepTyped (valeur typée IFCLABEL('x')).
    internal readonly record struct StepRef(int Label);
    internal sealed record StepEnum(string Name);
    internal sealed record StepTyped(string Name, List<object?> Args);
    internal sealed record StepRecord(int Label, string Name, List<object?> Args);

    /// <summary>Lecture d'un fichier STEP : schéma(s) déclaré(s) et enregistrements de la section DATA.</summary>
    internal sealed class StepParser
    {
        private readonly string _s;
        private int _i;

        private StepParser(string text) { _s = text; }

        public static (List<string> Schemas, List<StepRecord> Records) Parse(string text)
        {
            var p = new StepParser(text);
            var schemas = new List<string>();
            var records = new List<StepRecord>();
            if (p.Keyword() != "ISO-10303-21" || !p.Take(';'))
                throw new InvalidDataException("Fichier non STEP (ISO-10303-21 attendu en tête)");

            bool inData = false;
            while (true)
            {
                p.Skip();
                if (p._i >= p._s.Length) break;
                if (p.Peek() == '#')
                {
                    p._i++;
                    int label = (int)p.Integer();
                    if (!p.Take('=')) throw p.Error("'=' attendu");
                    p.Skip();
                    if (p.Peek() == '(')
                    {
                        // Instance complexe (plusieurs entités) : conservée sous le nom de la première
                        p._i++;
                        var name = p.Keyword();
                        var args = p.Params();
                        while (p.Skip() && p.Peek() != ')') { p.Keyword(); p.Params(); }
                        p._i++;
                        records.Add(new StepRecord(label, name, args));
                    }
                    else
                    {
                        var name = p.Keyword();
                        records.Add(new StepRecord(label, name, p.Params()));
                    }
                    if (!p.Take(';')) throw p.Error("';' attendu");
                    continue;
                }

                var kw = p.Keyword();
                if (kw.Length == 0) throw p.Error("mot-clé attendu");
                if (kw == "END-ISO-10303-21") break;
                if (kw == "DATA") { inData = true; p.Skip(); if (p.Peek() == '(') p.Params(); }
                else if (kw == "HEADER" || kw == "ENDSEC") inData = false;
                else
                {
                    // Entité d'en-tête (FILE_DESCRIPTION, FILE_NAME, FILE_SCHEMA...)
                    var args = p.Params();
                    if (!inData && kw == "FILE_SCHEMA" && args.Count > 0 && args[0] is List<object?> list)
                        foreach (var o in list) if (o is string sc) schemas.Add(sc);
                }
                if (!p.Take(';')) throw p.Error("';' attendu");
            }
            return (schemas, records);
        }

        private InvalidDataException Error(string what)
        {
            int line = 1;
            for (int k = 0; k < _i && k < _s.Length; k++) if (_s[k] == '\n') line++;
            return new InvalidDataException($"Fichier STEP invalide ligne {line} : {what}");
        }

        private char Peek() => _i < _s.Length ? _s[_i] : '\0';

        // Saute blancs et commentaires /* */ ; renvoie true s'il reste du texte
        private bool Skip()
        {
            while (_i < _s.Length)
            {
                char c = _s[_i];
                if (char.IsWhiteSpace(c)) _i++;
                else if (c == '/' && _i + 1 < _s.Length && _s[_i + 1] == '*')
                {
                    int end = _s.IndexOf("*/", _i + 2, StringComparison.Ordinal);
                    _i = end < 0 ? _s.Length : end + 2;
                }
                else break;
            }
            return _i < _s.Length;
        }

        private bool Take(char c)
        {
            Skip();
            if (Peek() != c) return false;
            _i++;
            return true;
        }

        private string Keyword()
        {
            Skip();
            int start = _i;
            while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_' || _s[_i] == '-')) _i++;
            return _s.Substring(start, _i - start).ToUpperInvariant();
        }

        private long Integer()
        {
            int start = _i;
            while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
            if (start == _i) throw Error("nombre attendu");
            return long.Parse(_s.AsSpan(start, _i - start), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        // Liste entre parenthèses : (a,b,...)
        private List<object?> Params()
        {
            if (!Take('(')) throw Error("'(' attendu");
            var list = new List<object?>();
            if (Take(')')) return list;
            while (true)
            {
                list.Add(Value());
                if (Take(',')) continue;
                if (Take(')')) return list;
                throw Error("',' ou ')' attendu");
            }
        }

        private object? Value()
        {
            Skip();
            char c = Peek();
            switch (c)
            {
                case '$': case '*': _i++; return null;
                case '\'': return Text();
                case '"':
                    {
                        int end = _s.IndexOf('"', _i + 1);
                        if (end < 0) throw Error("binaire non terminé");
                        var bin = _s.Substring(_i + 1, end - _i - 1);
                        _i = end + 1;
                        return bin;
                    }
                case '#': _i++; return new StepRef((int)Integer());
                case '.':
                    {
                        int end = _s.IndexOf('.', _i + 1);
                        if (end < 0) throw Error("énumération non terminée");
                        var name = _s.Substring(_i + 1, end - _i - 1).Trim().ToUpperInvariant();
                        _i = end + 1;
                        return new StepEnum(name);
                    }
                case '(': return Params();
            }
            if (char.IsDigit(c) || c == '-' || c == '+')
            {
                int start = _i;
                bool real = false;
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || "+-.Ee".IndexOf(_s[_i]) >= 0))
                {
                    if (_s[_i] == '.' || _s[_i] == 'E' || _s[_i] == 'e') real = true;
                    _i++;
                }
                var num = _s.Substring(start, _i - start);
                if (!real && long.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
                if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
                throw Error($"nombre invalide '{num}'");
            }
            if (char.IsLetter(c))
            {
                var name = Keyword();
                return new StepTyped(name, Params());
            }
            throw Error($"valeur inattendue '{c}'");
        }

        // Chaîne '...' : '' pour une apostrophe, directives \X2\ \X4\ \X\ \S\ \P.\ et \\
        private string Text()
        {
            _i++;
            var raw = new StringBuilder();
            while (true)
            {
                if (_i >= _s.Length) throw Error("chaîne non terminée");
                char c = _s[_i++];
                if (c == '\'')
                {
                    if (Peek() == '\'') { raw.Append('\''); _i++; continue; }
                    break;
                }
                raw.Append(c);
            }
            return Decode(raw.ToString());
        }

        private static string Decode(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder();
            for (int k = 0; k < s.Length; k++)
            {
                if (s[k] != '\\') { sb.Append(s[k]); continue; }
                string rest = s.Substring(k);
                if (rest.StartsWith("\\\\")) { sb.Append('\\'); k++; }
                else if (rest.StartsWith("\\X2\\") || rest.StartsWith("\\X4\\"))
                {
                    int width = rest[2] == '2' ? 4 : 8;
                    int end = s.IndexOf("\\X0\\", k + 4, StringComparison.Ordinal);
                    if (end < 0) { sb.Append(rest); break; }
                    var hex = s.Substring(k + 4, end - k - 4);
                    for (int h = 0; h + width <= hex.Length; h += width)
                        sb.Append(char.ConvertFromUtf32(int.Parse(hex.AsSpan(h, width), NumberStyles.HexNumber)));
                    k = end + 3;
                }
                else if (rest.StartsWith("\\X\\") && rest.Length >= 5)
                {
                    sb.Append((char)int.Parse(rest.AsSpan(3, 2), NumberStyles.HexNumber));
                    k += 4;
                }
                else if (rest.StartsWith("\\S\\") && rest.Length >= 4)
                {
                    sb.Append((char)(rest[3] + 128));
                    k += 3;
                }
                else if (rest.StartsWith("\\P") && rest.Length >= 4 && rest[3] == '\\') k += 3;
                else sb.Append('\\');
            }
            return sb.ToString();
        }
    }
}
