/*
 * Checks the parser's Class1 against binary plist files copied beside the tests and against XML
 * plists built in memory. It expects typed values from binary input, text for XML numbers and
 * dates, and nested plists inside data values to be parsed again. Each test makes a fresh parser,
 * calls ParseBPList once, then reads the result through ReturnEntireDictionary or through FindKey
 * paths of backslash-joined keys and indices. Damaged or self-referencing binary input is expected
 * to give null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BPListParser;
using Xunit;

// types.plist, many.plist and embedded.plist were written by Python's plistlib (binary format):
// types.plist holds one value of each type, many.plist 300 strings (two-byte references),
// embedded.plist the data values "bin" (a binary plist) and "xml" (an XML plist).
// wide.plist was written by hand with four-byte references: {"k": ["a", "b"]}.
public class PlistTests
{
    internal static Class1 Parse(byte[] bytes, bool proto = false, bool alts = false)
    {
        Class1 parser = new Class1();
        parser.ParseBPList(bytes, null, proto, alts);
        return parser;
    }

    /// <summary>
    /// Only the XML declaration and a newline are prepended, so each test writes just the root
    /// element and its content.
    /// </summary>
    internal static byte[] Xml(string body)
    {
        return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + body);
    }

    [Fact]
    public void BinaryPlistValuesComeBackWithTheirTypes()
    {
        Class1 parser = new Class1();
        parser.ParseBPList(null, "types.plist", false, false);
        Dictionary<object, object> root = (Dictionary<object, object>)parser.ReturnEntireDictionary();

        Assert.Equal("hello, plain ascii text", root["ascii"]);
        Assert.Equal("h\u00e9llo \u2713", root["unicode"]);
        // These values cover one-, two-, four- and eight-byte integers in the binary format, and
        // plistlib stores negatives such as -7 in eight bytes; all of them are expected back as
        // long.
        Assert.Equal(5L, root["small"]);
        Assert.Equal(300L, root["medium"]);
        Assert.Equal(70000L, root["wide"]);
        Assert.Equal(-7L, root["negative"]);
        Assert.Equal(1L << 40, root["large"]);
        Assert.Equal(1.5, root["real"]);
        Assert.Equal(true, root["yes"]);
        Assert.Equal(false, root["no"]);
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), root["date"]);
        Assert.Equal(new byte[] { 1, 2, 3 }, root["data"]);
        // Sixteen elements is more than the 15 that fit in a binary marker's low four bits, so the
        // count is read from a following integer object.
        List<object> list = (List<object>)root["list"];
        Assert.Equal(16, list.Count);
        Assert.Equal(15L, list[15]);
        Assert.Equal("value", ((Dictionary<object, object>)root["nested"])["inner"]);
    }

    [Fact]
    public void WideReferencesReachEveryObject()
    {
        Class1 parser = Parse(File.ReadAllBytes("many.plist"));
        List<object> items = (List<object>)parser.FindKey("items", false);

        Assert.Equal(300, items.Count);
        Assert.Equal("s299", items[299]);
        Assert.Equal("b", Parse(File.ReadAllBytes("wide.plist")).FindKey("k\\1", false));
    }

    [Fact]
    public void PlistInDataIsParsedAgain()
    {
        Class1 parser = Parse(File.ReadAllBytes("embedded.plist"));
        // The data values come back as parsed trees, so the path carries on into them; the XML
        // plist's integer arrives as the string "1".
        Assert.Equal("b", parser.FindKey("bin\\a", false));
        Assert.Equal("1", parser.FindKey("xml\\c", false));

        parser = Parse(Xml("<plist version=\"1.0\">\n<dict>\n\t<key>bin</key>\n\t<data>\n\tYnBsaXN0MDDRAQJRYVFiCAsNAAAAAAAAAQEAAAAA\n\tAAAAAwAAAAAAAAAAAAAAAAAAAA8=\n\t</data>\n</dict>\n</plist>\n"));
        Assert.Equal("b", parser.FindKey("bin\\a", false));
    }

    [Fact]
    public void XmlPlistDictRootKeepsEveryTag()
    {
        Class1 parser = Parse(Xml("<!DOCTYPE plist>\n<plist version=\"1.0\">\n<dict>\n"
            + "\t<key>text</key>\n\t<string>one</string>\n"
            + "\t<key>lines</key>\n\t<string>first\n\nsecond\nthird</string>\n"
            + "\t<key>empty</key>\n\t<string/>\n"
            + "\t<key>int</key>\n\t<integer>-42</integer>\n"
            + "\t<key>real</key>\n\t<real>2.5</real>\n"
            + "\t<key>date</key>\n\t<date>2020-01-02T03:04:05Z</date>\n"
            + "\t<key>yes</key>\n\t<true/>\n\t<key>no</key>\n\t<false/>\n"
            + "\t<key>data</key>\n\t<data>AAEC</data>\n"
            + "\t<key>long</key>\n\t<data>\n\tAAECAwQFBgcI\n\tCQoLDA0ODxA=\n\t</data>\n"
            + "\t<key>nested</key>\n\t<dict>\n\t\t<key>inner</key>\n\t\t<string>value</string>\n\t</dict>\n"
            + "\t<key>list</key>\n\t<array>\n\t\t<string>a\nb</string>\n\t\t<dict>\n\t\t\t<key>x</key>\n\t\t\t<integer>7</integer>\n\t\t</dict>\n\t\t<string/>\n\t</array>\n"
            + "\t<key>last</key>\n\t<string>end</string>\n</dict>\n</plist>\n"));

        // XML plist integers, reals and dates are expected as their text, unlike the binary file's
        // long, double and DateTime; booleans and data still come back as bool and byte[].
        Assert.Equal("one", parser.FindKey("text", false));
        Assert.Equal("first\n\nsecond\nthird", parser.FindKey("lines", false));
        Assert.Equal("", parser.FindKey("empty", false));
        Assert.Equal("-42", parser.FindKey("int", false));
        Assert.Equal("2.5", parser.FindKey("real", false));
        Assert.Equal("2020-01-02T03:04:05Z", parser.FindKey("date", false));
        Assert.Equal(true, parser.FindKey("yes", false));
        Assert.Equal(false, parser.FindKey("no", false));
        Assert.Equal(new byte[] { 0, 1, 2 }, parser.FindKey("data", false));
        Assert.Equal(17, ((byte[])parser.FindKey("long", false)).Length);
        Assert.Equal("value", parser.FindKey("nested\\inner", false));
        // Indices count array elements, so the empty string at index 2 keeps its place, and a
        // dictionary inside the array is entered by key.
        Assert.Equal("a\nb", parser.FindKey("list\\0", false));
        Assert.Equal("7", parser.FindKey("list\\1\\x", false));
        Assert.Equal("", parser.FindKey("list\\2", false));
        Assert.Equal("end", parser.FindKey("last", false));
    }

    [Fact]
    public void XmlPlistArrayAndEmptyDictRoots()
    {
        Class1 parser = Parse(Xml("<plist version=\"1.0\">\n<array>\n\t<string>a</string>\n\t<true/>\n</array>\n</plist>\n"));
        // An array root comes back as List<object> even through ReturnEntireDictionary, and an
        // empty dict comes back as an empty dictionary, not null.
        Assert.Equal(new List<object> { "a", true }, parser.ReturnEntireDictionary());

        parser = Parse(Xml("<plist version=\"1.0\">\n<dict/>\n</plist>\n"));
        Assert.Empty((Dictionary<object, object>)parser.ReturnEntireDictionary());
    }

    [Fact]
    public void FindKeyWalksDictionariesAndListIndices()
    {
        Class1 parser = Parse(File.ReadAllBytes("types.plist"));

        Assert.Equal("found", parser.FindKey("list\\2\\x", true));
        Assert.Null(parser.FindKey("list\\2\\missing", true));
        // A missing key is expected to give null, whether it sits at the end of the path or at its
        // start.
        Assert.Null(parser.FindKey("missing\\x", true));
    }

    [Theory]
    [InlineData(8)]     // offset table starts past the end of the file
    [InlineData(24)]    // more objects than the file can hold
    public void DamagedTrailerGivesNull(int fromEnd)
    {
        byte[] bytes = File.ReadAllBytes("types.plist");
        // A binary plist ends in a 32-byte trailer: six unused bytes, offset size, reference size,
        // then eight-byte object count, top object and offset table offset. Counting from the end,
        // byte 24 is the top byte of the count and byte 8 the top byte of the table offset, so
        // 0x7F makes either one at least 0x7F00000000000000.
        bytes[bytes.Length - fromEnd] = 0x7F;

        Assert.Null(Parse(bytes).ReturnEntireDictionary());
    }

    [Fact]
    public void ObjectThatHoldsItselfStopsAtTheCycle()
    {
        // object 0: array [1]; object 1: array [1]; one-byte offsets and references, offset table at 12
        byte[] bytes = new byte[46];
        Encoding.ASCII.GetBytes("bplist00").CopyTo(bytes, 0);
        new byte[] { 0xA1, 1, 0xA1, 1, 8, 10 }.CopyTo(bytes, 8);
        // The trailer fills bytes 14 to 45: byte 20 sets one-byte offsets, byte 21 one-byte
        // references, byte 29 an object count of 2, the top object stays 0, and byte 45 puts the
        // offset table at 12.
        bytes[20] = 1;
        bytes[21] = 1;
        bytes[29] = 2;
        bytes[45] = 12;

        List<object> root = (List<object>)Parse(bytes).ReturnEntireDictionary();
        // Object 1 refers back to itself, so its inner reference is expected as null: the root is
        // [object 1], and object 1 becomes [null].
        Assert.Equal(new List<object> { null }, root[0]);
    }

    [Fact]
    public void IdentifiesItselfAndGivesItsIcon()
    {
        Class1 parser = new Class1();

        Assert.Equal("BPListParser", parser.IdentifyParser());
        Assert.Equal("5.0.0", parser.IdentifyParserVersion());
        Assert.Equal("Binary Plist Parser is a required DLL", parser.DLLDescription());
        Assert.Equal(File.ReadAllBytes("expand.png"), parser.GetHDIcon());
    }
}
