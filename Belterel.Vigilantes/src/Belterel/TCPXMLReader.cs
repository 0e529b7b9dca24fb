/*
 * Reads one XML document at a time from a TCP network stream and returns it as an XmlDocument, or
 * null when nothing parsable arrives. GetNext uses GetByToken, which pulls the stream one byte at
 * a time, decodes UTF-8 and runs a small tag state machine. That machine counts the opening and
 * closing tags named like the first element and stops as soon as that element closes. Text before
 * the first '<' is discarded. GetNextReader instead hands the stream to an XmlReader and loads the
 * first element's subtree.
 */
using System;
using System.Text;
using System.Xml;
using System.Net.Sockets;

namespace Belterel
{
    class TCPXMLReader
    {
        NetworkStream stream;
        XmlReader reader;
        public TCPXMLReader(NetworkStream stream)
        {
            this.stream = stream;
        }
        public XmlDocument GetNext()
        {
            return GetByToken();
        }

        public XmlDocument GetNextReader()
        {
            // A new XmlReader is created on every call, and the loop skips declaration, whitespace
            // and comments until the first element, whose subtree alone is loaded.
            reader = XmlReader.Create(stream);
            XmlDocument doc = new XmlDocument();
            reader.Read();
            Console.WriteLine("NodeType: " + reader.NodeType.ToString());
            while (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                Console.WriteLine("NodeType: " + reader.NodeType.ToString());
            }

            XmlReader xmlreader = reader.ReadSubtree();
            Console.WriteLine(xmlreader.ToString());
            doc.Load(xmlreader);
            xmlreader.Close();

            return doc;
        }

        public XmlDocument GetMock()
        {
            byte[] data = new byte[256];
            string recibido = null;
            int bytes;
            String responseData = "";

            while ((bytes = stream.Read(data, 0, data.Length)) != 0)
            {
                recibido = System.Text.Encoding.ASCII.GetString(data, 0, bytes);
                if (recibido == "\x1A")
                    break;
                Console.Write(recibido);
                responseData += recibido;
            }
            return null;
        }

