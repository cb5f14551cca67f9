/*
 * Command-line host for the library. The first argument picks IsJobValid ("check", with settings
 * path, work order and job number) or ForwardTransaction ("forward", with thirteen values). Each
 * prints the library's return value and exits with 0. Any other verb or argument count prints
 * usage and exits with 1.
 */
using System;
using ManagedCSharp;

namespace Example
{
    // Does the host program's part: calls the library with the path of a settings file.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "check")
            {
                Console.WriteLine("IsJobValid returned " + ManagedClass.IsJobValid(args[1], args[2], args[3]));
                return 0;
            }
            if (args.Length == 14 && args[0] == "forward")
            {
                // The clock is read once and every date field comes from it, so day of year, year,
                // month and time all describe the same instant.
                DateTime now = DateTime.Now;
                int result = ManagedClass.ForwardTransaction(args[1], args[2], args[3], args[4], args[5], args[6],
                    args[7], args[8], args[9], args[10], args[11], args[12],
                    args[13], now.DayOfYear.ToString(), now.ToString("yyyy"), now.ToString("yy"), now.ToString("MM"),
                    now.ToString("dd"), now.ToString("HH"), now.ToString("mm"), now.ToString("ss"));
                Console.WriteLine("ForwardTransaction returned " + result);
                return 0;
            }
            Console.WriteLine("Usage: check <settings.xml> <WO> <jobno>");
            Console.WriteLine("       forward <settings.xml> <TransNo> <WO> <jobno> <UserID> <UserName> <ReelNo> <SphereNo> <TankNo> <FluidName> <FluidPartNo> <Dvolume> <RVolume>");
            return 1;
        }
    }
}
