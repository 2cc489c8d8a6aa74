/*
 * Tests PrintJobMonitor against a real CUPS queue that HeldQueue creates once for the class with
 * lpadmin and deletes afterwards. Each test's constructor disables the queue so submitted jobs
 * stay held, and its Dispose cancels whatever is left. Tests submit jobs with lp through
 * SubmitJob, then check how the monitor finds, waits on, cancels or reports them.
 */
using Velnevo.Windows;
using Xunit;
using static Velnevo.Tests.TestSupport;

namespace Velnevo.Tests;

/// <summary>A cups-pdf queue of the tests' own, made for them and removed after.</summary>
public sealed class HeldQueue : IDisposable
{
    public const string Name = "VelnevoTestQueue";

    /// <summary>
    /// -E makes the queue enabled and accepting; the per-test constructor then stops it so jobs
    /// wait instead of printing.
    /// </summary>
    public HeldQueue() => Run("lpadmin", $"-p {Name} -v cups-pdf:/ -E -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd");

    public void Dispose() => Run("lpadmin", $"-x {Name}");
}

/// <summary>PrintJobMonitor against this machine's CUPS queues.</summary>
public class PrintJobMonitorTests : IClassFixture<HeldQueue>, IDisposable
{
    private const string Queue = HeldQueue.Name;

    /// <summary>
    /// Held jobs are what the find, offline and cleanup tests count;
    /// JobThatLeavesTheQueueCountsAsDone re-enables the queue itself.
    /// </summary>
    public PrintJobMonitorTests() => Run("cupsdisable", Queue);

    /// <summary>
    /// Clearing every job after each test keeps a failed test's leftovers out of a later
    /// Assert.Single or Assert.Empty.
    /// </summary>
    public void Dispose() => Run("cancel", $"-a {Queue}");

    [Fact]
    public async Task JobOnAnOfflineQueueIsFoundThenCancelledWithAWarning()
    {
        SubmitJob(Queue, "ZFR-offline");

        var job = Assert.Single(PrintJobMonitor.FindJobs(Queue, "ZFR-offline"));
        // The queue is disabled, so the held job reports Offline, the status the warning below
        // quotes.
        Assert.Equal("Offline", job.JobStatus);

        var (success, warning) = await PrintJobMonitor.WaitForPrintCompletionAsync(
            Queue, "ZFR-offline", TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(5));

        Assert.False(success);
        Assert.Equal("Printer/job error: Offline", warning);
        // Dispose has not run yet, so an empty result here means the wait cancelled the job
        // itself.
        Assert.Empty(PrintJobMonitor.FindJobs(Queue, "ZFR-offline"));
    }

    [Fact]
    public async Task WaitWithoutAPrinterNameCancelsTheBlockingJob()
    {
        SubmitJob(Queue, "ZFR-unnamed");

        // With no printer name the job is looked up by title alone, yet it must still be cancelled
        // from this queue.
        var (success, _) = await PrintJobMonitor.WaitForPrintCompletionAsync(
            null, "ZFR-unnamed", TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(5));

        Assert.False(success);
        Assert.Empty(PrintJobMonitor.FindJobs(Queue, "ZFR-unnamed"));
    }

    [Fact]
    public async Task JobThatLeavesTheQueueCountsAsDone()
    {
        SubmitJob(Queue, "ZFR-printed");
        Assert.Single(PrintJobMonitor.FindJobs(Queue, "ZFR-printed"));
        // Enabling lets the held job print, and its leaving the queue is what the wait must treat
        // as success.
        Run("cupsenable", Queue);

        var result = await PrintJobMonitor.WaitForPrintCompletionAsync(
            Queue, "ZFR-printed", TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30));

        Assert.Equal((true, (string?)null), result);
    }

    [Fact]
    public void StatusIsAvailableOfflineOrUnknown()
    {
        Assert.Equal("Available", PrintJobMonitor.GetStatusLabel("Receipt"));
        // The constructor disabled the test queue, while Receipt is expected to be enabled.
        Assert.Equal("Offline", PrintJobMonitor.GetStatusLabel(Queue));
        Assert.Equal("Unknown", PrintJobMonitor.GetStatusLabel("NoSuchPrinter"));
    }

    [Fact]
    public void ClearWorkOfflineEnablesTheQueue()
    {
        PrintJobMonitor.ClearWorkOffline(Queue);

        Assert.Equal((true, (string?)null), PrintJobMonitor.IsPrinterOnline(Queue));
    }

    [Fact]
    public void CleanupStaleJobsRemovesOnlyTheProgramsJobs()
    {
        SubmitJob(Queue, "ZFR-stale");
        SubmitJob(Queue, "Other-document");

        // No queue is passed, so only the titles decide what goes: ZFR-stale must go and
        // Other-document must stay.
        PrintJobMonitor.CleanupStaleJobs();

        Assert.Empty(PrintJobMonitor.FindJobs(Queue, "ZFR-stale"));
        Assert.Single(PrintJobMonitor.FindJobs(Queue, "Other-document"));
    }
}
