/*
 * Checks XML that is not a plist: a <map> whose entries are named by a name attribute and typed by
 * their element, and any other XML, which is expected to flatten into a list in file order. It
 * also checks that XML plist reals stay text. Input is built with PlistTests.Xml, and results are
 * compared whole or through FindKey paths.
 */
using System.Collections.Generic;
using System.Globalization;
using BPListParser;
using Xunit;

public class XmlTests
{
    [Fact]
    public void SharedPreferencesKeepEveryEntryWithItsType()
    {
        // a <set> in the middle must not swallow the next entry, nor one at the end run past </map>;
        // a float reads the same under a culture whose decimal separator is a comma
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Class1 parser = PlistTests.Parse(PlistTests.Xml("<map>\n"
            + "    <string name=\"user\">alice</string>\n"
            + "    <set name=\"tags\">\n        <string>a</string>\n        <string>b</string>\n    </set>\n"
            + "    <boolean name=\"flag\" value=\"true\" />\n"
            + "    <int name=\"count\" value=\"3\" />\n"
            + "    <long name=\"big\" value=\"9000000000\" />\n"
            + "    <float name=\"ratio\" value=\"0.5\" />\n"
            + "    <set name=\"last\">\n        <string>z</string>\n    </set>\n</map>\n"));
        CultureInfo.CurrentCulture = culture;

        // Element names set the type here: int gives int, long gives long, float gives double and
        // boolean gives bool. Each <set> gives a List<object> of its strings.
        Assert.Equal(new Dictionary<object, object>
        {
            { "user", "alice" },
            { "tags", new List<object> { "a", "b" } },
            { "flag", true },
            { "count", 3 },
            { "big", 9000000000L },
            { "ratio", 0.5 },
            { "last", new List<object> { "z" } },
        }, parser.ReturnEntireDictionary());
    }

    [Fact]
    public void XmlPlistArrayOfRealsGivesBothValues()
    {
        Class1 parser = PlistTests.Parse(PlistTests.Xml("<plist version=\"1.0\">\n<array>\n\t<real>1.5</real>\n\t<real>2.5</real>\n</array>\n</plist>\n"));

        // Both reals in a row are expected, as strings like all XML plist numbers.
        Assert.Equal(new List<object> { "1.5", "2.5" }, parser.ReturnEntireDictionary());
    }

    [Fact]
    public void CustomXmlGivesAttributesAndNestedElementsInFileOrder()
    {
        // the second group's first child has no attributes: the nested call must start on <group>
        Class1 parser = PlistTests.Parse(PlistTests.Xml("<settings version=\"2\">\n"
            + "    <setting id=\"1\" name=\"wifi\" />\n"
            + "    <group>\n        <item key=\"a\" />\n    </group>\n"
            + "    <group>\n        <string>first\nline</string>\n        <float>1.5</float>\n        <item key=\"c\" />\n    </group>\n"
            + "    <setting id=\"2\" name=\"bt\" />\n</settings>\n"));

        // The root's attributes come first. An element with attributes gives a dictionary of them.
        // An element with child elements gives a one-key dictionary from its name to a list of its
        // children, where text-only children such as string and float appear as their text.
        Assert.Equal(new List<object>
        {
            new Dictionary<string, object> { { "version", "2" } },
            new Dictionary<string, object> { { "id", "1" }, { "name", "wifi" } },
            new Dictionary<string, object> { { "group", new List<object> { new Dictionary<string, object> { { "key", "a" } } } } },
            new Dictionary<string, object> { { "group", new List<object> { "first\nline", "1.5", new Dictionary<string, object> { { "key", "c" } } } } },
            new Dictionary<string, object> { { "id", "2" }, { "name", "bt" } },
        }, parser.ReturnEntireDictionary());
    }

    [Fact]
    public void CustomXmlRootWithoutAttributesIsFoundByIndexAndName()
    {
        Class1 parser = PlistTests.Parse(PlistTests.Xml("<settings>\n"
            + "    <setting id=\"1\" name=\"wifi\" value=\"on\" />\n"
            + "    <group>\n        <entry x=\"1\" />\n    </group>\n</settings>\n"));

        // With no root attributes there is no leading entry, so index 0 is the first setting;
        // "1\\group\\0" goes list index, then element name, then child index.
        Assert.Equal("on", parser.FindKey("0\\value", false));
        Assert.Equal(new Dictionary<string, object> { { "x", "1" } }, parser.FindKey("1\\group\\0", false));
    }
}
