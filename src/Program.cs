using System;
using System.IO;

namespace Calvirix.Hipaa.App.DeIdentify
{
    internal static class Program
    {
        /// <summary>
        /// Returns 0 when the masked copy is written, 1 when the input could not be parsed and the
        /// output holds the JustISA dump instead, and 2 on a usage error.
        /// </summary>
        internal static int Main(string[] args)
        {
            if (args.Length != 2 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("Usage: DeIdentify <input> <output>");
                return 2;
            }
            try
            {
                DeIdentity.Execute(args[0], args[1]);
            }
            catch (Exception ex)
            {
                JustISA.Save256Char(ex, args[0], args[1]);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
