/*
 * Watches and controls Windows print jobs and printers through WMI queries on Win32_PrintJob and
 * Win32_Printer. Jobs are matched by exact document name and, optionally, by a printer name taken
 * from each job's Name. FindJobs and DeleteJobs share that matching. WaitForPrintCompletionAsync
 * polls FindJobs until the document's jobs are gone, a job reports a blocking state, or the
 * timeout passes, and it deletes the remaining jobs in the last two cases. IsPrinterOnline feeds
 * GetStatusLabel, and WMI failures are swallowed, so callers get empty lists, no action, or a
 * not-online result rather than exceptions.
 */
using System.Management;

namespace Velnevo.Windows;

public static class PrintJobMonitor
{
    public record PrintJobInfo(int JobId, string? PrinterName, string? Document, string? Status, string? JobStatus);

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, because in the other order the backslash
    /// added for a quote would itself be doubled. For example, a\b'c becomes a\\b\'c, ready to sit
    /// inside the single-quoted WQL literal.
    /// </summary>
    private static string EscapeWql(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    public static List<PrintJobInfo> FindJobs(string? printerName, string documentName)
    {
        var jobs = new List<PrintJobInfo>();

        try
        {
            var escaped = EscapeWql(documentName);
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_PrintJob WHERE Document = '{escaped}'");

            foreach (var obj in searcher.Get())
            {
                var jobName = obj["Name"]?.ToString() ?? "";
                // The printer is everything before the last comma of Name, trimmed, so "Front
                // Desk, 42" gives "Front Desk" and a printer name containing commas stays whole. A
                // Name without a comma gives an empty printer, which only matches when no
                // printerName filter is given.
                var jobPrinter = jobName.Contains(',') ? jobName[..jobName.LastIndexOf(',')].Trim() : "";

                // A missing JobId converts to 0 instead of throwing.
                var jobId = Convert.ToInt32(obj["JobId"]);
                var status = obj["Status"]?.ToString() ?? "";
                // The blocker check reads JobStatus, not Status.
                var jobStatus = obj["JobStatus"]?.ToString() ?? "";

                // A null or empty printerName keeps the document's jobs on every printer.
                // Otherwise the printer must match, ignoring case.
                if (!string.IsNullOrEmpty(printerName) &&
                    !string.Equals(jobPrinter, printerName, StringComparison.OrdinalIgnoreCase))
                {
                    obj.Dispose();
                    continue;
                }

                // Document is filled from the requested name, not read from the job.
                jobs.Add(new PrintJobInfo(jobId, jobPrinter, documentName, status, jobStatus));
                obj.Dispose();
            }
        }
        catch (Exception)
        {
            // WMI not available or permission denied — ignore
        }

        // If enumeration fails part-way, the jobs collected so far are still returned. A failure
        // before the first result returns an empty list.
        return jobs;
    }

    public static async Task<(bool Success, string? Warning)> WaitForPrintCompletionAsync(
        string? printerName,
        string documentName,
        TimeSpan pollInterval,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var started = DateTime.Now;

        while (DateTime.Now - started < timeout)
        {
            // The delay runs before each check, so the first poll comes after one pollInterval. A
            // cancellation throws out of the delay and leaves the jobs in place.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);

            var jobs = FindJobs(printerName, documentName);
            // No matching jobs counts as completion. FindJobs also returns an empty list when WMI
            // fails, so that case reports success too.
            if (jobs.Count == 0)
                return (true, null);

            // Any of the four words anywhere in JobStatus counts, ignoring case.
            var blocker = jobs.FirstOrDefault(j =>
                j.JobStatus?.Contains("Paused", StringComparison.OrdinalIgnoreCase) == true ||
                j.JobStatus?.Contains("Offline", StringComparison.OrdinalIgnoreCase) == true ||
                j.JobStatus?.Contains("PaperOut", StringComparison.OrdinalIgnoreCase) == true ||
                j.JobStatus?.Contains("UserIntervention", StringComparison.OrdinalIgnoreCase) == true);

            if (blocker is not null)
            {
                // Every matching job for the document is deleted before failure is reported, not
                // just the blocking one.
                DeleteJobs(printerName, documentName);
                return (false, $"Printer/job error: {blocker.JobStatus ?? blocker.Status}");
            }
        }

        // This is reached once the elapsed time reaches timeout, and the leftover jobs are
        // cancelled on a best-effort basis.
        DeleteJobs(printerName, documentName);
        return (false, "Print did not complete within the timeout");
    }

    public static void DeleteJobs(string? printerName, string documentName)
    {
        try
        {
            var escaped = EscapeWql(documentName);
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_PrintJob WHERE Document = '{escaped}'");

            foreach (ManagementObject obj in searcher.Get())
            {
                var jobName = obj["Name"]?.ToString() ?? "";
                var jobPrinter = jobName.Contains(',') ? jobName[..jobName.LastIndexOf(',')].Trim() : "";

                // As in FindJobs, a null or empty printerName matches the document's jobs on every
                // printer.
                if (string.IsNullOrEmpty(printerName) ||
                    string.Equals(jobPrinter, printerName, StringComparison.OrdinalIgnoreCase))
                {
                    // Each delete failure is swallowed on its own, so the remaining jobs are still
                    // tried.
                    try { obj.Delete(); } catch (Exception) { }
                }
                obj.Dispose();
            }
        }
        catch (Exception)
        {
            // Ignore errors — best effort cancel
        }
    }

    public static void ClearWorkOffline(string printerName)
    {
        try
        {
            var escaped = EscapeWql(printerName);
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_Printer WHERE Name = '{escaped}'");

            foreach (ManagementObject obj in searcher.Get())
            {
                // Only a boxed true triggers a write, while null or any other type leaves the
                // printer untouched. Put commits the changed property to WMI.
                var workOffline = obj["WorkOffline"] as bool?;
                if (workOffline == true)
                {
                    obj["WorkOffline"] = false;
                    obj.Put();
                }
                obj.Dispose();
            }
        }
        catch (Exception)
        {
            // Ignore errors
        }
    }

    public static (bool Online, string? Error) IsPrinterOnline(string printerName)
    {
        try
        {
            var escaped = EscapeWql(printerName);
            using var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_Printer WHERE Name = '{escaped}'");

            // Only the first matching printer is examined. If none matches, the loop body never
            // runs and the method falls through to the undetermined result.
            foreach (var obj in searcher.Get())
            {
                var status = obj["Status"]?.ToString() ?? "";
                // A missing or non-ushort value becomes -1, which fails both numeric checks below.
                int printerStatus = obj["PrinterStatus"] is ushort ps ? ps : -1;
                int detectedError = obj["DetectedErrorState"] is ushort de ? de : -1;

                // The checks run in order: PrinterStatus 7, then the Status text, then
                // DetectedErrorState, so the first hit decides the message.
                if (printerStatus == 7)
                    return (false, "Printer is offline");

                if (status.Contains("Offline", StringComparison.OrdinalIgnoreCase) ||
                    status.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
                    status.Contains("Stopped", StringComparison.OrdinalIgnoreCase) ||
                    status.Contains("Paper Jam", StringComparison.OrdinalIgnoreCase) ||
                    status.Contains("No Toner", StringComparison.OrdinalIgnoreCase) ||
                    status.Contains("No Paper", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, $"Printer status: {status}");
                }

                // The range is inclusive: 8 and 11 report an error, 12 does not.
                if (detectedError >= 8 && detectedError <= 11)
                    return (false, $"Printer detected error: {detectedError}");

                return (true, null);
            }
        }
        catch (Exception)
        {
            // WMI query failed — fall through
        }

        return (false, $"Could not determine status of printer '{printerName}'");
    }

    public static string GetStatusLabel(string printerName)
    {
        var (online, error) = IsPrinterOnline(printerName);
        if (online) return "Available";
        // The label depends on IsPrinterOnline's message text. Both "Printer is offline" and
        // "Printer status: Offline" give Offline, the could-not-determine message gives Unknown,
        // and every other failure gives Error, so rewording those messages changes the labels.
        return error?.Contains("offline", StringComparison.OrdinalIgnoreCase) == true ? "Offline" :
               error?.Contains("Could not determine", StringComparison.OrdinalIgnoreCase) == true ? "Unknown" : "Error";
    }

    public static void CleanupStaleJobs()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_PrintJob");

            foreach (ManagementObject obj in searcher.Get())
            {
                var doc = obj["Document"]?.ToString() ?? "";

                // Matching jobs are deleted on all printers, and the prefix test ignores case.
                if (doc.StartsWith("ZFR-", StringComparison.OrdinalIgnoreCase))
                {
                    try { obj.Delete(); } catch (Exception) { }
                }
                obj.Dispose();
            }
        }
        catch (Exception)
        {
            // Ignore
        }
    }
}
