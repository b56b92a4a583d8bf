/*
 * Serializes a value of T to XML text. One XmlSerializer per instance writes through a configured
 * XmlWriter into a memory stream, and the stream's bytes are then decoded as UTF-8. Each call
 * chooses whether to drop the XML declaration, indent, and suppress namespace declarations.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>
/// Serializes to XML text in UTF-8 through a memory stream.
/// </summary>
public class MemoryXmlSerializer<T>
{
    private readonly XmlSerializer _serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
        using var stream = new MemoryStream();
        // UTF8Encoding(false) writes no byte-order mark, so the returned text doesn't start with
        // one.
        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = omitXmlDeclaration,
            Indent = indent,
            Encoding = new UTF8Encoding(false)
        };

        // The writer is disposed before the stream is read, which flushes its buffered output into
        // the stream.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            _serializer.Serialize(writer, value, omitNamespaces ? new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }) : null);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
