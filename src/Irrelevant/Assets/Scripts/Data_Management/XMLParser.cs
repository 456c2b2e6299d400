/*
 * Parses an XML string in one forward pass. Parse moves pos through data and builds nodes as it
 * meets them, keeping current as the open element whose children are being read; at each matching
 * end tag it steps back to that element's Parent. The helpers all read and advance the shared pos
 * field, so each is called where Parse or ReadAttributes has left pos on the right character. Text
 * and attribute values go through Decode for entities. Parse resets pos and the root, so it can
 * run again on the same data.
 */
using System;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    /// <summary>
    /// Reads an XML string into XMLElement and XMLText nodes. The declaration, other processing
    /// instructions, DOCTYPE and comments are skipped, and so is text that is only whitespace.
    /// Malformed input throws a FormatException.
    /// </summary>
    public class XMLParser
    {
        private readonly string data;
        /// <summary>
        /// Index of the next character to read; each helper starts at pos and leaves it just past
        /// what it consumed.
        /// </summary>
        private int pos;

        /// <summary>
        /// The document element; null until Parse has run.
        /// </summary>
        public IXMLNode XMLRootElement { get; private set; }

        public XMLParser(string xmlData)
        {
            data = xmlData;
        }

        public void Parse()
        {
            // A byte order mark left at the start of the text is not part of the document.
            pos = (data.Length > 0 && data[0] == '\uFEFF') ? 1 : 0;
            // Cleared so that a second Parse does not see the old root and report a second root
            // element.
            XMLRootElement = null;
            // The innermost open element; null before the root opens.
            IXMLNode current = null;
            while (pos < data.Length)
            {
                if (data[pos] != '<')
                {
                    // Text runs to the next '<' or to the end of data; whitespace-only runs, such
                    // as indentation between tags, add no node.
                    int end = data.IndexOf('<', pos);
                    if (end == -1) end = data.Length;
                    string text = data.Substring(pos, end - pos);
                    pos = end;
                    if (text.Trim().Length == 0) continue;
                    if (current == null) throw new FormatException("Text outside the root element");
                    new XMLText(Decode(text), current);
                }
                else if (At("<!--")) SkipPast("-->");
                else if (At("<?")) SkipPast("?>");
                else if (At("<!")) SkipPast(">");
                else if (At("</"))
                {
                    // Skips '</'. The name must equal the open element's, so <a><b></a> throws
                    // because current is b.
                    pos += 2;
                    string name = ReadName();
                    SkipSpace();
                    Expect('>');
                    if (current == null || current.value != name) throw new FormatException("Unexpected end tag </" + name + ">");
                    current = current.Parent;
                }
                else
                {
                    pos++;
                    // With current null, a root already set means the root has closed and this tag
                    // would be a second root.
                    if (current == null && XMLRootElement != null) throw new FormatException("More than one root element");
                    // The element is created with current as its parent before its attributes are
                    // read.
                    XMLElement el = new XMLElement(ReadName(), current);
                    if (XMLRootElement == null) XMLRootElement = el;
                    ReadAttributes(el);
                    // A self-closing <x/> leaves current unchanged; only an open tag becomes the
                    // new current.
                    if (At("/>"))
                        pos += 2;
                    else
                    {
                        Expect('>');
                        current = el;
                    }
                }
            }
            // Every opened element must be closed, and a root must exist; an empty or
            // all-whitespace string throws here.
            if (current != null) throw new FormatException("Element <" + current.value + "> is not closed");
            if (XMLRootElement == null) throw new FormatException("No root element");
        }

        /// <summary>
        /// Reads name="value" pairs up to the closing '>' or '/>'. Values may be quoted with " or ',
        /// and spaces are allowed around the '='.
        /// </summary>
        private void ReadAttributes(XMLElement el)
        {
            while (true)
            {
                SkipSpace();
                if (pos >= data.Length) throw new FormatException("Unexpected end in <" + el.value + ">");
                // Returns with pos on '>' or '/', so Parse can check for '/>' or '>'.
                if (data[pos] == '>' || data[pos] == '/') return;
                string name = ReadName();
                SkipSpace();
                Expect('=');
                SkipSpace();
                // '\0' at the end of data, which then fails the quote check.
                char quote = pos < data.Length ? data[pos] : '\0';
                if (quote != '"' && quote != '\'') throw new FormatException("Unquoted value of " + name + " in <" + el.value + ">");
                // The value ends at the next matching quote, so the other mark may appear inside,
                // e.g. title='say "hi"'.
                int end = data.IndexOf(quote, pos + 1);
                if (end == -1) throw new FormatException("Unclosed value of " + name + " in <" + el.value + ">");
                el.Attributes.Add(new XMLAttribute(name, Decode(data.Substring(pos + 1, end - pos - 1))));
                pos = end + 1;
            }
        }

        private string ReadName()
        {
            int start = pos;
            while (pos < data.Length && !char.IsWhiteSpace(data[pos]) && "=/>\"'<".IndexOf(data[pos]) == -1) pos++;
            // A name stops at whitespace or any of = / > " ' <; an empty name, as in '< >',
            // throws.
            if (pos == start) throw new FormatException("Name expected at " + start);
            return data.Substring(start, pos - start);
        }

        /// <summary>
        /// Replaces the standard entities and numeric character references.
        /// </summary>
        private static string Decode(string s)
        {
            // Without '&' the string comes back as is; otherwise the text before the first '&' is
            // copied and the rest is walked a character at a time.
            int amp = s.IndexOf('&');
            if (amp == -1) return s;
            var sb = new System.Text.StringBuilder(s.Substring(0, amp));
            while (amp < s.Length)
            {
                if (s[amp] != '&')
                {
                    sb.Append(s[amp++]);
                    continue;
                }
                int semi = s.IndexOf(';', amp);
                if (semi == -1) throw new FormatException("Unterminated entity in " + s);
                string entity = s.Substring(amp + 1, semi - amp - 1);
                switch (entity)
                {
                    case "lt": sb.Append('<'); break;
                    case "gt": sb.Append('>'); break;
                    case "amp": sb.Append('&'); break;
                    case "quot": sb.Append('"'); break;
                    case "apos": sb.Append('\''); break;
                    default:
                        if (!entity.StartsWith("#")) throw new FormatException("Unknown entity &" + entity + ";");
                        // &#65; is decimal and &#x41; is hex, both giving 'A'. Code points above
                        // 0xFFFF become two chars, and an invalid code point makes
                        // ConvertFromUtf32 throw ArgumentOutOfRangeException.
                        sb.Append(char.ConvertFromUtf32(entity.StartsWith("#x")
                            ? Convert.ToInt32(entity.Substring(2), 16) : int.Parse(entity.Substring(1))));
                        break;
                }
                amp = semi + 1;
            }
            return sb.ToString();
        }

        private bool At(string s)
        {
            // Compares only as many chars as remain in data, so near the end a shorter remainder
            // gives false.
            return string.CompareOrdinal(data, pos, s, 0, s.Length) == 0;
        }

        private void SkipPast(string s)
        {
            int end = data.IndexOf(s, pos, StringComparison.Ordinal);
            if (end == -1) throw new FormatException("Missing " + s);
            // pos lands just past the terminator, e.g. after the '-->' of a comment.
            pos = end + s.Length;
        }

        private void SkipSpace()
        {
            while (pos < data.Length && char.IsWhiteSpace(data[pos])) pos++;
        }

        private void Expect(char c)
        {
            // Reaching the end of data counts as a mismatch.
            if (pos >= data.Length || data[pos] != c) throw new FormatException("'" + c + "' expected at " + pos);
            pos++;
        }
    }
}
