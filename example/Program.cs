/*
 * Runs the parser as a command-line tool: it reads a file path, an optional key path and two
 * flags, then drives one Class1 instance through the Call helper. ParseBPList has to run first,
 * because ReturnEntireDictionary and FindKey read what it stored. Print then walks the returned
 * tree, two spaces per level.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;

// The host's part: loads BPListParser.dll from its own folder by reflection, as the host program does.
if (args.Length == 0)
{
    Console.WriteLine("usage: FILE [KEY\\PATH] [--proto] [--alts]");
    return;
}
// The path is made absolute before the working directory changes below, so a relative path still
// means the caller's folder.
string file = Path.GetFullPath(args[0]);
// The key path is the first later argument that does not start with "--", so the flags may come
// before or after it.
string keyPath = args.Skip(1).FirstOrDefault(arg => !arg.StartsWith("--"));
bool proto = args.Contains("--proto");
bool alts = args.Contains("--alts");
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
Type type = Assembly.LoadFrom("BPListParser.dll").GetType("BPListParser.Class1");
object parser = Activator.CreateInstance(type);
object Call(string name, params object[] values) => type.GetMethod(name).Invoke(parser, values);

Console.WriteLine(Call("IdentifyParser") + " " + Call("IdentifyParserVersion"));
Call("ParseBPList", null, file, proto, alts);
Print(Call("ReturnEntireDictionary"), 0);
if (keyPath != null)
{
    Console.WriteLine("FindKey " + keyPath + ":");
    Print(Call("FindKey", keyPath, true), 1);
}

static void Print(object value, int depth)
{
    string indent = new string(' ', depth * 2);
    switch (value)
    {
        case null:
            Console.WriteLine(indent + "null");
            break;
        // byte[] must be matched before IList, which arrays also implement; otherwise data would
        // print one byte per line.
        case byte[] bytes:
            Console.WriteLine(indent + "byte[" + bytes.Length + "]");
            break;
        case IDictionary dictionary:
            foreach (DictionaryEntry entry in dictionary)
            {
                Console.WriteLine(indent + entry.Key + ":");
                Print(entry.Value, depth + 1);
            }
            break;
        case IList list:
            for (int i = 0; i < list.Count; i++)
            {
                Console.WriteLine(indent + "[" + i + "]");
                Print(list[i], depth + 1);
            }
            break;
        default:
            Console.WriteLine(indent + value + " (" + value.GetType().Name + ")");
            break;
    }
}
