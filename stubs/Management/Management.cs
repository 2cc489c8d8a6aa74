// Stand-in for WMI's System.Management over CUPS, the print spooler on this machine (Mono's own
// System.Management only throws NotImplementedException). It answers the WQL queries that
// PrintJobMonitor makes on Win32_PrintJob and Win32_Printer from libcups; Delete() cancels a job
// and Put() of WorkOffline = false enables the queue again.
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new(
            @"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '((?:[^'\\]|\\.)*)')?$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString) => _query = queryString;

        /// <summary>
        /// Only SELECT * FROM Win32_PrintJob or Win32_Printer with at most one WHERE property =
        /// 'value' test is understood by this stub; any other query throws, whereas WMI accepts
        /// full WQL.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Wql.Match(_query);
            if (!match.Success) throw new ManagementException("Invalid query");
            var objects = match.Groups[1].Value.ToLowerInvariant() switch
            {
                "win32_printjob" => Cups.Jobs(),
                "win32_printer" => Cups.Printers(),
                _ => throw new ManagementException("Invalid class"),
            };
            if (match.Groups[2].Success)
            {
                var value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
                objects = objects.Where(o => string.Equals(o[match.Groups[2].Value]?.ToString(), value, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            return new ManagementObjectCollection(objects);
        }

        /// <summary>
        /// Does nothing in this stub, whereas WMI's searcher releases its underlying resources.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementObject> _objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object?> Properties = new(StringComparer.OrdinalIgnoreCase);

        public object? this[string propertyName]
        {
            get => Properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
            set => Properties[propertyName] = value;
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string? Printer;
        internal int JobId;

        public void Delete()
        {
            if (Cups.cupsCancelJob(Printer!, JobId) == 0) throw new ManagementException(Cups.LastError());
        }

        /// <summary>
        /// This stub writes nothing back except re-enabling a printer whose WorkOffline is false,
        /// through cupsenable, whereas WMI's Put commits every changed property of the object.
        /// </summary>
        public void Put()
        {
            if (JobId != 0 || this["WorkOffline"] is not false) return;
            using var enable = Process.Start(new ProcessStartInfo("cupsenable", $"\"{Printer}\"") { UseShellExecute = false });
            enable!.WaitForExit();
            if (enable.ExitCode != 0) throw new ManagementException("cupsenable failed");
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    internal static class Cups
    {
        private const string Lib = "libcups.so.2";
        private const int StateHeld = 4, StateProcessing = 5, PrinterStopped = 5, PrinterProcessing = 4;

        [StructLayout(LayoutKind.Sequential)]
        private struct Job
        {
            public int Id;
            public IntPtr Dest, Title, User, Format;
            public int State, Size, Priority;
            public IntPtr CompletedTime, CreationTime, ProcessingTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Dest
        {
            public IntPtr Name, Instance;
            public int IsDefault, NumOptions;
            public IntPtr Options;
        }

        [DllImport(Lib)] private static extern int cupsGetJobs(out IntPtr jobs, string? name, int myjobs, int whichjobs);
        [DllImport(Lib)] private static extern void cupsFreeJobs(int count, IntPtr jobs);
        [DllImport(Lib)] private static extern int cupsGetDests(out IntPtr dests);
        [DllImport(Lib)] private static extern void cupsFreeDests(int count, IntPtr dests);
        [DllImport(Lib)] private static extern IntPtr cupsGetOption(string name, int count, IntPtr options);
        [DllImport(Lib)] internal static extern int cupsCancelJob(string name, int jobId);
        [DllImport(Lib)] private static extern IntPtr cupsLastErrorString();

        internal static string LastError() => Marshal.PtrToStringAnsi(cupsLastErrorString()) ?? "";

        private static IEnumerable<T> Read<T>(IntPtr array, int count) where T : struct =>
            Enumerable.Range(0, count).Select(i => Marshal.PtrToStructure<T>(array + i * Marshal.SizeOf<T>())).ToList();

        internal static List<ManagementObject> Jobs()
        {
            var count = cupsGetJobs(out var array, null, 0, 0);
            if (count < 0) throw new ManagementException(LastError());
            var disabled = Printers().Where(p => (bool)p["WorkOffline"]!).Select(p => (string)p["Name"]!).ToList();
            var jobs = Read<Job>(array, count).Select(job =>
            {
                var printer = Marshal.PtrToStringAnsi(job.Dest) ?? "";
                var obj = new ManagementObject { Printer = printer, JobId = job.Id };
                obj["Name"] = $"{printer}, {job.Id}";
                obj["JobId"] = (uint)job.Id;
                obj["Document"] = Marshal.PtrToStringAnsi(job.Title) ?? "";
                obj["Status"] = "OK";
                obj["JobStatus"] = job.State == StateHeld ? "Paused" : disabled.Contains(printer) ? "Offline" : job.State == StateProcessing ? "Printing" : "";
                return obj;
            }).ToList();
            cupsFreeJobs(count, array);
            return jobs;
        }

        internal static List<ManagementObject> Printers()
        {
            var count = cupsGetDests(out var array);
            var printers = Read<Dest>(array, count).Where(d => d.Instance == IntPtr.Zero).Select(dest =>
            {
                var name = Marshal.PtrToStringAnsi(dest.Name) ?? "";
                var state = Marshal.PtrToStringAnsi(cupsGetOption("printer-state", dest.NumOptions, dest.Options));
                var stopped = state == PrinterStopped.ToString();
                var obj = new ManagementObject { Printer = name };
                obj["Name"] = name;
                obj["Status"] = stopped ? "Degraded" : "OK";
                obj["PrinterStatus"] = (ushort)(stopped ? 7 : state == PrinterProcessing.ToString() ? 4 : 3);
                obj["DetectedErrorState"] = (ushort)(stopped ? 9 : 2);
                obj["WorkOffline"] = stopped;
                return obj;
            }).ToList();
            cupsFreeDests(count, array);
            return printers;
        }
    }
}
