/*
 * These xUnit tests start BatMon.dll as a separate dotnet process, pointed at a power supply
 * folder built under a temp root and given a fixed computer name. Each test writes an interval to
 * the process's input and reads its output until enough readout lines arrive, then kills it. They
 * check the console lines, the log file, and a private static method called by reflection. Each
 * test instance has its own temp root, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace RentaRel.Tests {
    public class BatMonTests : IDisposable {
        /// <summary>
        /// BatMon.dll is looked up next to the test assembly, and both Run and the reflection test
        /// use it.
        /// </summary>
        private static readonly string BatMon = Path.Combine(AppContext.BaseDirectory, "BatMon.dll");
        /// <summary>
        /// Each test instance gets a fresh temp folder, so power folders and log files from
        /// different tests cannot clash.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string workFolder;

        public BatMonTests() {
            // The work folder is kept apart from the power folders, so the log file is its only
            // file; Assert.Single further down relies on this.
            workFolder = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        }

        public void Dispose() {
            Directory.Delete(root, true);
        }

        //Starts BatMon in workFolder with a power supply folder holding one battery in the given status
        //(none when status is null), answers the prompt, and returns its output up to the given number of readouts.
        private List<string> Run(string interval, string status, int readouts) {
            // The folder is named after the status, for example root/power/Discharging, or "none"
            // when there is no battery.
            string powerSupply = Directory.CreateDirectory(Path.Combine(root, "power", status ?? "none")).FullName;
            if (status != null) {
                string battery = Directory.CreateDirectory(Path.Combine(powerSupply, "BAT0")).FullName;
                // The trailing newlines mirror how sysfs files end.
                File.WriteAllText(Path.Combine(battery, "type"), "Battery\n");
                File.WriteAllText(Path.Combine(battery, "capacity"), "57\n");
                File.WriteAllText(Path.Combine(battery, "status"), status + "\n");
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + BatMon + "\"") {
                WorkingDirectory = workFolder, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // The fixed computer name makes the log file name end in " - TESTHOST.txt", as the
            // name check below expects.
            start.Environment["COMPUTERNAME"] = "TESTHOST";
            start.Environment["POWER_SUPPLY_DIR"] = powerSupply;
            using Process process = Process.Start(start);
            List<string> output = new List<string>();
            try {
                process.StandardInput.WriteLine(interval);
                // Only lines containing "Active for" count as readouts, but every line read is
                // kept, including the prompt and the output file line.
                while (output.Count(line => line.Contains("Active for")) < readouts) {
                    // Each read waits at most 30 seconds, and a timeout makes Result throw, so a
                    // hung process fails the test. A null line means the output closed before
                    // enough readouts came.
                    string line = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;
                    Assert.NotNull(line);
                    output.Add(line);
                }
            } finally {
                // Killing in finally ends the process even when an assertion fails, and
                // WaitForExit lets it stop before Dispose deletes its folders.
                process.Kill();
                process.WaitForExit();
            }
            return output;
        }

        [Fact]
        public void MonitoringWritesEachReadoutToConsoleAndLogFile() {
            // With an interval of 1, the second readout comes one interval later and shows 0h0m1s.
            List<string> output = Run("1", "Discharging", 2);

            string[] readouts = output.Where(line => line.Contains("Active for")).ToArray();
            Assert.EndsWith("\t57% remaining\tActive for 0h0m0s\tDISCHARGING", readouts[0]);
            Assert.EndsWith("\t57% remaining\tActive for 0h0m1s\tDISCHARGING", readouts[1]);

            string logFile = Assert.Single(Directory.GetFiles(workFolder));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d-\d\d-\d\d - TESTHOST\.txt$", Path.GetFileName(logFile));
            Assert.Contains("Output file: " + Path.GetFileName(logFile), output);
            // The log file holds exactly the readout lines shown on the console, in the same
            // order.
            Assert.Equal(readouts, File.ReadAllLines(logFile));
        }

        [Fact]
        public void EmptyOrTooSmallIntervalKeepsTheDefault() {
            // Only the first readout is awaited, since it appears at 0s whatever default interval
            // is used.
            foreach (string interval in new[] { "", "0" }) {
                List<string> output = Run(interval, "Discharging", 1);
                Assert.Contains("Using default test interval.", output);
                Assert.Contains("Active for 0h0m0s", output.Last());
            }
        }

        [Fact]
        public void ChargingBatteryHasNoFlagAndNoBatteryIsUnknown() {
            string charging = Run("1", "Charging", 1).Last();
            // A charging battery's line ends right after the active time, with no status flag.
            Assert.EndsWith("57% remaining\tActive for 0h0m0s", charging);

            // A null status leaves the power folder empty, so "Unknown" takes the place of the
            // percentage.
            string noBattery = Run("1", null, 1).Last();
            Assert.EndsWith("\tUnknown\tActive for 0h0m0s", noBattery);
        }

        [Fact]
        public void ActiveTimeSplitsSecondsIntoHoursMinutesAndSeconds() {
            MethodInfo processTimeActive = Assembly.LoadFrom(BatMon).GetType("RentaRel.Program")
                .GetMethod("ProcessTimeActive", BindingFlags.NonPublic | BindingFlags.Static);
            // 3725 seconds is 3600 + 120 + 5, which gives 1h, 2m and 5s.
            Assert.Equal("Active for 1h2m5s", processTimeActive.Invoke(null, new object[] { 3725 }));
        }
    }
}
