/*
 * Checks that PrintHistoryLog.Record appends only finished jobs (done or canceled) to
 * print-history.log. Each job gets one tab-separated line, with tabs and newlines in its name
 * turned into spaces. DirectoryOverride points the log at a fresh temporary folder; finally clears
 * the override and deletes the folder.
 */
using BriroLia.Device;

namespace BriroLia.Tests;

public class PrintHistoryLogTests
{
    private static PrintQueueItem Job(string status, string name)
    {
        // The printer name, serial, transport and the numbers 6 and 3 reappear in the logged row.
        var job = new PrintQueueItem(new PrintTarget("p1", "Desk printer", "ble", "SN42"), 3, [1], [2], 0, 4, 7, true, name, 6);
        job.Status = status;
        return job;
    }

    [Fact]
    public void OnlyFinishedJobsAreLoggedOneCleanLineEachUnderOneHeader()
    {
        string dir = Path.Combine(Path.GetTempPath(), "brirolia-history-" + Guid.NewGuid().ToString("N"));
        PrintHistoryLog.DirectoryOverride = dir;
        try
        {
            PrintHistoryLog.Record(Job("Done", "Cats\tand\ndogs"));
            // A running job is not logged.
            PrintHistoryLog.Record(Job("Running", "busy"));
            PrintHistoryLog.Record(Job("Canceled", "later"));

            var lines = File.ReadAllLines(Path.Combine(dir, "print-history.log"));
            // The header takes two lines starting with #.
            Assert.Equal(2, lines.Count(l => l.StartsWith('#')));
            var rows = lines.Where(l => !l.StartsWith('#')).Select(l => l.Split('\t')).ToList();
            Assert.Equal(2, rows.Count);
            // Column 0 is not checked. Columns 1 to 7 hold the lower-case status, the cleaned
            // name, the printer name, the serial, the upper-cased transport, then 6 and 3 from the
            // job.
            Assert.Equal(["done", "Cats and dogs", "Desk printer", "SN42", "BLE", "6", "3"], rows[0][1..8]);
            // Every row has ten columns.
            Assert.Equal(10, rows[0].Length);
            Assert.Equal("canceled", rows[1][1]);
        }
        finally
        {
            PrintHistoryLog.DirectoryOverride = null;
            Directory.Delete(dir, true);
        }
    }
}
