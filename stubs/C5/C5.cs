// Stand-in for the C5 client program (C5W32C), which runs a XAL script against a C5 accounting.
// It reads the script given by -A<script> (-U<user> and -F<accounting name> are taken and not
// used) and understands only what an export script needs:
//   WRITE "<file>"          opens the output file ("\\" in the string stands for "\")
//   PRINT <item>, <item>    writes one comma-separated line; an item is a "string" (written
//                           with its quotes), a whole number or the variable of an enclosing FOR
//   FOR <var> = <a> TO <b>  repeats the lines up to its END
//   LOGOUT (also inside a PROCESS line) ends the script; other lines are ignored.
// The C5XALConnection's Windows path arithmetic gives ".//<absolute path>" for -A and a
// backslash before the output file name on this machine; both shapes are accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace C5
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-A"))
                {
                    script = arg.Substring(2);
                }
            }
            if (script == null)
            {
                Console.Error.WriteLine("Usage: C5W32C -A<script> [-U<user>] -F<accounting name>");
                return 1;
            }
            if (!File.Exists(script) && script.StartsWith("./"))
            {
                script = script.Substring(2);
            }
            string[] lines = File.ReadAllLines(script, Encoding.Default);
            StreamWriter output = null;
            try
            {
                Run(lines, 0, lines.Length, new Dictionary<string, int>(), ref output);
            }
            finally
            {
                if (output != null)
                {
                    output.Close();
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs lines[from..to) and returns false once the script has logged out.
        /// </summary>
        private static bool Run(string[] lines, int from, int to, Dictionary<string, int> vars, ref StreamWriter output)
        {
            for (int i = from; i < to; i++)
            {
                string line = lines[i].Trim();
                Match m;
                if (Regex.IsMatch(line, @"\bLOGOUT\b", RegexOptions.IgnoreCase))
                {
                    return false;
                }
                if ((m = Regex.Match(line, @"^WRITE\s+""(.*)""$", RegexOptions.IgnoreCase)).Success)
                {
                    string file = m.Groups[1].Value.Replace(@"\\", @"\").Replace('\\', Path.DirectorySeparatorChar);
                    output = new StreamWriter(file, false, Encoding.Default);
                }
                else if ((m = Regex.Match(line, @"^PRINT\s+(.*)$", RegexOptions.IgnoreCase)).Success)
                {
                    if (output == null)
                    {
                        throw new InvalidOperationException("PRINT before WRITE in line " + (i + 1));
                    }
                    List<string> items = new List<string>();
                    foreach (Match item in Regex.Matches(m.Groups[1].Value, @"""[^""]*""|[^,\s]+"))
                    {
                        items.Add(item.Value.StartsWith("\"") ? item.Value : Value(item.Value, vars).ToString());
                    }
                    output.WriteLine(string.Join(",", items.ToArray()));
                }
                else if ((m = Regex.Match(line, @"^FOR\s+(\w+)\s*=\s*(\w+)\s+TO\s+(\w+)$", RegexOptions.IgnoreCase)).Success)
                {
                    int end = i + 1;
                    for (int depth = 1; depth > 0; end++)
                    {
                        if (end == to)
                        {
                            throw new InvalidOperationException("FOR without END in line " + (i + 1));
                        }
                        string inner = lines[end].Trim();
                        depth += Regex.IsMatch(inner, @"^FOR\s", RegexOptions.IgnoreCase) ? 1
                            : Regex.IsMatch(inner, @"^END$", RegexOptions.IgnoreCase) ? -1 : 0;
                    }
                    string name = m.Groups[1].Value;
                    for (int n = Value(m.Groups[2].Value, vars), last = Value(m.Groups[3].Value, vars); n <= last; n++)
                    {
                        vars[name] = n;
                        if (!Run(lines, i + 1, end - 1, vars, ref output))
                        {
                            return false;
                        }
                    }
                    vars.Remove(name);
                    i = end - 1;
                }
            }
            return true;
        }

        private static int Value(string item, Dictionary<string, int> vars)
        {
            int value;
            if (vars.TryGetValue(item, out value) || int.TryParse(item, out value))
            {
                return value;
            }
            throw new FormatException("Unknown value: " + item);
        }
    }
}
