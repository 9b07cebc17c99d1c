/*
 * Runs Program.Main end to end against temporary files and checks both its exit code and what it
 * writes. On a good parse, the expected lines show values replaced by runs of x and 1, while
 * segment IDs, qualifiers and version codes stay as they are. On a failure, Main returns 1 and the
 * output file holds a dump with headers, the parser error and an End of File trailer. Each test
 * instance writes in.x12 and reads out.txt in its own temporary directory, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Calvirix.Hipaa.App.DeIdentify
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Expected output for the claim837.x12 sample, one entry per line, compared after Lines
        /// splits the output.
        /// </summary>
        private static readonly string[] _masked837 =
        {
            "ISA*11*xxxxxxxxxx*11*xxxxxxxxxx*xx*xxxxxxxxxxxxxxx*xx*xxxxxxxxxxxxxxx*111111*1111*^*00501*000000905*1*x*:~",
            "GS*HC*xxxxxxxxxxx*xxxxxxxxxx*20111111*1111*905*X*005010X222A1~",
            "ST*837*0001*005010X222A1~",
            "BHT*0019*11*111111*20111111*1111*xx~",
            "HL*1**22*0~",
            "NM1*IL*1*xxx*xxxx****xx*xxxxxxxxxx~",
            "N3*xxxxxxxxxxxxxxx~",
            "DMG*D8*20111111*x~",
            "CLM*11111111*111.11***11:x:1*x*x*x*x~",
            "DTP*434*RD8*20111111-20111111~",
            "HI*ABK:xxxx*BH:xx:D8:20111111~",
            "SE*10*0001~",
            "GE*1*905~",
            "IEA*1*000000905~",
        };

        /// <summary>
        /// xUnit builds a new instance for each test, so tests never share files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("deidentify").FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static string Sample()
        {
            // Carriage returns are stripped so the later Replace calls only need to handle "\n".
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "claim837.x12")).Replace("\r", "");
        }

        private int Run(string input, out string output)
        {
            string inFile = Path.Combine(_dir, "in.x12");
            string outFile = Path.Combine(_dir, "out.txt");
            File.WriteAllText(inFile, input);
            int rc = Program.Main(new[] { inFile, outFile });
            // Read even when rc is 1, because the dump is written to the output path too.
            output = File.ReadAllText(outFile);
            return rc;
        }

        private static string[] Lines(string output)
        {
            // RemoveEmptyEntries makes the comparison ignore CRLF versus LF and any trailing
            // newline.
            return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void MasksInterchange()
        {
            Assert.Equal(0, Run(Sample(), out string output));
            Assert.Equal(_masked837, Lines(output));
        }

        [Fact]
        public void DumpsInputTooSmall()
        {
            Assert.Equal(1, Run("ISA*00*", out string output));
            Assert.Contains("HIPAA EDI headers:", output);
            Assert.Contains("XXX*88*%%0000%%", output);
            Assert.Contains("Parser error:" + Environment.NewLine + "EDI file is too small.", output);
            Assert.EndsWith("End of File" + Environment.NewLine, output);
        }

        [Fact]
        public void ReadsSeparatorsFromIsa()
        {
            // Swaps the element and component separators and drops the "~" terminator, so the run
            // passes only if delimiters are read from the ISA segment; the expected lines get the
            // same swap.
            Func<string, string> swap = s => s.Replace('*', '|').Replace(':', '>').Replace("~", "");
            Assert.Equal(0, Run(swap(Sample()), out string output));
            Assert.Equal(_masked837.Select(swap), Lines(output));
        }

        [Fact]
        public void ReadsBlockedFile()
        {
            string flat = Sample().Replace("\n", "");
            // The whole interchange is cut into 80-character records, so segments straddle line
            // breaks.
            string blocked = String.Join("\n", flat.Chunk(80).Select(line => new String(line)));
            Assert.Equal(0, Run(blocked, out string output));
            Assert.Equal(_masked837, Lines(output));
        }

        /// <summary>
        /// The second case moves one space from the sender ID to the receiver ID, keeping the ISA
        /// length but making the sender ID 14 characters.
        /// </summary>
        [Theory]
        [InlineData("SUBMITTERID ", "SUBMITTERID\t", "Invalid CTRL character at 47 th char in ISA segment.")]
        [InlineData("SUBMITTERID    *ZZ*RECEIVERID     ", "SUBMITTERID   *ZZ*RECEIVERID      ",
            "Invalid ISA segment, Sender Interchange ID has incorrect length:14")]
        public void ReportsBadIsa(string field, string replacement, string reason)
        {
            Assert.Equal(1, Run(Sample().Replace(field, replacement), out string output));
            Assert.Contains("Parser error:" + Environment.NewLine + reason, output);
        }
    }
}
