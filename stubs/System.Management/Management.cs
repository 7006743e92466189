// Stand-in for WMI (System.Management) on Linux, where Mono's ManagementObjectSearcher throws
// NotImplementedException. It answers the one kind of query Tandem sends,
//   SELECT ... FROM Win32_Process [WHERE Name = '...']
// from /proc, fresh on every Get(). A Windows program run by Mono is named by the first argument
// of its command line that ends in ".exe"; its ExecutablePath is written with backslashes, as
// Windows writes a path, below the root "/" that stands for the drive (Mono starts such a path).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WMI query that this searcher does not recognise throws NotSupportedException in this stub.
    /// On Windows, System.Management answers any valid WQL query.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Query = new Regex(
            @"\bFROM\s+Win32_Process(?:\s+WHERE\s+Name\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);

        readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            Match m = Query.Match(query);
            if (!m.Success) throw new NotSupportedException("Only Win32_Process can be queried here: " + query);
            string name = m.Groups[1].Success ? m.Groups[1].Value : null;

            List<ManagementBaseObject> found = new List<ManagementBaseObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                ManagementBaseObject process;
                try { process = Read(pid); }
                catch (IOException) { continue; }        // ended while it was read
                catch (UnauthorizedAccessException) { continue; }
                if (process == null) continue;
                if (name == null || string.Equals((string)process["Name"], name, StringComparison.OrdinalIgnoreCase))
                    found.Add(process);
            }
            return new ManagementObjectCollection(found);
        }

        static ManagementBaseObject Read(int pid)
        {
            string proc = "/proc/" + pid;
            string[] args = File.ReadAllText(proc + "/cmdline").TrimEnd('\0').Split('\0');
            if (args.Length == 0 || args[0] == "") return null;    // a kernel thread
            string stat = File.ReadAllText(proc + "/stat");
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');

            int program = Array.FindIndex(args, a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            string path = program < 0 ? args[0] : args[program].Replace('\\', '/');
            if (program >= 0 && !path.StartsWith("/")) path = Path.Combine(ReadLink(proc + "/cwd"), path);
            if (program < 0) program = 0;

            string windowsPath = "/" + path.Substring(1).Replace('/', '\\');
            StringBuilder command = new StringBuilder("\"" + windowsPath + "\"");
            for (int i = program + 1; i < args.Length; i++)
            {
                string arg = args[i];
                int equals = arg.IndexOf('=');
                if (arg.IndexOf(' ') >= 0)
                    arg = equals >= 0 && equals < arg.IndexOf(' ')
                        ? arg.Substring(0, equals + 1) + "\"" + arg.Substring(equals + 1) + "\""
                        : "\"" + arg + "\"";
                command.Append(' ').Append(arg);
            }

            Dictionary<string, object> properties = new Dictionary<string, object>();
            // This stub fills only these five properties. Reading any other Win32_Process
            // property, which WMI on Windows would supply, fails at the indexer.
            properties["ProcessId"] = (uint)pid;
            properties["ParentProcessId"] = uint.Parse(fields[1]);
            properties["Name"] = path.Substring(path.LastIndexOf('/') + 1);
            properties["ExecutablePath"] = windowsPath;
            properties["CommandLine"] = command.ToString();
            return new ManagementBaseObject(properties);
        }

        [Runtime.InteropServices.DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        static string ReadLink(string link)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(link, buffer, buffer.Length);
            if (length < 0) throw new IOException("Cannot read " + link);
            return Encoding.UTF8.GetString(buffer, 0, length);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // In this stub, a property name that is not in the dictionary throws
            // KeyNotFoundException. System.Management throws ManagementException instead.
            get { return properties[propertyName]; }
        }

        public void Dispose() { }
    }
}
