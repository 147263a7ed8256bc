using System;
using System.Management;
using System.IO;
using System.Text;


namespace RentaRel {
    internal class Program {
        static void Main() {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("BatMon - Sam Rivers - http://batmon.example - 09/2022");
            Console.ForegroundColor = System.ConsoleColor.White;
            Console.WriteLine("---");
            int sleepTime = GatherSleepTime();
            Console.WriteLine("---");
            Monitoring(sleepTime);
            Console.ReadLine();
        }


        private static int GatherSleepTime() {
            int sleepTime = 10;           //seconds - minimum 1 (milliseconds are problematic, fractional seconds doable)
            Console.WriteLine("By default, BatMon will output every 10 seconds.");
            Console.WriteLine("Hit Enter to continue, or set a different interval (in seconds):");
            string sleepTimeString = Console.ReadLine();
            try {
                // Pressing Enter gives an empty string, which throws FormatException and keeps 10.
                sleepTime = Int32.Parse(sleepTimeString);
            } catch (FormatException) {
                Console.WriteLine("Using default test interval.");
            }
            // Zero or negative input falls back to 10, so the sleep below is always at least one
            // second.
            if (sleepTime < 1) {
                Console.WriteLine("Using default test interval.");
                sleepTime = 10;
            }
            return sleepTime;
        }


        public static void Monitoring(int sleepTime) {
            //Gather baseline timestamp information:
            DateTime datetime = DateTime.Now;
            string currentDateTime = "No date/time acquired.";
            string logFile;

            int activeTime = 0;  //delta between invocations of monitoring

            string hostname = Environment.GetEnvironmentVariable("COMPUTERNAME");

            // Hyphens replace colons in the time because colons are not allowed in Windows file
            // names. The path is relative, so the file lands in the working directory.
            logFile = datetime.ToString("yyyy-MM-dd HH-mm-ss") + " - " + hostname + ".txt";
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            Console.WriteLine("Output file: " + logFile);
            Console.ForegroundColor = System.ConsoleColor.White;
            Console.WriteLine("---");
            Console.WriteLine("");

            while (true) {
                //Set current timestamp:
                DateTime dateTime = DateTime.Now;
                currentDateTime = dateTime.ToString();

                //Gather battery data from this machine:
                string chargeRemaining = ChargeRemaining();
                // activeTime is the sum of the requested intervals, not measured wall time, so it
                // excludes query and write time. The first line always reports 0s because the
                // increment comes after the write.
                string activeTimeString = ProcessTimeActive(activeTime);
                string chargingOrNot = ChargingOrNot();

                //Compile this data and prepare for output:
                string logLine = (
                     currentDateTime + "\t" + chargeRemaining + "\t" + activeTimeString + chargingOrNot
                );

                //Open log file, write to it, close file:
                using (FileStream logFileStream = File.Open(logFile, FileMode.Append, FileAccess.Write, FileShare.None)) {
                    // Reopening the file each pass leaves every line on disk before the sleep.
                    // GetBytes never emits a byte-order mark, so the file has none.
                    byte[] info = new UTF8Encoding(true).GetBytes(logLine + "\n");
                    logFileStream.Write(info, 0, info.Length);
                }

                //Output to user:
                Console.WriteLine(logLine);

                //Increment active time and sleep for the given duration:
                activeTime += sleepTime;
                System.Threading.Thread.Sleep(sleepTime * 1000);
            }
        }

        private static string ChargeRemaining() {
            ManagementObjectSearcher ChargeSearcher = new ManagementObjectSearcher("Select EstimatedChargeRemaining FROM Win32_Battery");
            string ChargeRemaining = "Unknown";
            foreach (ManagementObject obj in ChargeSearcher.Get()) {
                foreach (PropertyData prop in obj.Properties) {
                    // With several batteries, the last one returned wins. With none, "Unknown" is
                    // kept.
                    ChargeRemaining = prop.Value.ToString() + "% remaining";
                }
            }
            return ChargeRemaining;
        }


        private static string ChargingOrNot() {
            ManagementObjectSearcher ChargeSearcher = new ManagementObjectSearcher("Select BatteryStatus FROM Win32_Battery");
            string ChargingOrNot = "Charge State Not established.";
            foreach (ManagementObject obj in ChargeSearcher.Get()) {
                foreach (PropertyData prop in obj.Properties) {
                    ChargingOrNot = prop.Value.ToString();
                }
            }
            // Only status 1 is flagged. Every other code, and the no-battery text, yields an empty
            // suffix, so the line ends after the active time.
            if (ChargingOrNot == "1") {
                ChargingOrNot = "\tDISCHARGING";
            } else {
                ChargingOrNot = "";
            }
            return ChargingOrNot;
            //From https://support.microsoft.com/en-us/topic/win32-battery-class-c3cc398e-9b4d-33db-6465-8852451e4957:
            //1 Battery is discharging, but hasn't minimally dropped to 'low' levels
            //2 Battery on AC Power
            //3 Battery fully charged
            //4 Battery is 'Low'
            //5 Battery is 'Critical'
            //6 charging
            //7 charging and high
            //8 charging and 'Low'
            //9 charging and 'Critical'
            //10 Battery Undefined
            //11 Partially Charged (Roughly beginning to discharge now or currently charging)
        }

        /// <summary>
        /// Splits a seconds count into h/m/s, e.g. 3725 gives 5 s, then 3720/60 = 62, giving 2 m,
        /// then 60/60 = 1 h, so "Active for 1h2m5s". Hours are also taken modulo 60.
        /// </summary>
        private static string ProcessTimeActive(int activeTime) {
            //Input time is in seconds:
            //Seconds:
            int seconds = activeTime % (60);
            activeTime -= seconds;
            activeTime = (activeTime / 60);
            //Minutes:
            int minutes = activeTime % (60);
            activeTime -= minutes;
            activeTime = (activeTime / 60);
            //Hours:
            int hours = activeTime % 60;
            return "Active for " + hours.ToString() + "h" + minutes.ToString() + "m" + seconds.ToString() + "s";
        }

    }
}
