/*
 * End-to-end tests that write a temporary spool folder, run the built program as a child process
 * with options, and check both its console output and the queue files it leaves. Spool writes one
 * tab-separated file per printer, and its jobs' submit times are set relative to the current UTC
 * time. Start runs the program with SPOOL_DIR pointing at that folder and reads its redirected
 * output. Each test sets its job ages an hour or more away from the cutoff, so small delays during
 * a run cannot change which jobs are deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PrintQueueTidy.Tests
{
    /// <summary>
    /// Runs the built program as its users do, against a spool folder served by the stand-in in
    /// stubs/, and checks both what it printed and what is left in the queues.
    /// </summary>
    public class PrintQueueTidyTests
    {
        /// <summary>
        /// Lays out a fresh spool folder: one queue file a printer, one line a job, its id counting
        /// from 1 and its submitted time that long before now, in UTC.
        /// </summary>
        static string Spool(params (string Printer, (string User, string Document, TimeSpan Age)[] Jobs)[] queues)
        {
            // Each call gets its own new directory, so tests never share queue files.
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (var (printer, jobs) in queues)
            {
                // The file name is the printer name, and the program reports it as such. For
                // example, a job at index 0 aged 8 days becomes the line "1, user, document, time"
                // separated by tabs, with the time eight days before now.
                File.WriteAllLines(Path.Combine(dir, printer), jobs.Select((job, i) =>
                    string.Format("{0}\t{1}\t{2}\t{3:yyyy-MM-dd HH:mm:ss}", i + 1, job.User, job.Document, DateTime.UtcNow - job.Age)));
            }
            return dir;
        }

        /// <summary>
        /// Starts PrintQueueTidy.dll from this test's output folder, under script(1) when it needs
        /// a terminal.
        /// </summary>
        static Process Start(string spool, string args, bool terminal = false)
        {
            // script runs the command under a pseudo-terminal. -q suppresses its messages, -e
            // passes on the child's exit code, and -c gives the command. Output goes to the pipe,
            // and the typescript goes to /dev/null.
            ProcessStartInfo info = terminal
                ? new ProcessStartInfo("script", new[] { "-qec", "dotnet PrintQueueTidy.dll " + args, "/dev/null" })
                : new ProcessStartInfo("dotnet", "PrintQueueTidy.dll " + args);
            // The command names PrintQueueTidy.dll by a relative path, so the working directory
            // must be the test output folder.
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.Environment["SPOOL_DIR"] = spool;
            // This puts the stubs folder, five levels up from the output folder, on the dynamic
            // loader's search path ahead of the system libraries.
            info.Environment["LD_LIBRARY_PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
            return Process.Start(info);
        }

        [Fact]
        public void NoOptionsDeletesJobsOlderThanSevenDays()
        {
            string spool = Spool(("Office", new[] { ("anna", "old.doc", TimeSpan.FromDays(8)), ("ben", "recent.doc", TimeSpan.FromDays(6)) }),
                                 ("Studio", new (string, string, TimeSpan)[] { }));

            // With no arguments, the program falls back to its seven-day default.
            string output = Start(spool, "").StandardOutput.ReadToEnd();

            Assert.Contains("WARNING: Defaulting to 7 days for the tidy-up period", output);
            Assert.Contains("Checking printer: Office", output);
            Assert.Contains("Deleted old.doc on Office", output);
            Assert.Contains("Leaving recent.doc on Office", output);
            // A printer with an empty queue is still reported.
            Assert.Contains("Checking printer: Studio", output);
            Assert.DoesNotContain("old.doc", File.ReadAllText(Path.Combine(spool, "Office")));
            Assert.Contains("recent.doc", File.ReadAllText(Path.Combine(spool, "Office")));
        }
        [Fact]
        public void DaysHoursAndMinutesAddUpToTheAge()
        {
            // One day plus six hours makes a 30-hour cutoff, so the 31-hour job is deleted and the
            // 29-hour job is kept.
            string spool = Spool(("Office", new[] { ("anna", "older.doc", TimeSpan.FromHours(31)), ("anna", "younger.doc", TimeSpan.FromHours(29)) }));

            string output = Start(spool, "/days 1 /hours 6").StandardOutput.ReadToEnd();

            // 1.06:00:00 is how TimeSpan formats 30 hours by default.
            Assert.Contains("Tidy-up period is now defined as 1.06:00:00", output);
            Assert.Contains("Deleted older.doc on Office", output);
            Assert.Contains("Leaving younger.doc on Office", output);
            Assert.DoesNotContain("older.doc", File.ReadAllText(Path.Combine(spool, "Office")));
            Assert.Contains("younger.doc", File.ReadAllText(Path.Combine(spool, "Office")));
        }

        [Fact]
        public void AllDeletesEveryJobOlderThanASecond()
        {
            string spool = Spool(("Office", new[] { ("anna", "old.doc", TimeSpan.FromDays(30)), ("ben", "new.doc", TimeSpan.FromMinutes(1)) }));

            string output = Start(spool, "/all").StandardOutput.ReadToEnd();

            Assert.Contains("Deleted old.doc on Office", output);
            Assert.Contains("Deleted new.doc on Office", output);
            // A job only a minute old is removed too, which leaves the queue file empty.
            Assert.Equal("", File.ReadAllText(Path.Combine(spool, "Office")));
        }

        [Fact]
        public void UsersPicksTheirJobsCaseInsensitively()
        {
            string spool = Spool(("Office", new[] { ("anna", "anna.doc", TimeSpan.FromDays(8)), ("Ben", "ben.doc", TimeSpan.FromDays(8)), ("chris", "chris.doc", TimeSpan.FromDays(8)) }));

            // ANNA matches anna, and ben matches Ben, but chris is not named.
            string output = Start(spool, "/users ANNA,ben").StandardOutput.ReadToEnd();

            Assert.Contains("Deleted anna.doc on Office", output);
            Assert.Contains("Deleted ben.doc on Office", output);
            Assert.Contains("Skipping chris.doc on Office", output);
            // The third tab field of the first line left in the file is its document name.
            Assert.Equal("chris.doc", File.ReadAllText(Path.Combine(spool, "Office")).Split('\t')[2]);
        }

        [Fact]
        public void PauseWaitsForAKeyAfterTheWork()
        {
            string spool = Spool(("Office", new (string, string, TimeSpan)[] { }));
            // The program is given a terminal here, and the key is sent through script's input.
            Process program = Start(spool, "/pause", terminal: true);

            // If the output ends before "All done.", ReadLine returns null and the test fails with
            // an exception.
            while (!program.StandardOutput.ReadLine().Contains("All done."))
            {
            }

            // The process is still running a second after its work is done, which shows it is
            // waiting for a key.
            Assert.False(program.WaitForExit(1000));
            program.StandardInput.Write("x");
            program.StandardInput.Flush();
            Assert.True(program.WaitForExit(10000));
        }

        [Theory]
        [InlineData("/bogus")]
        [InlineData("/days x")]
        public void AnUnrecognisedParameterPrintsTheUsage(string args)
        {
            string spool = Spool(("Office", new[] { ("anna", "old.doc", TimeSpan.FromDays(30)) }));
            // The queue is read before the run so the test can show afterwards that it was left
            // unchanged.
            string queue = File.ReadAllText(Path.Combine(spool, "Office"));

            string output = Start(spool, args).StandardOutput.ReadToEnd();

            Assert.Contains("Unrecognised parameter.", output);
            Assert.Contains("PrintQueueTidy /days 2 /users anna,ben,chris", output);
            Assert.DoesNotContain("Checking printer", output);
            Assert.Equal(queue, File.ReadAllText(Path.Combine(spool, "Office")));
        }

        [Fact]
        public void AFailedDeleteIsReportedAndTheNextPrinterIsStillTidied()
        {
            string spool = Spool(("Locked", new[] { ("anna", "kept.doc", TimeSpan.FromDays(8)) }),
                                 ("Office", new[] { ("ben", "old.doc", TimeSpan.FromDays(8)) }));
            // Making the Locked queue file read-only makes the program's delete on that printer
            // fail.
            File.SetAttributes(Path.Combine(spool, "Locked"), FileAttributes.ReadOnly);

            string output = Start(spool, "").StandardOutput.ReadToEnd();

            // The failure message is followed by an error text, which the test does not check.
            Assert.Contains("Unable to delete kept.doc on Locked: ", output);
            Assert.Contains("Deleted old.doc on Office", output);
            Assert.Contains("kept.doc", File.ReadAllText(Path.Combine(spool, "Locked")));
            Assert.Equal("", File.ReadAllText(Path.Combine(spool, "Office")));
        }
    }
}
