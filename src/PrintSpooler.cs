/*
 * Wraps the Windows print spooler API to list local printers, list the jobs in a printer's queue
 * and delete a job. The two list helpers first call the spooler with a zero-sized buffer to learn
 * the size it needs. They then allocate that much unmanaged memory, call again and copy each
 * fixed-size record out with Marshal.PtrToStructure before freeing the memory. EnumJobs and
 * CancelJob each open their own printer handle by name and close it in a finally block, so no
 * handle outlives a call. Failures surface as Win32Exception built from the last Win32 error.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace PrintQueueTidy
{
    /// <summary>
    /// Abstract with a private constructor, so it can be neither instantiated nor subclassed from
    /// outside; every member is static or nested and is used through the type name.
    /// </summary>
    public abstract class PrintSpooler
    {
        /// <summary>
        /// The error the spooler reports when the buffer it was given is too small; both list
        /// helpers keep retrying only while this is the last error.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
        private const int PRINTER_ACCESS_USE = 0x00000008;
        private const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
        /// <summary>
        /// Combines to 0x000F000C.
        /// </summary>
        private const int PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

        /// <summary>
        /// Fills pJob with records of the given Level, starting at job index FirstJob and returning
        /// at most NoJobs of them; with a zero cbBuf it fails and reports the byte count it needs
        /// in pcbNeeded.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumJobs(
             IntPtr hPrinter,
             UInt32 FirstJob,
             UInt32 NoJobs,
             UInt32 Level,
             IntPtr pJob,
             UInt32 cbBuf,
             out UInt32 pcbNeeded,
             out UInt32 pcReturned
        );

        /// <summary>
        /// The wrapper below always passes Name as null, so Flags alone choose which printers are
        /// listed.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinters(
            PrinterEnumFlags Flags,
            string Name,
            UInt32 Level,
            IntPtr pPrinterEnum,
            UInt32 cbBuf,
            out UInt32 pcbNeeded,
            out UInt32 pcReturned
        );

        /// <summary>
        /// The DesiredAccess in pDefault decides what the returned handle may do; every handle
        /// opened here is released with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)]
           string szPrinter, out IntPtr hPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        public static extern int ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Returns nonzero on success. With Level 0 and a zero pJob, no job fields are changed and
        /// only the control command is applied.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetJob(IntPtr hPrinter,
            UInt32 JobId,
            UInt32 Level,
            IntPtr pJob,
            [MarshalAs(UnmanagedType.U4)]  JobControl JobControlCommand);

        private PrintSpooler()
        {
        }

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout: eight 16-bit fields in this order, 16 bytes in all,
        /// so it can sit inline inside JOB_INFO_1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            public short Year;
            [MarshalAs(UnmanagedType.U2)]
            public short Month;
            [MarshalAs(UnmanagedType.U2)]
            public short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            public short Day;
            [MarshalAs(UnmanagedType.U2)]
            public short Hour;
            [MarshalAs(UnmanagedType.U2)]
            public short Minute;
            [MarshalAs(UnmanagedType.U2)]
            public short Second;
            [MarshalAs(UnmanagedType.U2)]
            public short Milliseconds;

            public SYSTEMTIME(DateTime dt)
            {
                // Converted to UTC first so the fields match ToDateTime, which labels its result
                // as UTC; a local 14:00 in a UTC+2 zone is stored as 12:00.
                dt = dt.ToUniversalTime();
                Year = (short)dt.Year;
                Month = (short)dt.Month;
                DayOfWeek = (short)dt.DayOfWeek;
                Day = (short)dt.Day;
                Hour = (short)dt.Hour;
                Minute = (short)dt.Minute;
                Second = (short)dt.Second;
                Milliseconds = (short)dt.Millisecond;
            }
            public DateTime ToDateTime()
            {
                // Milliseconds and DayOfWeek are not passed, so the result is cut to the whole
                // second; the Utc kind lets callers subtract it from DateTime.UtcNow directly.
                return new DateTime(Year, Month, Day, Hour, Minute, Second, DateTimeKind.Utc);
            }
        }        

        [Flags]
        public enum PrinterEnumFlags
        {
            PRINTER_ENUM_DEFAULT = 0x00000001,
            PRINTER_ENUM_LOCAL = 0x00000002,
            PRINTER_ENUM_CONNECTIONS = 0x00000004,
            /// <summary>
            /// Shares the value 0x4 with PRINTER_ENUM_CONNECTIONS, so the two names are the same
            /// flag.
            /// </summary>
            PRINTER_ENUM_FAVORITE = 0x00000004,
            PRINTER_ENUM_NAME = 0x00000008,
            PRINTER_ENUM_REMOTE = 0x00000010,
            PRINTER_ENUM_SHARED = 0x00000020,
            PRINTER_ENUM_NETWORK = 0x00000040,
            PRINTER_ENUM_EXPAND = 0x00004000,
            PRINTER_ENUM_CONTAINER = 0x00008000,
            /// <summary>
            /// Covers exactly the eight ICON bits below, 0x00010000 through 0x00800000.
            /// </summary>
            PRINTER_ENUM_ICONMASK = 0x00ff0000,
            PRINTER_ENUM_ICON1 = 0x00010000,
            PRINTER_ENUM_ICON2 = 0x00020000,
            PRINTER_ENUM_ICON3 = 0x00040000,
            PRINTER_ENUM_ICON4 = 0x00080000,
            PRINTER_ENUM_ICON5 = 0x00100000,
            PRINTER_ENUM_ICON6 = 0x00200000,
            PRINTER_ENUM_ICON7 = 0x00400000,
            PRINTER_ENUM_ICON8 = 0x00800000,
            PRINTER_ENUM_HIDE = 0x01000000
        }

        /// <summary>
        /// Level-2 printer record. Its string fields are pointers into the enumeration buffer, and
        /// PtrToStructure copies them into managed strings, so the buffer can be freed once every
        /// record has been read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pShareName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pLocation;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pSepFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public UInt32 Attributes;
            public UInt32 Priority;
            public UInt32 DefaultPriority;
            public UInt32 StartTime;
            public UInt32 UntilTime;
            public UInt32 Status;
            public UInt32 cJobs;
            public UInt32 AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PRINTER_DEFAULTS
        {
            /// <summary>
            /// Leaving every field null or zero asks for the spooler's defaults; only CancelJob
            /// sets DesiredAccess.
            /// </summary>
            public string pDatatype;
            public IntPtr pDevMode;
            public Int32 DesiredAccess;
        }
        public enum JobControl
        {
            JOB_CONTROL_PAUSE = 1,
            JOB_CONTROL_RESUME = 2,
            JOB_CONTROL_CANCEL = 3,
            JOB_CONTROL_RESTART = 4,
            JOB_CONTROL_DELETE = 5,
            JOB_CONTROL_SENT_TO_PRINTER = 6,
            JOB_CONTROL_LAST_PAGE_EJECTED = 7,
            JOB_CONTROL_RETAIN = 8,
            JOB_CONTROL_RELEASE = 9
        }

        /// <summary>
        /// Level-1 job record read by EnumJobs; Submitted is stored inline, so Marshal.SizeOf
        /// includes its 16 bytes.
        /// </summary>
        public struct JOB_INFO_1
        {
            public UInt32 JobId;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMachineName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pUserName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDocument;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pStatus;
            public UInt32 Status;
            public UInt32 Priority;
            public UInt32 Position;
            public UInt32 TotalPages;
            public UInt32 PagesPrinted;
            public SYSTEMTIME Submitted;
        }

        /// <summary>
        /// Returns null, not an empty array, when the first zero-buffer call already succeeds, so
        /// callers must handle null.
        /// </summary>
        public static PRINTER_INFO_2[] EnumPrinters(PrinterEnumFlags Flags)
        {
            UInt32 cbNeeded = 0;
            UInt32 cReturned = 0;
            if (EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, out cbNeeded, out cReturned))
            {
                return null;
            }
            int lastWin32Error = Marshal.GetLastWin32Error();

            // A failed call rewrites cbNeeded, so if the list grew between calls, the next pass
            // allocates the larger size; any other error ends the loop and is thrown.
            while (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
            {
                // cbNeeded is cast to int for AllocHGlobal; the finally block below frees this
                // memory whether the call succeeds or fails.
                IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);

                try
                {
                    if (EnumPrinters(Flags, null, 2, pAddr, cbNeeded, out cbNeeded, out cReturned))
                    {
                        // Moveto first item
                        PRINTER_INFO_2[] printerInfo2 = new PRINTER_INFO_2[cReturned];
                        IntPtr offset = pAddr;
                        Type type = typeof(PRINTER_INFO_2);
                        // Records lie back to back, so each step moves on by the marshalled struct
                        // size; with 3 printers and a size of S bytes, the reads are at pAddr,
                        // pAddr+S and pAddr+2S.
                        int increment = Marshal.SizeOf(type);
                        for (int i = 0; i < cReturned; i++)
                        {
                            printerInfo2[i] = (PRINTER_INFO_2)Marshal.PtrToStructure(offset, type);
                            offset = IntPtr.Add(offset, increment);
                        }

                        return printerInfo2;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pAddr);
                }

                // Picks up the error from the failed call to decide whether another, larger
                // attempt is worth making.
                lastWin32Error = Marshal.GetLastWin32Error();
            }
            // Reached for any error other than an insufficient buffer, including one from the
            // first sizing call.
            throw new Win32Exception(lastWin32Error);

        }


        /// <summary>
        /// Opens the named printer with default access, then sizes and reads up to 5000 level-1 job
        /// records starting at the first job; an empty array means the queue had no jobs.
        /// </summary>
        public static JOB_INFO_1[] EnumJobs(string printerName)
        {
            int lastWin32Error = 0;
            IntPtr hPrinter = IntPtr.Zero;
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            // A failed open throws before the try block, so ClosePrinter is never called with a
            // handle that was not opened.
            if (!OpenPrinter(printerName, out hPrinter, ref defaults))
            {
                lastWin32Error = Marshal.GetLastWin32Error();
                throw new Win32Exception(lastWin32Error);
            }

            try
            {
                UInt32 cbBuf;
                UInt32 cReturned;

                // Success with no buffer means there was nothing to write, so an empty array is
                // returned; the outer finally still closes the handle.
                if (EnumJobs(hPrinter, 0, 5000, 1, IntPtr.Zero, 0, out cbBuf, out cReturned))
                {
                    return new JOB_INFO_1[] { };
                }
                lastWin32Error = Marshal.GetLastWin32Error();

                // Same retry pattern as EnumPrinters: each failed call updates cbBuf, and any
                // other error falls through to the throw after the handle is closed.
                while (lastWin32Error == ERROR_INSUFFICIENT_BUFFER)
                {
                    IntPtr pAddr = Marshal.AllocHGlobal((int)cbBuf);

                    try
                    {
                        if (EnumJobs(hPrinter, 0, 5000, 1, pAddr, cbBuf, out cbBuf, out cReturned))
                        {
                            JOB_INFO_1[] info = new JOB_INFO_1[cReturned];
                            IntPtr offset = pAddr;
                            Type type = typeof(JOB_INFO_1);
                            int increment = Marshal.SizeOf(type);
                            for (int i = 0; i < cReturned; i++)
                            {
                                info[i] = (JOB_INFO_1)Marshal.PtrToStructure(offset, type);
                                offset = IntPtr.Add(offset, increment);
                            }

                            // Returning from inside the nested try still runs both finally blocks,
                            // freeing the buffer first and then closing the printer.
                            return info;
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pAddr);
                    }

                    lastWin32Error = Marshal.GetLastWin32Error();
                }
            }
            finally
            {
                // Runs on every exit from the try, whether by return or exception; its return
                // value is ignored.
                ClosePrinter(hPrinter);
            }
            throw new Win32Exception(lastWin32Error);
        }


        /// <summary>
        /// Deletes one job: it reopens the printer by the name stored in the job record, then sends
        /// JOB_CONTROL_DELETE for the job's JobId. It throws Win32Exception if either the open or
        /// the delete fails.
        /// </summary>
        public static void CancelJob(JOB_INFO_1 printJob)
        {
            int lastWin32Error = 0;
            IntPtr hPrinter = IntPtr.Zero;
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            // Asks for administer access on the handle that will carry the delete command, unlike
            // the default access EnumJobs opens with.
            defaults.DesiredAccess = PRINTER_ACCESS_ADMINISTER;

            if (!OpenPrinter(printJob.pPrinterName, out hPrinter, ref defaults))
            {
                lastWin32Error = Marshal.GetLastWin32Error();
                throw new Win32Exception(lastWin32Error);
            }

            try
            {
                int result = SetJob(hPrinter, printJob.JobId, 0, IntPtr.Zero, JobControl.JOB_CONTROL_DELETE);

                // SetJob is declared to return int, with zero meaning failure, so the result is
                // compared with zero.
                if (result == 0)
                {
                    lastWin32Error = Marshal.GetLastWin32Error();
                    throw new Win32Exception(lastWin32Error);
                }
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
