// Stand-in for another program's ProtobufParser.dll, which can't be had here: only the two members that
// BPListParser calls. It decodes the protobuf wire format without a schema, reading through Google.Protobuf.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Google.Protobuf;

namespace ProtobufParser
{
    public class Class1
    {
        Dictionary<string, object> rootDictionary = new Dictionary<string, object>();

        public void ParseProtobuf(byte[] fromBytes, string fromFile, bool alts)
        {
            rootDictionary = Decode(fromBytes ?? File.ReadAllBytes(fromFile), alts) ?? new Dictionary<string, object>();
        }

        public Dictionary<string, object> ReturnEntireDictionary()
        {
            return rootDictionary;
        }

        // The fields of a message keyed by their numbers, or null where the bytes are not a message
        static Dictionary<string, object> Decode(byte[] bytes, bool alts)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>();
            try
            {
                CodedInputStream input = new CodedInputStream(bytes);
                uint tag;
                while ((tag = input.ReadTag()) != 0)
                {
                    string key = WireFormat.GetTagFieldNumber(tag).ToString();
                    switch (WireFormat.GetTagWireType(tag))
                    {
                        case WireFormat.WireType.Varint:
                            Add(fields, key, input.ReadInt64());
                            break;
                        case WireFormat.WireType.Fixed64:
                            Add(fields, key, input.ReadFixed64());
                            break;
                        case WireFormat.WireType.Fixed32:
                            Add(fields, key, input.ReadFixed32());
                            break;
                        case WireFormat.WireType.LengthDelimited:
                            byte[] data = input.ReadBytes().ToByteArray();
                            Dictionary<string, object> message = Decode(data, alts);
                            if (message == null || message.Count == 0)
                            {
                                Add(fields, key, Encoding.UTF8.GetString(data));
                                break;
                            }
                            Add(fields, key, message);
                            if (alts)
                            {
                                Add(fields, key + " (alternate)", Encoding.UTF8.GetString(data));
                            }
                            break;
                        default:
                            return null;
                    }
                }
                return fields;
            }
            catch
            {
                return null;
            }
        }

        static void Add(Dictionary<string, object> fields, string key, object value)
        {
            if (!fields.TryGetValue(key, out object earlier))
            {
                fields.Add(key, value);
            }
            else if (earlier is List<object> values)
            {
                values.Add(value);
            }
            else
            {
                fields[key] = new List<object> { earlier, value };
            }
        }
    }
}
