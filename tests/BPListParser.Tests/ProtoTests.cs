/*
 * Checks the proto and alts flags. With proto on, a data value that decodes as a protobuf message
 * should become a dictionary keyed by field number; data that fails to decode, or any data with
 * proto off, stays byte[]. With alts on, a nested message's bytes are also added as a string.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using BPListParser;
using Xunit;

// proto.plist (Python's plistlib, binary) holds the data values "proto", the message below, and "junk", 13 bytes ff..f3.
// The stand-in ProtobufParser.dll beside the tests is loaded by Class1 itself.
public class ProtoTests
{
    /// <summary>
    /// Outer field 1 is length-delimited (tag 0x0a, length 10) and field 2 is the varint 0x2a,
    /// which is 42. Inside, field 1 holds five bytes of text and field 2 the varint 0x96 0x01,
    /// which is 0x16 + 1 × 128 = 150.
    /// </summary>
    static readonly byte[] Message = { 0x0a, 0x0a, 0x0a, 0x05, 0x68, 0x65, 0x6c, 0x6c, 0x6f, 0x10, 0x96, 0x01, 0x10, 0x2a };

    [Fact]
    public void MessageInDataIsParsedWithAttemptProto()
    {
        Class1 parser = PlistTests.Parse(File.ReadAllBytes("proto.plist"), true);

        Assert.Equal(new Dictionary<string, object>
        {
            { "1", new Dictionary<string, object> { { "1", "hello" }, { "2", 150L } } },
            { "2", 42L },
        }, parser.FindKey("proto", false));
        Assert.Equal("hello", parser.FindKey("proto\\1\\1", true));
    }

    [Fact]
    public void AlternateLookupGivesTheFieldAsAString()
    {
        Class1 parser = PlistTests.Parse(File.ReadAllBytes("proto.plist"), true, true);
        // Skips the outer tag and length byte, taking the ten bytes of the nested message as text.
        string alternate = Encoding.UTF8.GetString(Message, 2, 10);

        Assert.Equal(alternate, parser.FindKey("proto\\1 (alternate)", false));
        // With true, FindKey gives the alternate entry; with false, the same path still gives the
        // dictionary.
        Assert.Equal(alternate, parser.FindKey("proto\\1", true));
        Assert.IsType<Dictionary<string, object>>(parser.FindKey("proto\\1", false));
    }

    [Fact]
    public void DataStaysBytesWithoutAttemptProtoOrWhenNotAMessage()
    {
        Assert.Equal(Message, PlistTests.Parse(File.ReadAllBytes("proto.plist")).FindKey("proto", false));
        Assert.Equal(13, ((byte[])PlistTests.Parse(File.ReadAllBytes("proto.plist"), true).FindKey("junk", false)).Length);
    }

    [Fact]
    public void XmlDataHoldingAMessageParsesWithAttemptProto()
    {
        Class1 parser = PlistTests.Parse(PlistTests.Xml("<plist version=\"1.0\">\n<dict>\n\t<key>proto</key>\n\t<data>CgoKBWhlbGxvEJYBECo=</data>\n</dict>\n</plist>\n"), true);

        Assert.Equal(42L, parser.FindKey("proto\\2", false));
    }
}
