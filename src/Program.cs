/*
 * Command-line tool that deletes print jobs older than a chosen age from every local printer. Main
 * parses the flags into an age threshold, an optional user list and a pause switch, and prints
 * usage instead of doing anything if an argument is not recognised. Otherwise it falls back to
 * seven days when no age was given, then lists local printers and each printer's jobs through
 * PrintSpooler. It cancels every job from a listed user, or from any user when none were listed,
 * whose UTC age exceeds the threshold, reporting any deletion that fails and carrying on.
 */
using System;
using System.IO;


namespace PrintQueueTidy
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Print Queue Tidy Utility");
            Console.WriteLine("(c) 2008-2016 Jordan Pell");
            Console.WriteLine();
            Console.WriteLine("A utility that deletes print jobs in queues older than a certain age or that meet certain criteria.");
            Console.WriteLine();
            Console.WriteLine("No warranty is either expressly given or implied.  Use of this utility is entirely at your own risk however as data loss is intended please be careful even then.");
            Console.WriteLine();

            // Starts at zero and accumulates, so repeated or mixed flags add up: /days 1 /hours 6
            // gives 1.06:00:00. A total of zero later selects the seven-day default.
            TimeSpan age = new TimeSpan(0, 0, 0, 0);
            bool InvalidParams = false;
            // Set only after a flag has used the next argument as its value, so the default branch
            // lets that value through once instead of treating it as unknown.
            bool SkipNxtParam = false;
            bool PauseAfterwards = false;

            // An empty list means no user filter.
            string[] Users = new string[] { };

            {
                // Tracks the position of arg so that a flag's value can be read as args[i + 1].
                int i = 0;
                foreach (string arg in args)
                {
                    switch (arg)
                    {
                        case "/days":
                            // Checks that a value follows the flag. If none does, or it is not a
                            // number, the flag is silently ignored and SkipNxtParam stays false,
                            // so in /days x the x is later flagged as unrecognised.
                            if (args.Length >= i + 2)
                            {
                                try
                                {
                                    age = age.Add(new TimeSpan(Convert.ToInt32(args[i + 1]), 0, 0, 0));
                                    SkipNxtParam = true;
                                }
                                catch { /*Do nothing*/ }
                            }
                            break;
                        case "/hours":
                            if (args.Length >= i + 2)
                            {
                                try
                                {
                                    // Uses the days, hours, minutes, seconds constructor, so only
                                    // the hours slot is filled.
                                    age = age.Add(new TimeSpan(0, Convert.ToInt32(args[i + 1]), 0, 0));
                                    SkipNxtParam = true;
                                }
                                catch { /*Do nothing*/ }
                            }
                            break;
                        case "/minutes":
                            if (args.Length >= i + 2)
                            {
                                try
                                {
                                    age = age.Add(new TimeSpan(0, 0, Convert.ToInt32(args[i + 1]), 0));
                                    SkipNxtParam = true;
                                }
                                catch { /*Do nothing*/ }
                            }
                            break;
                        case "/users":
                            if (args.Length >= i + 2)
                            {
                                try
                                {
                                    // Split without trimming, so names must arrive as one
                                    // comma-separated argument such as anna,ben.
                                    Users = args[i + 1].Split(',');
                                    SkipNxtParam = true;
                                }
                                catch { /*Do nothing*/ }
                            }
                            break;
                        case "/all":
                            age = age.Add(new TimeSpan(0, 0, 1)); //Well, any job over 1s old!
                            break;
                        case "/pause":
                            PauseAfterwards = true;
                            break;
                        default:
                            // A stray value is accepted only straight after a flag that used it; a
                            // second value, as in /days 2 3, marks the parameters invalid.
                            if (SkipNxtParam)
                            {
                                SkipNxtParam = false; //We did it, so pay no notice
                            }
                            else
                            {
                                InvalidParams = true;
                            }
                            break;
                    }

                    i++;
                }
            }

            // Nothing is deleted when any parameter was rejected, and /pause is not honoured on
            // this path.
            if (InvalidParams)
            {
                Console.WriteLine("Unrecognised parameter.  If you specify no parameters, items older than 7 days will be removed.");
                Console.WriteLine("");
                Console.WriteLine("Accepted parameters are:-");
                Console.WriteLine(" [/days <number>]");
                Console.WriteLine(" [/hours <number>]");
                Console.WriteLine(" [/minutes <number>]");
                Console.WriteLine(" [/users <listofnames>] - Case insensitive and CSV");
                Console.WriteLine(" [/all]");
                Console.WriteLine(" [/pause] - Wait after completion of the task");
                Console.WriteLine("");
                Console.WriteLine("For example:-");
                // The program's own path comes first on the command line, ahead of its arguments.
                string filename = Path.GetFileNameWithoutExtension(System.Environment.GetCommandLineArgs()[0]);
                Console.WriteLine(string.Format("{0} /days 2 /users anna,ben,chris", filename));
                Console.WriteLine("");
            }
            else
            {
                // Zero also results from /days 0 or from values that cancel out, such as /days 1
                // /hours -24; both fall back to seven days.
                if (age.TotalSeconds == 0)
                {
                    age = new TimeSpan(7, 0, 0, 0);
                    Console.WriteLine("WARNING: Defaulting to 7 days for the tidy-up period");
                }
                else
                {
                    Console.WriteLine("Tidy-up period is now defined as " + age.ToString());
                }

                Console.WriteLine();

                Console.WriteLine("Tidying print jobs across all printers...");



                // Only local printers are listed; a null result is treated as no printers.
                PrintSpooler.PRINTER_INFO_2[] printers = PrintSpooler.EnumPrinters(PrintSpooler.PrinterEnumFlags.PRINTER_ENUM_LOCAL);
                foreach (PrintSpooler.PRINTER_INFO_2 printer in printers ?? new PrintSpooler.PRINTER_INFO_2[] { })
                {
                    Console.WriteLine("Checking printer: {0}", printer.pPrinterName);

                    // Opens and closes the printer inside the call; an exception from it is not
                    // caught here, so it ends the run.
                    PrintSpooler.JOB_INFO_1[] jobs = PrintSpooler.EnumJobs(printer.pPrinterName);

                    if (jobs != null)
                    {
                        foreach (PrintSpooler.JOB_INFO_1 job in jobs)
                        {
                            bool ValidUser = false;

                            // Both sides are lowercased, so /users ANNA matches a job owned by
                            // anna; an empty list lets every job through.
                            if (Users.Length > 0)
                            {
                                foreach (string user in Users)
                                {
                                    if (user.ToLower() == job.pUserName.ToLower())
                                    {
                                        ValidUser = true;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                ValidUser = true;
                            }

                            if (ValidUser)
                            {
                                DateTime jobCreatedAt = job.Submitted.ToDateTime();

                                // Both sides are UTC, since ToDateTime marks the submission time
                                // as UTC.
                                TimeSpan jobAge = (DateTime.UtcNow - jobCreatedAt);

                                // Strictly greater: with the default of seven days, a job
                                // submitted 7 days and 1 hour ago is deleted, while one submitted
                                // 6 days and 23 hours ago is left.
                                if (jobAge.TotalSeconds > age.TotalSeconds)
                                {
                                    // CancelJob opens its own handle from the job's printer name;
                                    // if it fails, the error is printed and the loop moves on to
                                    // the next job.
                                    try
                                    {
                                        PrintSpooler.CancelJob(job);
                                        Console.WriteLine("Deleted {0} on {1}", job.pDocument, job.pPrinterName);
                                    }
                                    catch (Exception e)
                                    {
                                        Console.WriteLine("Unable to delete {0} on {1}: {2} ", job.pDocument, job.pPrinterName, e.Message);
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Leaving {0} on {1} ", job.pDocument, job.pPrinterName);
                                }
                            }
                            else
                            {
                                Console.WriteLine("Skipping {0} on {1}", job.pDocument, job.pPrinterName);
                            }
                        }
                    }
                }
                Console.WriteLine("All done.");
                // Waits for a key only when /pause was given, so the output stays on screen until
                // a key is pressed.
                if (PauseAfterwards)
                {
                    Console.ReadKey();
                }
            }
        }
    }
}
