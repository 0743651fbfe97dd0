/*
 * Runs an external flash loader executable, found relative to the folder of the running assembly,
 * to clear read and write protection on an STM32 or to erase, download and verify its firmware
 * over a serial port. The constructor reduces a "COMn" port name to its number and stores the
 * chosen memory map. Both public operations build an argument string from those two values and
 * start the tool. They then block the calling thread until it exits and throw if its exit code is
 * nonzero.
 */
namespace TorteDex.Equipment.Programmer
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class StmProgrammer
    {
        private const string StmProgrammerExePath = @"Resources\STM Flash Loader\STMFlashLoader.exe";
        /// <summary>
        /// Supplies the device-map name passed after -i. Indexing with an enum value that has no
        /// entry here throws KeyNotFoundException before the tool is started.
        /// </summary>
        private static readonly Dictionary<McuMemoryMap, string> McuMemMappings = new Dictionary<McuMemoryMap, string>
        {
            { McuMemoryMap.Stm32MedDensity64K, "STM32_Med-density_64K" },
            { McuMemoryMap.Stm32MedDensity128K, "STM32_Med-density_128K" },
            { McuMemoryMap.Stm32F4_1024k,       "STM32F4_1024K" }
        };

        /// <summary>
        /// Only the digits after "COM" are kept, because the tool takes the port as a number after
        /// --pn.
        /// </summary>
        private readonly int _comPortNum;
        private readonly McuMemoryMap _memMap;

        public enum McuMemoryMap
        {
            Stm32MedDensity64K = 0,
            Stm32MedDensity128K = 1,
            Stm32F4_1024k = 2,
        }

        public StmProgrammer(string comPort, McuMemoryMap memMapping)
        {
            Match match = Regex.Match(comPort, @"^COM(\d+)$");

            if (match.Groups.Count != 2)
            {
                throw new ArgumentException(string.Format("The specified COM port ({0}) is not valid.", comPort));
            }

            // Group 1 holds the digits, so "COM7" parses to 7, while "com7" or "COM7 " does not
            // match the anchored pattern.
            if (!int.TryParse(match.Groups[1].Value, out _comPortNum))
            {
                throw new ArgumentException(string.Format("The specified COM port ({0}) cannot be parsed.", comPort));
            }

            _memMap = memMapping;
        }

        public void DisableReadProtection()
        {
            // Prepare command args
            var arg = string.Format("-c --pn {0} --br 115200 -i {1} -p --drp --dwp", _comPortNum, McuMemMappings[_memMap]);

            // Get the "current path"
            string exeFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            // Define the start-process command
            var psi = new ProcessStartInfo(System.IO.Path.Combine(exeFolderPath, StmProgrammerExePath), arg)
            {
                WindowStyle = ProcessWindowStyle.Normal,
                CreateNoWindow = true,
                UseShellExecute = true,
                RedirectStandardOutput = false
            };

            // Run it!
            using (Process proc = Process.Start(psi))
            {
                // Wait for process to finish
                while (!proc.HasExited)
                {
                    // Polling every 100 ms keeps this call blocking until the tool ends. ExitCode
                    // can only be read after exit, which ThrowIfFailed depends on.
                    Thread.Sleep(100);
                }

                ThrowIfFailed(proc);
            }
        }

        public void Program(string firmwareFileName, string optionsFileName)
        {
            // Prepare command args
            string arg;

            // With an options file, the tool erases all memory, downloads and verifies the
            // firmware, then applies option bytes from the second file. Without one, it first
            // clears read and write protection and passes --to 20000 before erasing, downloading
            // and verifying.
            if (optionsFileName != null)
            {
                // Each name is wrapped in quotes so paths with spaces stay one argument, which is
                // why QuoteSafe strips any embedded quotes first.
                arg = string.Format("-c --pn {0} --br 115200 -i {1} -e --all -d --fn \"{2}\" --v -o --set --fn \"{3}\"", _comPortNum, McuMemMappings[_memMap], QuoteSafe(firmwareFileName), QuoteSafe(optionsFileName));
            }
            else
            {
                arg = string.Format("-c --pn {0} --br 115200 --to 20000 -i {1} -p --drp --dwp -e --all -d --fn \"{2}\" --v", _comPortNum, McuMemMappings[_memMap], QuoteSafe(firmwareFileName));
            }

            // Get the "current path"
            string exeFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            // Define the start-process command
            var psi = new ProcessStartInfo(System.IO.Path.Combine(exeFolderPath, StmProgrammerExePath), arg)
            {
                WindowStyle = ProcessWindowStyle.Normal,
                CreateNoWindow = true,
                UseShellExecute = true,
                RedirectStandardOutput = false
            };

            // Run it!
            using (Process proc = Process.Start(psi))
            {
                // Wait for process to finish
                while (!proc.HasExited)
                {
                    Thread.Sleep(100);
                }

                ThrowIfFailed(proc);
            }
        }

        // The tool reports a failed protection change, erase, download or verify only through
        // its exit code
        private static void ThrowIfFailed(Process proc)
        {
            if (proc.ExitCode != 0)
            {
                throw new InvalidOperationException(string.Format("The flash loader failed with exit code {0}.", proc.ExitCode));
            }
        }

        // Keeps a file name from breaking out of its quoted command-line argument
        private static string QuoteSafe(string value)
        {
            // A null name passes through, and string.Format then renders it as empty, giving --fn
            // "".
            if (value == null)
            {
                return null;
            }

            // For example, C:\fw\a"b.hex becomes C:\fw\ab.hex.
            return value.Replace("\"", string.Empty);
        }
    }
}
