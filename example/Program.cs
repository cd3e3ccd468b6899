// Example caller of the library: archive a folder, extract an archive, or explain a return code.
using System;
using Lantevan.WinNcc.NativeInterop;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                // With no arguments the switch gets an empty string and reaches the usage error
                // instead of indexing past the array.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "archive":
                        // A missing second or third argument throws IndexOutOfRangeException here,
                        // which the catch below turns into a printed message and exit code 1.
                        Archiver.Archive(args[1], args[2]);
                        Console.WriteLine(args[2]);
                        break;
                    case "extract":
                        Archiver.Extract(args[1], args[2]);
                        Console.WriteLine(args[2]);
                        break;
                    case "explain":
                        // A code that int.Parse cannot read throws FormatException and ends the
                        // same way, with exit code 1.
                        Console.WriteLine(VeldetoApiWrapper.GetVeldetoReturnCodeExplanation(int.Parse(args[1])));
                        break;
                    default:
                        throw new ArgumentException("usage: archive <folder> <archive.lzh> | extract <archive.lzh> <folder> | explain <code>");
                }
                return 0;
            }
            catch (Exception error)
            {
                // Only the message is printed, so a usage error and a failed archive run look
                // alike apart from their text.
                Console.WriteLine(error.Message);
                return 1;
            }
        }
    }
}
