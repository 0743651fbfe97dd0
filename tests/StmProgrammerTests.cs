/*
 * These tests run StmProgrammer jobs and compare the command line the flash loader logged, with
 * each argument in brackets, against the expected one. They also check port-name checks,
 * memory-map names and how failures are reported. The constructor clears the log and the exit-code
 * variable before every test, so each test sees only its own run and a zero exit unless it sets
 * another code.
 */
namespace TorteDex.Equipment.Programmer.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;
    using McuMemoryMap = TorteDex.Equipment.Programmer.StmProgrammer.McuMemoryMap;

    /// <summary>
    /// Drives StmProgrammer as a caller does and reads the command line that the flash-loader
    /// stand-in logged beside itself. The tests share that log, so they stay in this one class.
    /// </summary>
    public class StmProgrammerTests
    {
        /// <summary>
        /// The log is looked up beside the built assembly under Resources, so it follows wherever
        /// the test output is placed.
        /// </summary>
        private readonly string _logPath = Path.Combine(
            Path.GetDirectoryName(typeof(StmProgrammer).Assembly.Location),
            "Resources", "STM Flash Loader", "STMFlashLoader.log");

        public StmProgrammerTests()
        {
            // Removing the last log lets LoggedRun tell a missing run from an earlier test's run.
            File.Delete(_logPath);
            // Environment variables are process-wide, so a failure code set by one test would leak
            // into the next without this reset.
            Environment.SetEnvironmentVariable("STMFLASHLOADER_EXIT_CODE", null);
        }

        [Fact]
        public void DisableReadProtectionLiftsReadAndWriteProtection()
        {
            new StmProgrammer("COM7", McuMemoryMap.Stm32MedDensity64K).DisableReadProtection();

            Assert.Equal("[-c] [--pn] [7] [--br] [115200] [-i] [STM32_Med-density_64K] [-p] [--drp] [--dwp]", LoggedRun());
        }

        [Fact]
        public void ProgramWithOptionsFileErasesDownloadsVerifiesAndSetsOptionBytes()
        {
            new StmProgrammer("COM3", McuMemoryMap.Stm32F4_1024k).Program("fw.hex", "options.txt");

            Assert.Equal("[-c] [--pn] [3] [--br] [115200] [-i] [STM32F4_1024K] [-e] [--all] [-d] [--fn] [fw.hex] [--v] [-o] [--set] [--fn] [options.txt]", LoggedRun());
        }

        [Fact]
        public void ProgramWithoutOptionsFileLiftsProtectionBeforeErasing()
        {
            new StmProgrammer("COM12", McuMemoryMap.Stm32MedDensity128K).Program("my fw.hex", null);

            // Without an options file the line gains a 20000 timeout and the protection-lifting
            // flags before the erase; the options-file run above has neither.
            Assert.Equal("[-c] [--pn] [12] [--br] [115200] [--to] [20000] [-i] [STM32_Med-density_128K] [-p] [--drp] [--dwp] [-e] [--all] [-d] [--fn] [my fw.hex] [--v]", LoggedRun());
        }

        [Fact]
        public void FailedFlashLoaderRunIsReportedByBothJobs()
        {
            var programmer = new StmProgrammer("COM7", McuMemoryMap.Stm32MedDensity64K);
            // The failure code is set only after construction, so both jobs must fail at run time.
            Environment.SetEnvironmentVariable("STMFLASHLOADER_EXIT_CODE", "1");

            Assert.Throws<InvalidOperationException>(() => programmer.DisableReadProtection());
            Assert.Throws<InvalidOperationException>(() => programmer.Program("fw.hex", null));
        }

        [Theory]
        [InlineData(McuMemoryMap.Stm32MedDensity64K, "STM32_Med-density_64K")]
        [InlineData(McuMemoryMap.Stm32MedDensity128K, "STM32_Med-density_128K")]
        [InlineData(McuMemoryMap.Stm32F4_1024k, "STM32F4_1024K")]
        public void EachMemoryMapReachesTheLoaderUnderItsOwnName(McuMemoryMap map, string loaderName)
        {
            new StmProgrammer("COM1", map).Program("fw.hex", "options.txt");

            // Only the -i pair is checked, so the rest of the line cannot hide a wrong map name.
            Assert.Contains("[-i] [" + loaderName + "]", LoggedRun());
        }

        [Theory]
        [InlineData("com7")]
        [InlineData(" COM7")]
        [InlineData("COMx")]
        [InlineData("COM99999999999")]
        public void PortNameThatIsNotComAndANumberIsRejected(string comPort)
        {
            // The cases are lowercase, a leading space, no digits and an overlong number.
            Assert.Throws<ArgumentException>(() => new StmProgrammer(comPort, McuMemoryMap.Stm32MedDensity64K));
        }

        [Fact]
        public void QuoteInFileNameIsDroppedSoTheNameStaysOneArgument()
        {
            new StmProgrammer("COM7", McuMemoryMap.Stm32MedDensity64K).Program("a\" b.hex", "c\" d.txt");

            // The quote is removed, so "a\" b.hex" is logged as the single argument "a b.hex".
            Assert.EndsWith("[--fn] [a b.hex] [--v] [-o] [--set] [--fn] [c d.txt]", LoggedRun());
        }

        // The one command line that the stand-in logged since the test began
        private string LoggedRun()
        {
            // Single throws when the log holds no line or more than one, so a missing or extra run
            // fails the test.
            return File.ReadAllLines(_logPath).Single();
        }
    }
}
