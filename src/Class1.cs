/*
 * Turns a property list, given as bytes or read from a file, into nested .NET objects. Binary
 * "bplist00" input is decoded object by object through its trailer and offset table. XML input is
 * walked line by line. The result is kept in rootDictionary, where ReturnEntireDictionary and
 * FindKey read it. Data blobs found in either format go to embeddedPList, which may parse them
 * again with a fresh instance of this parser or hand them to a separate protobuf parser loaded by
 * reflection. ParseBPList must run first on each input; it resets the per-parse state so one
 * instance can be reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BPListParser
{
    public class Class1
    {
        /// <summary>
        /// Raw input bytes; every binary offset and the whole XML text are read from this array.
        /// </summary>
        byte[] fileContents;
        /// <summary>
        /// The protobuf parser's assembly, type and instance are loaded in embeddedPList and
        /// replaced each time a blob is tried.
        /// </summary>
        Assembly assembly;
        Type type;
        object instance;
        /// <summary>
        /// The XML text split into lines, indexed by the shared cursor lineCount.
        /// </summary>
        string[] xmlLines;
        /// <summary>
        /// Trailer values stored by name, boxed as short for offsetItemSize and objectReferenceSize
        /// and as long for the rest; every read must unbox to exactly that type or it throws.
        /// </summary>
        Dictionary<string,object> bpListObjectDetails = new Dictionary<string,object>();
        /// <summary>
        /// Result of the last parse. ParseBPList sets it to a plain object, and only a recognised
        /// header replaces it with null and then a handler's result, so unrecognised input yields a
        /// bare object rather than null.
        /// </summary>
        object rootDictionary = new object();
        /// <summary>
        /// Byte position of each object, indexed by object number; references inside arrays and
        /// dictionaries are indices into this list.
        /// </summary>
        List<long> offsetTable = new List<long>();
        /// <summary>
        /// Object numbers currently being decoded on the recursion path, used to cut reference
        /// loops.
        /// </summary>
        HashSet<int> activeOffsets = new HashSet<int>();
        /// <summary>
        /// Both flags are passed unchanged to nested plist parsers and to the protobuf parser.
        /// </summary>
        bool attemptProtobuf = false;
        bool showAlternateProto = false;
        /// <summary>
        /// Fixed identification strings and an icon resource, for whatever code loads this parser.
        /// </summary>
        public string IdentifyParser()
        {
            return "BPListParser";
        }
        public string IdentifyParserClass()
        {
            return "HIDDEN";
        }
        public string IdentifyParserVersion()
        {
            return "5.0.0";
        }
        public string DLLDescription()
        {
            return "Binary Plist Parser is a required DLL";
        }
        public object GetHDIcon()
        {
            return Properties.Resources.expand;
        }
        /// <summary>
        /// Bytes take priority over the file path. All per-parse collections are cleared before
        /// reading, and the format is chosen from the first eight bytes read as ASCII.
        /// </summary>
        public void ParseBPList(byte[] fromBytes, string fromFile, bool attemptProto, bool alts)
        {
            rootDictionary = new object();
            attemptProtobuf = attemptProto;
            showAlternateProto = alts;
            bpListObjectDetails.Clear();
            offsetTable.Clear();
            activeOffsets.Clear();
            if (fromBytes != null)
            {
                fileContents = fromBytes;
            }
            else
            {
                fileContents = File.ReadAllBytes(fromFile);
            }
            // Math.Min keeps input shorter than eight bytes from throwing; such a header matches
            // neither format, so nothing is parsed.
            CheckHeader(Encoding.ASCII.GetString(fileContents, 0, Math.Min(8, fileContents.Length)));
        }
        void CheckHeader(string header)
        {
            if (header == "bplist00")
            {
                rootDictionary = null;
                BPListHandler();
            }
            else if (header == "<?xml ve")
            {
                rootDictionary = null;
                lineCount = 1;
                XMLHandler();
            }
        }

        /// <summary>
        /// The rootDictionary is an entire binary plist converted into a structure of .NET objects
        /// </summary>
        /// <returns>the entire binary plist as a structure of dictionaries and lists</returns>
        public object ReturnEntireDictionary()
        {
            return rootDictionary;
        }

        /// <summary>
        /// The path is split on backslashes and each segment is applied to the current node: a list
        /// takes it as an integer index, a Dictionary&lt;object, object&gt; from the binary or XML
        /// parsers matches it as a string key, and a Dictionary&lt;string, object&gt; from the
        /// protobuf parser uses it as an exact key. For example, "items\2\name" reads key items,
        /// then element 2, then key name. A null node partway through, or any exception such as a
        /// bad index or a non-numeric segment, gives null.
        /// </summary>
        public object FindKey(string targetKey, bool prioritizeString)
        {
            try
            {
                string[] splitted = targetKey.Split('\\');
                object node = rootDictionary;
                int counter = 0;
                foreach (string individualKey in splitted)
                {
                    counter++;
                    if (node == null)
                    {
                        return null;
                    }
                    else if (node.GetType() == typeof(List<object>))
                    {
                        node = ((List<object>)node)[int.Parse(individualKey)];
                    }
                    else if (node.GetType() == typeof(Dictionary<object, object>))
                    {
                        node = SearchSubDictionary(individualKey, (Dictionary<object, object>)node);
                    }
                    //This supports splitting user defined keys. The keys cannot exist in BPLists, but in user defined keys they can
                    else if (node.GetType() == typeof(Dictionary<string, object>))
                    {
                        // On the last segment only, and only when prioritizeString is set, a
                        // sibling key with the " (alternate)" suffix is returned in place of the
                        // plain key; for example, "field" returns the value stored under "field
                        // (alternate)".
                        if (splitted.Count() == counter && (((Dictionary<string, object>)node).ContainsKey(individualKey + " (alternate)")) && prioritizeString)
                        {
                            return ((Dictionary<string, object>)node)[individualKey + " (alternate)"];
                        }
                        else
                        {
                            node = SearchProtoDictionary(individualKey, (Dictionary<string, object>)node);
                        }
                    }
                    else if (node.GetType() == typeof(List<object>))
                    {
                        node = SearchSubList(individualKey, (List<object>)node);
                    }
                }
                return node;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Linear scan that casts each key to string. A non-string key, such as a number, throws,
        /// and the catch then returns null for the whole search even if a later key would match.
        /// </summary>
        object SearchSubDictionary(string targetKey, Dictionary<object, object> parentNode)
        {
            try
            {
                foreach (KeyValuePair<object, object> childNode in parentNode)
                {
                    if ((string)childNode.Key == targetKey)
                    {
                        return childNode.Value;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        object SearchProtoDictionary(string targetKey, Dictionary<string, object> parentNode)
        {
            if (parentNode.ContainsKey(targetKey))
            {
                return parentNode[targetKey];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Convert.ToInt32 turns the segment into an index; a non-numeric or out-of-range segment
        /// returns null.
        /// </summary>
        object SearchSubList(string targetKey, List<object> parentNode)
        {
            try 
            {
                return parentNode.ElementAt(Convert.ToInt32(targetKey));
            }
            catch 
            {
                return null;
            }
        }

        /// <summary>
        /// The trailer is the last 32 bytes. Byte 6 is the offset width, byte 7 the reference
        /// width, bytes 8–15 the object count, 16–23 are stored as tableStart, and 24–31 give the
        /// offset table position, all big-endian and reversed for BitConverter on a little-endian
        /// host. Input under 32 bytes throws in the copy, and the empty catch leaves the root null.
        /// </summary>
        void BPListHandler()
        {
            try
            {
                byte[] trailer = new byte[32];
                Array.Copy(fileContents, fileContents.Length - 32, trailer, 0, 32);
                bpListObjectDetails.Add("offsetItemSize", Convert.ToInt16(trailer[6]));
                bpListObjectDetails.Add("objectReferenceSize", Convert.ToInt16(trailer[7]));
                byte[] numberOfObjects = new byte[8];
                Array.Copy(trailer, 8, numberOfObjects, 0, 8);
                bpListObjectDetails.Add("numberOfObjects", BitConverter.ToInt64((numberOfObjects.Reverse()).ToArray(), 0));
                byte[] tableStart = new byte[8];
                Array.Copy(trailer, 16, tableStart, 0, 8);
                bpListObjectDetails.Add("tableStart", BitConverter.ToInt64((tableStart.Reverse()).ToArray(), 0));
                byte[] offsetTableStart = new byte[8];
                Array.Copy(trailer, 24, offsetTableStart, 0, 8);
                bpListObjectDetails.Add("offsetTableStart", BitConverter.ToInt64((offsetTableStart.Reverse()).ToArray(), 0));
                long objectCount = (long)bpListObjectDetails["numberOfObjects"];
                long tableOffset = (long)bpListObjectDetails["offsetTableStart"];
                short itemSize = (short)bpListObjectDetails["offsetItemSize"];
                // The whole offset table must lie inside the file before any entry is read. For
                // example, 10 objects with 2-byte offsets starting at 500 need bytes 500 to 519.
                // Otherwise the root stays null.
                if (itemSize < 1 || !FitsInFile(tableOffset, objectCount) || !FitsInFile(tableOffset, objectCount * itemSize))
                {
                    return;
                }
                // Only 1-, 2- and 4-byte entries are added. Other widths leave the table short, so
                // later lookups fail inside ProcessOffsetTable and yield null. A 4-byte offset
                // above int.MaxValue makes Convert.ToInt32 throw, which ends the parse with a null
                // root.
                for (long i = 0; i < (long)bpListObjectDetails["numberOfObjects"]; i++)
                {
                    byte[] offset = new byte[(short)bpListObjectDetails["offsetItemSize"]];
                    Array.Copy(fileContents, ((long)bpListObjectDetails["offsetTableStart"]) + (offset.Length) * i, offset, 0, offset.Length);
                    Array.Reverse(offset, 0, offset.Length);
                    switch ((short)bpListObjectDetails["offsetItemSize"])
                    {
                        case 1:
                            offsetTable.Add(Convert.ToInt32(offset[0]));
                            break;
                        case 2:
                            offsetTable.Add(Convert.ToInt32(BitConverter.ToUInt16(offset, 0)));
                            break;
                        case 4:
                            offsetTable.Add(Convert.ToInt32(BitConverter.ToUInt32(offset, 0)));
                            break;
                        default:
                            break;
                    }
                }
                // Decoding starts from object number 0, and every other object is reached through
                // references from it.
                rootDictionary = ProcessOffsetTable(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes one object by number, recursing into referenced objects for arrays and
        /// dictionaries. It returns null for types it does not handle, reads that would leave the
        /// file, any exception, or an object already on the current path.
        /// </summary>
        object ProcessOffsetTable(int offsetPosition)
        {
            // Add returns false when the object is already being decoded higher up, so an array
            // that contains itself gets null at the inner reference instead of recursing forever.
            if (!activeOffsets.Add(offsetPosition))
            {
                return null;
            }
            try
            {
                byte headerData = fileContents[offsetTable[offsetPosition]];
                // The marker byte becomes two upper-case hex digits: the first is the type and the
                // second is a length or subtype. For example, 0xD3 gives "D3", a dictionary of 3
                // entries, and 0x08 gives "08", false.
                string headerHex = headerData.ToString("x").PadLeft(2, '0').ToUpper();
                //Check if it is extended integer ilength
                Int64 itemLength = 0;
                int offset = 1;
                char msb = headerHex[0];
                char lsb = headerHex[1];
                int intLSB = int.Parse(lsb.ToString(), System.Globalization.NumberStyles.HexNumber);
                // Type 0 singletons carry no length. For other types a low digit of 0–14 is the
                // length itself.
                if (msb != '0')
                {
                    // A low digit of F means the length follows as an integer object, whose
                    // marker's low digit n gives 2^n big-endian bytes. For example, 5F 10 14:
                    // marker 10 gives 2^0 = 1 byte, the length is 0x14 = 20 characters, and offset
                    // becomes 3, so the text starts 3 bytes after the marker.
                    if (intLSB > 14)
                    {
                        byte[] extendedOBJLength = new byte[1];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + 1, extendedOBJLength, 0, 1);
                        string tempString = extendedOBJLength[0].ToString("x").PadLeft(2, '0').ToUpper();
                        int lengthOfTotalExtension = (int)Char.GetNumericValue(tempString[1]);

                        offset = offset + 1;
                        int lengthOfCalculatedDataExtension = (int)Math.Pow(2, lengthOfTotalExtension);
                        byte[] lengthOfData = new byte[8];
                        // The value bytes are right-aligned in an 8-byte buffer and reversed into
                        // little-endian order. For example, the two bytes 01 00 become the value
                        // 256.
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, lengthOfData, (8 - lengthOfCalculatedDataExtension), lengthOfCalculatedDataExtension);
                        Array.Reverse(lengthOfData);
                        itemLength = BitConverter.ToInt64(lengthOfData, 0);
                        offset = offset + lengthOfCalculatedDataExtension;
                    }
                    else
                    {
                        itemLength = intLSB;
                    }
                }

                switch (headerHex[0])
                {
                    case '0':
                        switch(intLSB)
                        {
                            case 0:                             //NullType
                                return null;
                            case 8:                             //False
                                return false;
                            case 9:                             //True
                                return true;
                            default:
                                return null;
                        }
                    // For integers the low digit is a power of two, not a count: 0x13 means 8
                    // bytes. Shorter values are zero-extended, so only an 8-byte value can come
                    // out negative.
                    case '1': //Int
                        int intPower = Convert.ToInt32(itemLength);
                        int intSize = (int)Math.Pow(2, intPower);
                        byte[] filler = new byte[8];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, filler, (8 - intSize), intSize);
                        Array.Reverse(filler);
                        itemLength = BitConverter.ToInt64(filler, 0);
                        return itemLength;
                    // Low digit 2 means a 4-byte float and 3 means an 8-byte double; any other
                    // width returns null.
                    case '2'://Real
                        if (itemLength == 2)
                        {
                            byte[] floatData = new byte[4];
                            Array.Copy(fileContents, offsetTable[offsetPosition] + offset, floatData, 0, 4);
                            Array.Reverse(floatData);
                            return BitConverter.ToSingle(floatData, 0);
                        }
                        else if (itemLength == 3)
                        {
                            byte[] doubleData = new byte[8];
                            Array.Copy(fileContents, offsetTable[offsetPosition] + offset, doubleData, 0, 8);
                            Array.Reverse(doubleData);
                            return BitConverter.ToDouble(doubleData, 0);
                        }
                        return null;
                    // A big-endian double counting seconds from 2001-01-01. A value beyond
                    // DateTime's range makes AddSeconds throw, and the catch returns DateTime(1,
                    // 1, 1) instead.
                    case '3': //Date
                        byte[] refData = new byte[8];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, refData, 0, 8);
                        Array.Reverse(refData);
                        try
                        {
                            return ((new System.DateTime(2001, 1, 1)).AddSeconds((BitConverter.ToDouble(refData, 0))));
                        }
                        catch
                        {
                            return (new System.DateTime(1, 1, 1));
                        }
                    case '4': //data
                        // The range is checked before allocating, so a corrupted, huge length
                        // returns null without a large allocation.
                        if (!FitsInFile(offsetTable[offsetPosition] + offset, itemLength))
                        {
                            return null;
                        }
                        byte[] cleanData = new byte[itemLength];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, cleanData, 0, itemLength);
                        return embeddedPList(cleanData);
                    // Single-byte text, decoded as UTF-8, which reads plain ASCII unchanged.
                    case '5': //ascii
                        if (!FitsInFile(offsetTable[offsetPosition] + offset, itemLength))
                        {
                            return null;
                        }
                        byte[] asciiChars = new byte[itemLength];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, asciiChars, 0, itemLength);
                        return Encoding.UTF8.GetString(asciiChars);
                    case '6': //Unicode
                        // The length counts UTF-16 code units, so the byte count is doubled. The
                        // first check rejects a negative or out-of-range count and the second
                        // covers the doubled span.
                        if (!FitsInFile(offsetTable[offsetPosition] + offset, itemLength) || !FitsInFile(offsetTable[offsetPosition] + offset, itemLength * 2))
                        {
                            return null;
                        }
                        byte[] unicodeBytes = new byte[itemLength * 2];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, unicodeBytes, 0, itemLength * 2);
                        return Encoding.BigEndianUnicode.GetString(unicodeBytes);
                    // Sized like an integer, but returned as a pair keyed "UID" so callers can
                    // tell it apart from a plain number.
                    case '8':
                        int uidPower = Convert.ToInt32(itemLength);
                        int uidSize = (int)Math.Pow(2, uidPower);
                        byte[] fill = new byte[8];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, fill, (8 - uidSize), uidSize);
                        Array.Reverse(fill);
                        itemLength = BitConverter.ToInt64(fill, 0);
                        return new KeyValuePair<string, long>("UID", itemLength);
                    case 'A': //Array
                        // An array holds itemLength references, each objectReferenceSize bytes
                        // wide and big-endian, stored right after the marker and any extended
                        // length.
                        if (!FitsInFile(offsetTable[offsetPosition] + offset, itemLength) || !FitsInFile(offsetTable[offsetPosition] + offset, itemLength * (short)bpListObjectDetails["objectReferenceSize"]))
                        {
                            return null;
                        }
                        List<object> obsList = new List<object>();
                        byte[] offsetIndex = new byte[itemLength * (short)bpListObjectDetails["objectReferenceSize"]];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, offsetIndex, 0, itemLength * (short)bpListObjectDetails["objectReferenceSize"]);
                        for (int i = 0; i < itemLength; i++)
                        {
                            byte[] convertData = new byte[(short)bpListObjectDetails["objectReferenceSize"]];
                            Array.Copy((offsetIndex), (short)bpListObjectDetails["objectReferenceSize"] * i, convertData, 0, (short)bpListObjectDetails["objectReferenceSize"]);
                            // Reference 0 is stored as null rather than decoded, so object 0 never
                            // appears as an element. ConvertBytesToInt also returns 0 for
                            // unsupported widths, which likewise become null.
                            if (ConvertBytesToInt(convertData) > 0)
                            {
                                obsList.Add(ProcessOffsetTable(ConvertBytesToInt(convertData)));
                            }
                            else //null value
                            {
                                obsList.Add(null);
                            }
                        }
                        return obsList;
                    case 'D': //Dictionary
                        // A dictionary stores all key references first, then all value references.
                        // With 1-byte references and 2 entries the bytes are k0 k1 v0 v1, so entry
                        // i's value is read at i*1 + 1*2.
                        if (!FitsInFile(offsetTable[offsetPosition] + offset, itemLength) || !FitsInFile(offsetTable[offsetPosition] + offset, itemLength * 2 * (short)bpListObjectDetails["objectReferenceSize"]))
                        {
                            return null;
                        }
                        Dictionary<object, object> obsDictionary = new Dictionary<object, object>();
                        byte[] keysAndObjects = new byte[itemLength * 2 * (short)bpListObjectDetails["objectReferenceSize"]];
                        Array.Copy(fileContents, offsetTable[offsetPosition] + offset, keysAndObjects, 0, itemLength * 2 * (short)bpListObjectDetails["objectReferenceSize"]);
                        for (int i = 0; i < itemLength; i++)
                        {
                            byte[] keyOffset = new byte[(short)bpListObjectDetails["objectReferenceSize"]];
                            Array.Copy(keysAndObjects, i * (short)bpListObjectDetails["objectReferenceSize"], keyOffset, 0, (short)bpListObjectDetails["objectReferenceSize"]);
                            int keyIndex = ConvertBytesToInt(keyOffset);

                            byte[] valueOffset = new byte[(short)bpListObjectDetails["objectReferenceSize"]];
                            Array.Copy(keysAndObjects, (i * (short)bpListObjectDetails["objectReferenceSize"]) + ((short)bpListObjectDetails["objectReferenceSize"] * itemLength), valueOffset, 0, (short)bpListObjectDetails["objectReferenceSize"]);
                            int valIndex = ConvertBytesToInt(valueOffset);

                            // A key reference of 0 makes the whole dictionary null, not just that
                            // entry. A duplicate decoded key makes Add throw, and the outer catch
                            // also returns null for this dictionary.
                            if (keyIndex == 0)
                            {
                                return null;
                            }
                            else
                            {
                                obsDictionary.Add(ProcessOffsetTable(keyIndex), ProcessOffsetTable(valIndex));
                            }
                        }
                        return obsDictionary;
                }
            }
            catch { }
            finally
            {
                // The number is removed on every exit, so an object shared by several parents is
                // decoded again under each; only references back into the current chain are cut.
                activeOffsets.Remove(offsetPosition);
            }
            return null;
        }

        /// <summary>
        /// Comparing length with Length minus start avoids the overflow that start plus length
        /// could reach with corrupted 64-bit counts. With Length 100, (90, 10) passes and (90, 11)
        /// fails.
        /// </summary>
        bool FitsInFile(long start, long length)
        {
            return start >= 0 && length >= 0 && start <= fileContents.Length && length <= fileContents.Length - start;
        }

        /// <summary>
        /// Tries to turn a data blob into structure: first as an embedded plist, then optionally as
        /// protobuf, otherwise it returns the bytes unchanged.
        /// </summary>
        object embeddedPList(byte[] originalData)
        {
            //Too easy to repro errors with smaller sizes
            if (originalData.Length < 12)
            {
                return originalData;
            }

            //Look to find a bplist or xml plist in the first 12 bytes, if found, handle them
            string bpList = Encoding.ASCII.GetString(originalData, 0, 12);
            // Searching 12 bytes finds a header starting at any of the first five positions. The
            // nested parse runs on a new instance loaded from the DLL file by reflection, so this
            // instance's offset table, cursor and root are untouched.
            if (bpList.Contains("bplist00") || bpList.Contains("<?xml ve"))
            {
                Assembly plistAssembly = Assembly.LoadFrom("BPListParser.dll");
                Type plistType = plistAssembly.GetType("BPListParser.Class1");
                object plistInstance = Activator.CreateInstance(plistType);
                // A leading zero byte means four prefix bytes are dropped so the header lands at
                // position 0, the only place CheckHeader looks. A header found elsewhere is not
                // matched there, and the nested result is then the bare object that ParseBPList
                // starts with.
                if (originalData[0] == 0)
                {
                    byte[] newData = new byte[originalData.Length - 4];
                    Array.Copy(originalData, 4, newData, 0, newData.Length);
                    originalData = newData;
                }
                plistType.GetMethod("ParseBPList").Invoke(plistInstance, new object[] { originalData, null, attemptProtobuf, showAlternateProto });
                return plistType.GetMethod("ReturnEntireDictionary").Invoke(plistInstance, null);
            }
            //Anything else end up here: 
            else
            {
                // Runs only when attemptProtobuf is set. The result is used only if it is a
                // non-empty Dictionary<string, object>; an exception in the call or the cast falls
                // through to returning the raw bytes.
                if (attemptProtobuf)
                {
                    assembly = Assembly.LoadFrom("ProtobufParser.dll");
                    type = assembly.GetType("ProtobufParser.Class1");
                    instance = Activator.CreateInstance(type);

                    try
                    {
                        type.GetMethod("ParseProtobuf").Invoke(instance, new object[] { originalData, null, showAlternateProto });
                        Dictionary<string, object> protoBufData = (Dictionary<string, object>)type.GetMethod("ReturnEntireDictionary").Invoke(instance, null);
                        if (protoBufData.Count > 0)
                        {
                            return protoBufData;
                        }
                    }
                    catch 
                    {
                    }
                }
            }

            //Nothing worked, so just return the bytes as-is
            return originalData;
        }
        
        /// <summary>
        /// Reads a big-endian reference of 1, 2 or 4 bytes. Other widths return 0, which the array
        /// and dictionary code treat as a null reference. A 4-byte value above int.MaxValue throws
        /// in Convert.ToInt32.
        /// </summary>
        int ConvertBytesToInt(byte[] bytes)
        {
            switch (bytes.Length)
            {
                case 1:
                    return bytes[0];
                case 2:
                    return Convert.ToInt32(BitConverter.ToUInt16((bytes.Reverse()).ToArray(), 0));
                case 4:
                    return Convert.ToInt32(BitConverter.ToUInt32((bytes.Reverse()).ToArray(), 0));
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Shared index into xmlLines that every XML routine reads and advances. A container
        /// routine returns with it on its own closing line, and the caller then steps past that
        /// line.
        /// </summary>
        int lineCount = 1;

        /// <summary>
        /// Entered with the cursor on the &lt;dict&gt; line; it steps past it, then reads a key
        /// line and a value line in turn. Each &lt;key&gt; must sit alone on one line with its
        /// value starting on the next. Integer, real and date values are kept as text.
        /// </summary>
        Dictionary<object, object> CreateXMLDictionary(string openingTag, int tabs)
        {
            int expectedTabs = tabs + 1;
            lineCount++;
            Dictionary<object, object> tempDictionary = new Dictionary<object, object>();
            bool keepGoing = true;
            do
            {
                string tempLine = xmlLines[lineCount].TrimStart('\t').Trim();
                if (tempLine.StartsWith("</dict"))
                {
                    return tempDictionary;
                }
                // Strips "<key>" (5 characters) and "</key>" (6): "<key>Name</key>" has length 15,
                // so Substring(5, 4) gives "Name". A key line in any other form makes Substring
                // throw.
                string keyString = tempLine.Substring(5, tempLine.Length - 11);
                lineCount++;
                tempLine = xmlLines[lineCount].TrimStart('\t').Trim();
                // The tag is the text up to the first '>', so "<string>abc</string>" gives
                // "<string>" and self-closing tags such as "<true/>" match whole.
                string tempTag = tempLine.Substring(0, tempLine.IndexOf('>') + 1);
                switch (tempTag)
                {
                    case "<dict>":
                        tempDictionary.Add(keyString, CreateXMLDictionary(xmlLines[lineCount], expectedTabs));
                        lineCount++;
                        break;
                    case "<dict/>":
                        tempDictionary.Add(keyString, null);
                        lineCount++;
                        break;
                    case "<array>":
                        tempDictionary.Add(keyString, CreateXMLArray(expectedTabs));
                        lineCount++;
                        break;
                    case "<array/>":
                        tempDictionary.Add(keyString, null);
                        lineCount++;
                        break;
                    case "<string>":
                        tempDictionary.Add(keyString, CreateXMLString(tempLine));
                        lineCount++;
                        break;
                    case "<string/>":
                        tempDictionary.Add(keyString, "");
                        lineCount++;
                        break;
                    case "<integer>":
                        // "<integer>" is 9 characters and "</integer>" is 10:
                        // "<integer>42</integer>" has length 21, so Substring(9, 2) gives "42".
                        tempDictionary.Add(keyString, tempLine.Substring(9, tempLine.Length - 19));
                        lineCount++;
                        break;
                    case "<real>":
                        // "<real>" is 6 characters and "</real>" 7, 13 in all; the date branch
                        // strips the same widths.
                        tempDictionary.Add(keyString, tempLine.Substring(6, tempLine.Length - 13));
                        lineCount++;
                        break;
                    case "<date>":
                        tempDictionary.Add(keyString, tempLine.Substring(6, tempLine.Length - 13));
                        lineCount++;
                        break;
                    case "<data>":
                        tempDictionary.Add(keyString, CreateXMLData());
                        lineCount++;
                        break;
                    case "<true/>":
                        tempDictionary.Add(keyString, true);
                        lineCount++;
                        break;
                    case "<false/>":
                        tempDictionary.Add(keyString, false);
                        lineCount++;
                        break;
                    // An unrecognised value tag is still stored, as false, so the key is kept and
                    // the next line is read as the next key.
                    default:
                        tempDictionary.Add(keyString, false);
                        lineCount++;
                        break;
                }
            } while (keepGoing);
            return tempDictionary;
        }

        // Process <map> tag.  There can be 1 or more nested, these define a data structure
        Dictionary<object, object> CreateXMLMap(string openingTag, int tabs)
        {
            // Walks one line per child until "</map>", matched without regard to case. Each child
            // carries its key in a name attribute and is either self-closing with a value
            // attribute or wraps its value in text or nested lines.
            lineCount++;
            Dictionary<object, object> tempDictionary = new Dictionary<object, object>();
            bool keepGoing = true;
            do
            {
                string tempLine = xmlLines[lineCount].TrimStart('\t').Trim();
                if (tempLine.ToLower() == "</map>")
                {
                    return tempDictionary;
                }

                // if it is a simple tag e.g. <int name="XXXX" value="1234" />
                if (tempLine.EndsWith(" />"))
                { 
                    // get the tag 
                    string tempTag = tempLine.Substring(1, tempLine.IndexOf(' ')).Trim();  // int
                    // get the name
                    int tempStart = tempLine.IndexOf(" name=\"") + 7;
                    // The +7 skips the text ` name="`. For `<int name="count" value="3" />` the
                    // tag is "int", because Substring keeps the space and Trim removes it, the key
                    // is "count" and the value text is "3".
                    int tempLength = tempLine.IndexOf('"', tempStart) - tempStart;
                    string key = tempLine.Substring(tempStart, tempLength);  // XXX

                    // get the value
                    tempStart = tempLine.IndexOf(" value=\"") + 8;
                    tempLength = tempLine.IndexOf('"', tempStart) - tempStart;
                    string value = tempLine.Substring(tempStart, tempLength);  // 1234
                                                                               // assign a type to the value
                    switch (tempTag)
                    {
                        // int and long are parsed with the current culture, float with the
                        // invariant culture. A malformed number throws out of the parse.
                        case "int":     //assume an integer
                            tempDictionary.Add(key, Int32.Parse(value));
                            lineCount++;
                            break;
                        case "boolean":     //assume boolean
                            if (value == "true")
                            {
                                tempDictionary.Add(key, true);
                            }
                            else
                            {
                                tempDictionary.Add(key, false);
                            }
                            lineCount++;
                            break;
                        case "float":     //assume floating point
                            tempDictionary.Add(key, Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                            lineCount++;
                            break;
                        case "long":     //assume a long value
                            tempDictionary.Add(key, long.Parse(value));
                            lineCount++;
                            break;
                        // Unrecognised self-closing tags are skipped without adding a key.
                        default:
                            lineCount++;
                            break;
                    }
                }
                // if it is a complex tag e.g. <string name="XXXX">YYYY</string>
                else
                {
                    // get the tag 
                    string tempTag = tempLine.Substring(1, tempLine.IndexOf(' ')).TrimEnd();  // int
                   
                    // get the name
                    int tempStart = tempLine.IndexOf(" name=\"") + 7;
                    int tempLength = tempLine.IndexOf('"', tempStart) - tempStart;
                    string key = tempLine.Substring(tempStart, tempLength);  // XXX

                    // assign value
                    switch (tempTag)
                    {    
                        // The value is the text between the first '>' and the next "</" on the
                        // same line, so a string must fit on one line.
                        case "string":     //string
                            //value will be YYYY in <string name="XXXX">YYYY</string>
                            tempStart = tempLine.IndexOf(">") + 1;
                            tempLength = tempLine.IndexOf("</", tempStart) - tempStart;
                            string value = tempLine.Substring(tempStart, tempLength);

                            tempDictionary.Add(key, value);
                            break;

                        // Raw lines are gathered until the one containing "</set>". The cursor is
                        // left on that line, and the shared step below moves past it.
                        case "set":     //set
                            //valueString will contain the lines of all child tags of <set>
                            List<string> valueString = new List<string>();
                            lineCount++;
                            while (!xmlLines[lineCount].Contains("</set>"))
                            {
                            valueString.Add(xmlLines[lineCount]);
                            lineCount++;
                            }

                            tempDictionary.Add(key, HandleXMLSet(valueString));
                            break;

                    }
                    // The one step after either complex branch; a complex tag other than string or
                    // set is skipped as a single line.
                    lineCount++;
                }
            } while(keepGoing);
            return tempDictionary;
        }
    
    // this routine handles the <set> tag
    List<object> HandleXMLSet(List<string> temp)
    {
        // Each line yields the text between its first '>' and the following "</":
        // "<string>a</string>" gives "a". Values stay strings, and a line without a closing tag
        // makes Substring throw.
        List<object> setList = new List<object>();
            // Process set into setList
        foreach (string s in temp)
        {
            int tempStart = s.IndexOf(">") + 1;
            int tempLength = s.IndexOf("</", tempStart) - tempStart;
            string value = s.Substring(tempStart, tempLength);
            setList.Add(value);
        }
        return setList;
    }
        /// <summary>
        /// Entered with the cursor on the &lt;data&gt; line and left on the line holding
        /// "&lt;/data&gt;". The decoded Base64 goes through embeddedPList, so an embedded plist or
        /// protobuf comes back as structure.
        /// </summary>
        object CreateXMLData()
        {
            StringBuilder tString = new StringBuilder();
            if (xmlLines[lineCount].EndsWith("</data>"))
            {
                //the entire base64 data is on a single line
                string tempBase64 = xmlLines[lineCount].Substring(xmlLines[lineCount].IndexOf(">") + 1);
                // Single-line form: the text after the first '>' minus the 7 characters of
                // "</data>".
                tString.Append(tempBase64.Substring(0, tempBase64.Length - 7));
            }
            else
            {
                lineCount++;
                // With lines "<data>", "AAAA", "</data>", the first pass appends "AAAA" and moves
                // onto "</data>", which ends the loop. With "<data>", "</data>", the first pass
                // appends "</data>" and breaks, which the check below turns into an empty string.
                do
                {
                    string temp = xmlLines[lineCount].TrimStart('\t');
                    tString.Append(temp);
                    if (temp == "</data>")
                    {
                        break;
                    }
                    lineCount++;
                } while (xmlLines[lineCount].TrimStart('\t') != "</data>");
                //Empty data tag
                if (tString.ToString() == "</data>")
                {
                    return "";
                }
            }
            byte[] convertedBase64 = Convert.FromBase64String(tString.ToString());
            return embeddedPList(convertedBase64);
        }

        //A <string> may span several lines; its line breaks are kept
        string CreateXMLString(string tempLine)
        {
            // Drops the 8 characters of "<string>" and joins following lines with "\n" until the
            // text ends with "</string>", then drops those 9 characters. "<string>a" followed by
            // "b</string>" gives "a\nb". The cursor is left on the last line, and continuation
            // lines keep their indentation.
            string tempString = tempLine.Substring(8);
            while (!tempString.EndsWith("</string>"))
            {
                lineCount++;
                tempString += "\n" + xmlLines[lineCount];
            }
            return tempString.Substring(0, tempString.Length - 9);
        }

        /// <summary>
        /// Like the dictionary walker, but it returns at any line starting "&lt;/". Unrecognised
        /// tags, "&lt;array/&gt;" among them, are skipped without adding an element, while
        /// "&lt;dict/&gt;" adds null.
        /// </summary>
        List<object> CreateXMLArray(int tabs)
        {
            int expectedTabs = tabs + 1;
            lineCount++;
            List<object> tempArray = new List<object>();
            bool keepGoing = true;
            do
            {
                string tempLine = xmlLines[lineCount].TrimStart('\t').Trim();
                if (tempLine.StartsWith("</"))
                {
                    return tempArray;
                }
                string tempTag = tempLine.Substring(0, tempLine.IndexOf('>') + 1);
                switch (tempTag.Trim())
                {
                    case "<dict>":
                        tempArray.Add(CreateXMLDictionary(xmlLines[lineCount], expectedTabs));
                        lineCount++;
                        break;
                    case "<dict/>":
                        tempArray.Add(null);
                        lineCount++;
                        break;
                    case "<array>":
                        tempArray.Add(CreateXMLArray(expectedTabs));
                        lineCount++;
                        break;
                    case "<string>":
                        tempArray.Add(CreateXMLString(tempLine));
                        lineCount++;
                        break;
                    case "<string/>":
                        tempArray.Add("");
                        lineCount++;
                        break;
                    case "<real>":
                        tempArray.Add(tempLine.Substring(6, tempLine.Length - 13));
                        lineCount++;
                        break;
                    case "<integer>":
                        tempArray.Add(tempLine.Substring(9, tempLine.Length - 19));
                        lineCount++;
                        break;
                    case "<date>":
                        tempArray.Add(tempLine.Substring(6, tempLine.Length - 13));
                        lineCount++;
                        break;
                    case "<data>":
                        tempArray.Add(CreateXMLData());
                        lineCount++;
                        break;
                    case "<true/>":
                        tempArray.Add(true);
                        lineCount++;
                        break;
                    case "<false/>":
                        tempArray.Add(false);
                        lineCount++;
                        break;
                    default:
                        lineCount++;
                        break;
                }
            } while (keepGoing);
            return tempArray;
        }

        void XMLHandler()
        {
            // CRLF is normalised so splitting on '\n' leaves no trailing carriage returns.
            xmlLines = Encoding.UTF8.GetString(fileContents).Replace("\r\n", "\n").Split('\n');
            //find plist start
            do
            {
                // The cursor moves forward at least once and keeps going past lines starting
                // "<plist". With "<?xml…?>", "<!DOCTYPE…>", "<plist…>", "<dict>", it goes from 1
                // to 2, sees "<plist" there, moves to 3 and stops on "<dict>".
                lineCount++;
            } while (xmlLines[lineCount].StartsWith("<plist"));
            if (!xmlLines[lineCount - 1].StartsWith("<plist"))
            {
                lineCount--;
            }
            // The root tag runs from the first '<' to the end of the line, so an exact match needs
            // nothing after the tag.
            string tempTag = xmlLines[lineCount].Substring(xmlLines[lineCount].IndexOf('<'));
            if (tempTag == "<array>")  //must be a array
            {
                rootDictionary = CreateXMLArray(0);
            }
            else if (tempTag == "<dict>") //start at <dict>
            {
                rootDictionary = CreateXMLDictionary("<dict>", 0);
            }
            else if (tempTag == "<dict/>")
            {
                rootDictionary = new Dictionary<object, object>();
            }
            // handle <map> tag
            else if (tempTag == "<map>")
            {
                rootDictionary = CreateXMLMap("<map>", 0);
            }
            else
            {
                // Any other root element is parsed as a custom element named by the text up to the
                // first space or '>': both `<config a="1">` and "<config>" give "config".
                var indexTag = tempTag.IndexOf('>');
                var indexSpace = tempTag.IndexOf(' ');
                var tagIndex = indexTag;
                if (indexSpace > -1 && indexSpace < indexTag)
                {
                    tagIndex = indexSpace;
                }
                var customType = tempTag.Substring(1, tagIndex - 1);
                rootDictionary = CreateCustomXMLArray(customType,0);
            }
        }
        /// <summary>
        /// Starts on the element's own opening line, unlike the other walkers. Attributes on that
        /// line become a dictionary stored as the list's first element. Children are read as in
        /// CreateXMLArray until the first line starting "&lt;/".
        /// </summary>
        List<object> CreateCustomXMLArray(string customType, int tabs)
        {
            List<object> tempArray = new List<object>();
            
            string tempLine = xmlLines[lineCount].Trim();
            // The text after '<' and the name decides whether attributes follow. For `<config
            // a="1">` the rest is ` a="1">`; the leading space is dropped and the parsed
            // attributes are {a: "1"}.
            string rest = tempLine.Substring(1 + customType.Length);
            if (!rest.StartsWith(">"))
            {
                rest = rest.Substring(1);
                tempArray.Add(GetAttributesFromString(rest));
            }
            lineCount++;

            int expectedTabs = tabs + 1;
            bool keepGoing = true;
            do
            {
                tempLine = xmlLines[lineCount].TrimStart('\t').Trim();
                if (tempLine.StartsWith("</"))
                {
                    return tempArray;
                }
                string tempTag = tempLine.Substring(0, tempLine.IndexOf('>') + 1);
                
                switch (tempTag.Trim())
                {
                    case "<dict>":
                        tempArray.Add(CreateXMLDictionary(xmlLines[lineCount], expectedTabs));
                        lineCount++;
                        break;
                    case "<dict/>":
                        tempArray.Add(null);
                        lineCount++;
                        break;
                    case "<array>":
                        tempArray.Add(CreateXMLArray(expectedTabs));
                        lineCount++;
                        break;
                    case "<string>":
                        tempArray.Add(CreateXMLString(tempLine));
                        lineCount++;
                        break;
                    case "<float>":
                        // "<float>" is 7 characters and "</float>" 8, 15 in all; the text is kept
                        // as a string.
                        tempArray.Add(tempLine.Substring(7, tempLine.Length - 15));
                        lineCount++;
                        break;
                    case "<integer>":
                        tempArray.Add(tempLine.Substring(9, tempLine.Length - 19));
                        lineCount++;
                        break;
                    case "<date>":
                        tempArray.Add(tempLine.Substring(6, tempLine.Length - 13));
                        lineCount++;
                        break;
                    case "<data>":
                        tempArray.Add(CreateXMLData());
                        lineCount++;
                        break;
                    case "<true/>":
                        tempArray.Add(true);
                        lineCount++;
                        break;
                    case "<false/>":
                        tempArray.Add(false);
                        lineCount++;
                        break;
                    default:
                        // An unknown child with attributes is stored as its attribute dictionary,
                        // and only its own line is consumed. Without attributes it is parsed as a
                        // nested custom element, starting on its own line, and stored as a
                        // one-entry dictionary from its name to its child list. The recursion
                        // returns on its closing line, and the increment below steps past that
                        // line.
                        var indexTag = tempLine.IndexOf('>');
                        var indexSpace = tempLine.IndexOf(' ');
                        var tagIndex = indexTag;
                        if (indexSpace > -1 && indexSpace < indexTag)
                        {
                            tagIndex = indexSpace;
                        }
                        var childType = tempLine.Substring(1, tagIndex - 1);
                        var childRest = tempLine.Substring(1 + childType.Length);
                        if (!childRest.StartsWith(">"))
                        {
                            childRest = childRest.Substring(1);
                            tempArray.Add(GetAttributesFromString(childRest));
                        }
                        else
                        {
                            Dictionary<string, object> customObject = new Dictionary<string, object>();
                            customObject.Add(childType, CreateCustomXMLArray(childType, tabs));
                            tempArray.Add(customObject);
                        }
                        lineCount++;
                        break;
                }
            } while (keepGoing);
            return tempArray;
        }
        /// <summary>
        /// Walks name="value" pairs. The name runs up to '='; skipping 2 passes `="`, the value
        /// runs to the next quote, skipping 1 passes that quote, and the loop's increment skips the
        /// separating space.
        /// </summary>
        Dictionary<string, object> GetAttributesFromString(string xmlString)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>();
            try
            {
                // For `a="1" b="2">` the index goes 0, then 3 for value "1", then 5, then 6 for
                // name "b", then 9 for value "2", then 11, and the loop ends at 12. For `a="1" />`
                // the index reaches '/' with no '=' after it, so Substring gets a negative length
                // and throws.
                for (int index = 0; index < xmlString.Length; index++)
                {
                    string name = xmlString.Substring(index, xmlString.IndexOf('=', index) - index);
                    index = index + name.Length + 2;
                    string value = xmlString.Substring(index, xmlString.IndexOf('"', index) - index);
                    index = index + value.Length + 1;
                    attributes.Add(name, value);
                }
            }
            catch
            {
            }
            // Pairs parsed before an exception are kept, so trailing text such as " />" ends the
            // walk without losing earlier attributes.
            return attributes;
        }
    }
}