        enum State { None, Start, End, StartingTag, EndingTag, PI, Space, Text }
        enum CharType { Space, StartTag, EndTag, StartPI, None, Text, Slash }
        public XmlDocument GetByToken()
        {
            // Reading a single byte per call means the loop never consumes bytes past the closing
            // '>' of a document, so the next call starts exactly at the following one.
            byte[] data = new byte[1];
            char[] letra = new char[2];
            // The decoder keeps partial UTF-8 sequences between reads: a byte inside a multi-byte
            // character yields zero chars, giving an empty recibido classed as Text. A four-byte
            // character completes as a surrogate pair, hence room for two chars.
            Decoder utf8 = Encoding.UTF8.GetDecoder();
            string recibido = null;
            int bytes;
            String responseData = "";
            string responseDataNew = "";
            string chunkString = "";
            State state = State.None, newState = State.None;
            CharType ctype = CharType.None;
            // tagActual collects the token in progress, and when a token ends (changed is true)
            // its value moves to contenido. terminaChunk remembers the first element's name, and
            // abiertos counts how many elements with that name are open.
            string tagActual = "";
            string contenido = "";
            string terminaChunk = "";
            Boolean changed = false;
            int abiertos = 0;

            string c = "";

            while ((bytes = stream.Read(data, 0, data.Length)) != 0)
            {
                recibido = new string(letra, 0, utf8.GetChars(data, 0, bytes, letra, 0));
				c = recibido;
				
                changed = false ;
                newState = state;
                switch (recibido)
                {
                    case "<": 
                        ctype = CharType.StartTag;
                        break;
                    case ">":
                        ctype = CharType.EndTag;
                        break;
                    case "?":
                        ctype = CharType.StartPI;
                        break;
                    case "/":
                        ctype = CharType.Slash;
                        break;
                    case " ":
                    case "\t":
                    case "\n":
                    case "\r":
                        ctype = CharType.Space;
                        break;
                    default:
                        ctype = CharType.Text;
                        break;
                }
                switch (state)
                {
                    case State.None:
                        // Outside markup only '<' matters; any other character is blanked so it
                        // never reaches chunkString.
                        if (ctype == CharType.StartTag)
                        {
                            newState = State.StartingTag;
                            tagActual = "";
                        }
                        else
                            c = "";
                        break;
                    // A '/' right after '<' starts a closing tag, while a later '/' (as in <a/>)
                    // stays in tagActual. On '>' only the text before the first whitespace is
                    // kept, so <item id="3"> gives item but <item/> gives item/.
                    case State.StartingTag:
                        if (ctype == CharType.StartPI)
                        {
                            newState = State.PI;
                        }
                        else if (ctype == CharType.Slash && tagActual == "")
                        {
                            newState = State.EndingTag;
                        }
                        else if (ctype == CharType.EndTag)
                        {
                            newState = State.Text;
                            contenido = tagActual.Split(' ', '\t', '\r', '\n')[0];
                            changed = true;
                            tagActual = "";
                        }
                        else
                        {
                            tagActual = tagActual + c;
                        }
                        break;
                    // Whitespace is ignored inside closing tags, so </item > still yields item.
                    case State.EndingTag:
                        if (ctype == CharType.EndTag)
                        {
                            newState = State.Text;
                            contenido = tagActual;
                            changed = true;
                            tagActual = "";
                        }
                        else if (ctype != CharType.Space)
                        {
                            tagActual = tagActual + c;
                        }
                        break;
                    // Processing instructions such as the XML declaration end in this state rather
                    // than StartingTag, so they never become the root name.
                    case State.PI:
                        if (ctype == CharType.EndTag)
                        {
                            newState = State.Text;
                            contenido = tagActual;
                            changed = true;
                            tagActual = "";
                        }
                        else
                        {
                            tagActual = tagActual + c;
                        }
                        break;
                    case State.Text:
                        if (ctype == CharType.StartTag)
                        {
                            newState = State.StartingTag;
                            contenido = tagActual;
                            tagActual = "";
                            changed = true;
                        }
                        else
                        {
                            tagActual = tagActual + c;
                        }
                        break;
                    default:
                        throw new Exception("Estado no considerado " + state.ToString() + " c=" + c + " t=" + ctype.ToString());
                }
                Console.Write(c);

                responseDataNew = responseDataNew + recibido;
                responseData = responseData + c;
                chunkString = chunkString + c;

                // Checks use the state before this character, after c was appended, so chunkString
                // already ends with the completed tag. The document is complete when the root's
                // closing tag brings abiertos to zero; <a><a></a></a> raises it to 2 and stops
                // only at the second </a>.
                if (changed && state == State.EndingTag && terminaChunk != "" && contenido == terminaChunk && --abiertos == 0)
                {
                    break;
                }

                // The first completed start tag fixes the root name.
                if (terminaChunk == "" & changed && state == State.StartingTag)
                {
                    terminaChunk = contenido;
                    Console.WriteLine("*** INICIO DOC ***");
                }

                // Nested elements named like the root raise the count unless they are
                // self-closing. A start tag completing while nothing is open means the root itself
                // was self-closing, as <a/> or <a x="1"/>, and that element alone is returned.
                if (changed && state == State.StartingTag && contenido == terminaChunk && !chunkString.EndsWith("/>"))
                    abiertos++;
                else if (changed && state == State.StartingTag && abiertos == 0)
                    break;

                state = newState;
            }
            // If the stream ends first, whatever was collected is still parsed. A malformed or
            // incomplete chunk makes LoadXml throw, which is printed and turned into null, as is
            // an empty chunk.
            if (chunkString != "")
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(chunkString);
                    return doc;
                }
                catch ( Exception e)
                {
                    Console.WriteLine("*** Reading error: {0}", e.Message);

                    return null;
                }
            }
            else
                return null;
        }
    }
}
