using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>XmlSerializer over a memory buffer: the XML as UTF-8 text, led by the byte order mark when asked.</summary>
public class MemoryXmlSerializer<T>
{
    private readonly XmlSerializer _serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool byteOrderMark)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, so its buffered output reaches the
        // stream.
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(byteOrderMark), OmitXmlDeclaration = omitXmlDeclaration, Indent = indent }))
        {
            _serializer.Serialize(writer, value);
        }
        // GetString keeps the byte order mark, so with byteOrderMark set the string starts with
        // U+FEFF.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
