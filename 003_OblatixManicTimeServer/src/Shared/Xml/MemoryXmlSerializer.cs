using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>XmlSerializer over a memory buffer: the XML as UTF-8 text.</summary>
public class MemoryXmlSerializer<T>
{
    private readonly XmlSerializer _serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = omitXmlDeclaration, Indent = indent }))
        {
            if (omitNamespaces)
                _serializer.Serialize(writer, value, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            else
                _serializer.Serialize(writer, value);
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
