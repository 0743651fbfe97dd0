namespace TorteDex.Equipment.Programmer.Example
{
    using System;

    /// <summary>
    /// Example.exe &lt;COMn&gt; &lt;map&gt; [firmware [options]]: with no firmware it lifts the chip's
    /// read and write protection; with firmware it programs it, with the options file when one is given.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 4)
            {
                Console.Error.WriteLine("usage: Example.exe <COMn> <map> [firmware [options]]");
                Console.Error.WriteLine("map: " + string.Join(", ", Enum.GetNames(typeof(StmProgrammer.McuMemoryMap))));
                return 1;
            }

            var map = (StmProgrammer.McuMemoryMap)Enum.Parse(typeof(StmProgrammer.McuMemoryMap), args[1]);
            var programmer = new StmProgrammer(args[0], map);

            if (args.Length == 2)
            {
                programmer.DisableReadProtection();
            }
            else
            {
                programmer.Program(args[2], args.Length == 4 ? args[3] : null);
            }

            return 0;
        }
    }
}
