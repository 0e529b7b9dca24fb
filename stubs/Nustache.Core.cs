// Stand-in for Nustache.Core (Mustache templates), which no registry serves: a small renderer written from Belterel's callers.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace Nustache.Core
{
    /// <summary>Returns the text of a partial template ({{> name}}), or null when unknown.</summary>
    public delegate string TemplateLocator(string name);

    /// <summary>Renders a block body (fn) or its {{else}} part (inverse) with <c>data</c> pushed on the context stack.</summary>
    public delegate void RenderBlock(object data);

    public delegate void Helper(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse);

    public static class Render
    {
        public static string StringToString(string template, object data) { return StringToString(template, data, null); }

        public static string StringToString(string template, object data, TemplateLocator locator)
        {
            var context = new RenderContext(data, locator);
            context.RenderNodes(Template.Parse(template ?? ""));
            return context.ToString();
        }

        public static string FileToString(string path, object data)
        {
            // Passes no locator, so {{> name}} partials in a template read from a file render
            // nothing in this stub; Nustache's FileToString looks partials up as files beside the
            // template that share its extension.
            return StringToString(File.ReadAllText(path, Encoding.UTF8), data, null);
        }
    }

    public static class Helpers
    {
        static readonly ConcurrentDictionary<string, Helper> registered = new ConcurrentDictionary<string, Helper>();

        static Helpers()
        {
            // The block helpers Nustache came with.
            Register("if", (c, a, o, fn, inv) => { if (RenderContext.IsTruthy(First(a))) fn(c.Current); else inv(c.Current); });
            Register("unless", (c, a, o, fn, inv) => { if (!RenderContext.IsTruthy(First(a))) fn(c.Current); else inv(c.Current); });
            Register("with", (c, a, o, fn, inv) => { if (RenderContext.IsTruthy(First(a))) fn(First(a)); else inv(c.Current); });
            Register("each", (c, a, o, fn, inv) =>
            {
                if (!RenderContext.IsTruthy(First(a))) { inv(c.Current); return; }
                foreach (var item in RenderContext.Items(First(a))) fn(item);
            });
        }

        static object First(IList<object> a) { return a != null && a.Count > 0 ? a[0] : null; }

        public static void Register(string name, Helper helper) { registered[name] = helper; }
        public static bool Contains(string name) { return name != null && registered.ContainsKey(name); }
        internal static Helper Get(string name) { Helper h; return name != null && registered.TryGetValue(name, out h) ? h : null; }
    }

    /// <summary>Output buffer plus the stack of data contexts that names are looked up in (innermost last).</summary>
    public class RenderContext
    {
        readonly StringBuilder output = new StringBuilder();
        readonly List<object> stack = new List<object>();
        readonly TemplateLocator locator;
        static readonly Regex HelperToken = new Regex(@"(?:([^\s=""']+)=)?(?:""([^""]*)""|'([^']*)'|(\S+))");

        internal RenderContext(object data, TemplateLocator locator) { stack.Add(data); this.locator = locator; }

        public void Write(string text) { if (text != null) output.Append(text); }
        internal object Current { get { return stack[stack.Count - 1]; } }
        public override string ToString() { return output.ToString(); }

        internal void RenderNodes(List<Node> nodes)
        {
            foreach (var node in nodes)
            {
                switch (node.Kind)
                {
                    case NodeKind.Text: Write(node.Text); break;
                    case NodeKind.Variable:
                        if (TryHelper(node)) break;
                        var value = Lookup(node.Text);
                        var text = value == null ? "" : value.ToString();
                        Write(node.Escape ? WebUtility.HtmlEncode(text) : text);
                        break;
                    case NodeKind.Section:
                        if (TryHelper(node)) break;
                        var v = Lookup(node.Text);
                        if (!IsTruthy(v)) { RenderNodes(node.Else); break; }
                        foreach (var item in Items(v)) RenderWith(item, node.Children);
                        break;
                    case NodeKind.Inverted:
                        RenderNodes(IsTruthy(Lookup(node.Text)) ? node.Else : node.Children);
                        break;
                    case NodeKind.Partial:
                        var partial = locator == null ? null : locator(node.Text);
                        if (partial != null) RenderNodes(Template.Parse(partial));
                        break;
                }
            }
        }

        void RenderWith(object data, List<Node> nodes)
        {
            stack.Add(data);
            try { RenderNodes(nodes); } finally { stack.RemoveAt(stack.Count - 1); }
        }

        /// <summary>{{name args key=value}} or {{#name args}}...{{/name}} where name is a registered helper.</summary>
        bool TryHelper(Node node)
        {
            var matches = HelperToken.Matches(node.Text);
            if (matches.Count == 0 || matches[0].Groups[1].Success) return false;
            var helper = Helpers.Get(matches[0].Value);
            if (helper == null) return false;
            var arguments = new List<object>();
            Dictionary<string, object> options = null; // Nustache passed null when there were no key=value pairs
            for (int i = 1; i < matches.Count; i++)
            {
                var m = matches[i];
                object value = m.Groups[2].Success ? m.Groups[2].Value
                             : m.Groups[3].Success ? m.Groups[3].Value
                             : ArgumentValue(m.Groups[4].Value);
                if (m.Groups[1].Success) (options ?? (options = new Dictionary<string, object>()))[m.Groups[1].Value] = value;
                else arguments.Add(value);
            }
            RenderBlock fn = data => RenderWith(data, node.Children);
            RenderBlock inverse = data => RenderWith(data, node.Else);
            helper(this, arguments, options, fn, inverse);
            return true;
        }

        /// <summary>An unquoted helper argument: a name in the context, or else the token itself when it is a number.</summary>
        object ArgumentValue(string token)
        {
            object value;
            if (TryLookup(token, out value)) return value;
            double number;
            return double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) ? token : null;
        }

        /// <summary>Looks a (dotted) name up, walking the context stack outward for its first part. Missing names give null.</summary>
        internal object Lookup(string name) { object value; return TryLookup(name, out value) ? value : null; }

        bool TryLookup(string name, out object value)
        {
            value = null;
            if (name == ".") { value = Current; return true; }
            var parts = name.Split('.');
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                if (!TryGetMember(stack[i], parts[0], out value)) continue;
                for (int p = 1; p < parts.Length; p++)
                    if (!TryGetMember(value, parts[p], out value)) { value = null; return false; }
                return true;
            }
            return false;
        }

        internal static bool TryGetMember(object data, string name, out object value)
        {
            value = null;
            if (data == null || name.Length == 0) return false;
            var generic = data as IDictionary<string, object>;
            if (generic != null && generic.TryGetValue(name, out value)) return true;
            var plain = data as IDictionary;
            if (plain != null && SafeContains(plain, name)) { value = plain[name]; return true; }
            var nvc = data as NameValueCollection;
            if (nvc != null)
            {
                foreach (string key in nvc.AllKeys)
                    if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) { value = nvc[key]; return true; }
                return false;
            }
            var pairs = Pairs(data);
            if (pairs != null)
            {
                foreach (var ignoreCase in new[] { false, true })
                    foreach (var pair in pairs)
                        if (string.Equals(pair.Key, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) { value = pair.Value; return true; }
                return false;
            }
            var type = data.GetType(); // a plain object: public property, field or parameterless method, exact case first
            foreach (var flags in new[] { BindingFlags.Public | BindingFlags.Instance, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase })
            {
                PropertyInfo property = null;
                try { property = type.GetProperty(name, flags); } catch (AmbiguousMatchException) { }
                if (property != null && property.CanRead && property.GetIndexParameters().Length == 0) { value = property.GetValue(data, null); return true; }
                var field = type.GetField(name, flags);
                if (field != null) { value = field.GetValue(data); return true; }
                var method = type.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && method.ReturnType != typeof(void)) { value = method.Invoke(data, null); return true; }
            }
            return false;
        }

        static bool SafeContains(IDictionary d, string key) { try { return d.Contains(key); } catch (ArgumentException) { return false; } }

        /// <summary>Key/value pairs of any dictionary-like object (generic or not, string keys), else null.</summary>
        static IEnumerable<KeyValuePair<string, object>> Pairs(object data)
        {
            if (data is IDictionary) return PairsOf((IDictionary)data);
            foreach (var itf in data.GetType().GetInterfaces())
                if (itf.IsGenericType && itf.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    var item = itf.GetGenericArguments()[0];
                    if (item.IsGenericType && item.GetGenericTypeDefinition() == typeof(KeyValuePair<,>) && item.GetGenericArguments()[0] == typeof(string))
                        return ReflectedPairs((IEnumerable)data, item);
                }
            return null;
        }

        static IEnumerable<KeyValuePair<string, object>> PairsOf(IDictionary d)
        {
            foreach (DictionaryEntry e in d) yield return new KeyValuePair<string, object>(Convert.ToString(e.Key), e.Value);
        }

        static IEnumerable<KeyValuePair<string, object>> ReflectedPairs(IEnumerable items, Type pairType)
        {
            PropertyInfo key = pairType.GetProperty("Key"), value = pairType.GetProperty("Value");
            foreach (var item in items) yield return new KeyValuePair<string, object>((string)key.GetValue(item, null), value.GetValue(item, null));
        }

        static bool IsList(object v) { return v is IEnumerable && !(v is string) && !(v is NameValueCollection) && Pairs(v) == null; }

        /// <summary>false, null, "" and empty lists are falsy; everything else is truthy.</summary>
        internal static bool IsTruthy(object v)
        {
            if (v == null || v is DBNull) return false;
            if (v is bool) return (bool)v;
            if (v is string) return ((string)v).Length > 0;
            if (IsList(v)) { foreach (var _ in (IEnumerable)v) return true; return false; }
            return true;
        }

        /// <summary>The contexts a section renders with: each item of a list, or the value itself.</summary>
        internal static IEnumerable Items(object v) { return IsList(v) ? (IEnumerable)v : new[] { v }; }
    }

    internal enum NodeKind { Text, Variable, Section, Inverted, Partial }

    internal class Node
    {
        public NodeKind Kind;
        public string Text;       // literal text, or the tag content (name and helper arguments)
        public bool Escape;
        public List<Node> Children = new List<Node>(), Else = new List<Node>();
    }

    internal static class Template
    {
        class Token { public char Kind; public string Text; } // Kind: 'T' text, ' ' variable, or # ^ / ! & > = e(lse)

        public static List<Node> Parse(string template)
        {
            var tokens = Tokenize(template);
            int i = 0;
            var nodes = ParseUntilEnd(tokens, ref i);
            if (i < tokens.Count) throw new FormatException("Mustache: unexpected {{" + (tokens[i].Kind == 'e' ? "else" : "/" + tokens[i].Text) + "}}");
            return nodes;
        }

        static List<Token> Tokenize(string t)
        {
            var tokens = new List<Token>();
            string open = "{{", close = "}}";
            int pos = 0;
            while (pos < t.Length)
            {
                int start = t.IndexOf(open, pos, StringComparison.Ordinal);
                bool triple = start >= 0 && open == "{{" && start + 2 < t.Length && t[start + 2] == '{';
                int end = start < 0 ? -1 : t.IndexOf(triple ? "}}}" : close, start + open.Length + (triple ? 1 : 0), StringComparison.Ordinal);
                if (end < 0) { tokens.Add(new Token { Kind = 'T', Text = t.Substring(pos) }); break; } // no (closed) tag: the rest is text
                if (start > pos) tokens.Add(new Token { Kind = 'T', Text = t.Substring(pos, start - pos) });
                int bodyStart = start + open.Length + (triple ? 1 : 0);
                var body = t.Substring(bodyStart, end - bodyStart).Trim();
                pos = end + (triple ? 3 : close.Length);
                char kind = triple ? '&' : body.Length > 0 && "#^/!&>={".IndexOf(body[0]) >= 0 ? body[0] : ' ';
                if (kind == '{') { kind = '&'; body = body.TrimEnd('}'); } // {{{x}}} under changed delimiters
                var text = kind == ' ' || triple ? body : body.Substring(1).Trim();
                if (kind == '=')
                {
                    var delimiters = text.TrimEnd('=').Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (delimiters.Length == 2) { open = delimiters[0]; close = delimiters[1]; }
                }
                if (kind == ' ' && text == "else") kind = 'e';
                tokens.Add(new Token { Kind = kind, Text = text });
            }
            StripStandalone(tokens);
            return tokens;
        }

        /// <summary>A section, comment, else, partial or delimiter tag alone on its line takes the whole line with it.</summary>
        static void StripStandalone(List<Token> tokens)
        {
            var standalone = new bool[tokens.Count]; // decided on the original text, before any stripping
            for (int i = 0; i < tokens.Count; i++)
                standalone[i] = "#^/!=e>".IndexOf(tokens[i].Kind) >= 0 && BlankBefore(tokens, i) && BlankAfter(tokens, i);
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!standalone[i]) continue;
                if (i > 0) tokens[i - 1].Text = tokens[i - 1].Text.TrimEnd(' ', '\t');
                if (i + 1 < tokens.Count) { var next = tokens[i + 1]; int nl = next.Text.IndexOf('\n'); next.Text = nl < 0 ? "" : next.Text.Substring(nl + 1); }
            }
        }

        static bool BlankBefore(List<Token> tokens, int i)
        {
            if (i == 0) return true;
            var prev = tokens[i - 1];
            int nl = prev.Text.LastIndexOf('\n');
            return prev.Kind == 'T' && (nl >= 0 || i == 1) && IsBlank(prev.Text.Substring(nl + 1));
        }

        static bool BlankAfter(List<Token> tokens, int i)
        {
            if (i == tokens.Count - 1) return true;
            var next = tokens[i + 1];
            int nl = next.Text.IndexOf('\n');
            return next.Kind == 'T' && (nl >= 0 || i + 2 == tokens.Count) && IsBlank(nl < 0 ? next.Text : next.Text.Substring(0, nl));
        }

        static bool IsBlank(string s) { return s.Trim(' ', '\t', '\r').Length == 0; }

        /// <summary>Parses nodes up to an unmatched {{/...}} or {{else}} (left at tokens[i]) or the end.</summary>
        static List<Node> ParseUntilEnd(List<Token> tokens, ref int i)
        {
            var nodes = new List<Node>();
            for (; i < tokens.Count; i++)
            {
                var tk = tokens[i];
                switch (tk.Kind)
                {
                    case '/': case 'e': return nodes;
                    case '!': case '=': break;
                    case 'T': if (tk.Text.Length > 0) nodes.Add(new Node { Kind = NodeKind.Text, Text = tk.Text }); break;
                    case '>': nodes.Add(new Node { Kind = NodeKind.Partial, Text = tk.Text }); break;
                    case ' ': case '&': nodes.Add(new Node { Kind = NodeKind.Variable, Text = tk.Text, Escape = tk.Kind == ' ' }); break;
                    case '#': case '^':
                        var node = new Node { Kind = tk.Kind == '#' ? NodeKind.Section : NodeKind.Inverted, Text = tk.Text };
                        i++;
                        node.Children = ParseUntilEnd(tokens, ref i);
                        if (i < tokens.Count && tokens[i].Kind == 'e') { i++; node.Else = ParseUntilEnd(tokens, ref i); }
                        var name = FirstWord(tk.Text);
                        if (i >= tokens.Count || tokens[i].Kind != '/' || FirstWord(tokens[i].Text) != name)
                            throw new FormatException("Mustache: section {{#" + name + "}} is not closed by {{/" + name + "}}");
                        nodes.Add(node);
                        break;
                }
            }
            return nodes;
        }

        static string FirstWord(string s) { var t = s.Trim(); int sp = t.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }); return sp < 0 ? t : t.Substring(0, sp); }
    }
}
