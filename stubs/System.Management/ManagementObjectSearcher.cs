// Stands in for WMI's Win32_Process off Windows, where Mono does not implement System.Management.
// It holds only what Program.cs calls and answers the one form of query that it sends from /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex CommandLineQuery = new Regex(
            @"^\s*SELECT\s+CommandLine\s+FROM\s+Win32_Process\s+WHERE\s+CommandLine\s+LIKE\s+'([^']*)'\s*$",
            RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// Lists the running processes whose command line, arguments joined by spaces, matches the
        /// query's LIKE pattern: '%' is any run of characters and letter case is ignored.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match query = CommandLineQuery.Match(_query);
            if (!query.Success)
            {
                throw new NotSupportedException($"The WMI stand-in only answers 'SELECT CommandLine FROM Win32_Process WHERE CommandLine LIKE', not: {_query}");
            }

            var pattern = new Regex("^" + Regex.Escape(query.Groups[1].Value).Replace("%", ".*") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var processes = new List<ManagementBaseObject>();
            foreach (string processFolder in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(processFolder), out _))
                {
                    continue;
                }

                string commandLine;
                try
                {
                    commandLine = File.ReadAllText(Path.Combine(processFolder, "cmdline")).TrimEnd('\0').Replace('\0', ' ');
                }
                // The process ended or can't be read while the list is made.
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                if (pattern.IsMatch(commandLine))
                {
                    processes.Add(new ManagementBaseObject(commandLine));
                }
            }

            return new ManagementObjectCollection(processes);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly string _commandLine;

        internal ManagementBaseObject(string commandLine)
        {
            _commandLine = commandLine;
        }

        /// <summary>The only property the stand-in's query selects is CommandLine.</summary>
        public object this[string propertyName]
        {
            get
            {
                if (!string.Equals(propertyName, "CommandLine", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException($"The WMI stand-in has no property '{propertyName}'");
                }

                return _commandLine;
            }
        }
    }
}
