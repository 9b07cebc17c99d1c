/*
 * Reads an X12 interchange file into a list of segment strings. The constructor first calls
 * CheckEdiFile, which reads the start of the file, locates the fixed-width 106-character ISA
 * header and checks its 17 element lengths. It then sets the element, component, repetition and
 * segment delimiters from fixed ISA positions. Only after that does the constructor reopen the
 * file and split it on the segment delimiter, so the delimiter properties must be set before any
 * reading. JustISA is separate: it writes a masked dump of a file's first 256 characters and the
 * message chain of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Calvirix.Hipaa.App.DeIdentify
{
    // HIPAA target file
    internal class CEdiFile
    {
        /// <summary>
        /// Path given to the constructor; CheckEdiFile reopens the file through it, so it must be
        /// assigned before that call.
        /// </summary>
        public String Name
        {
            get; private set;
        }

        /// <summary>
        /// Length of the underlying stream in bytes, set by CheckEdiFile; files longer than
        /// Int32.MaxValue are rejected there.
        /// </summary>
        public int Size
        {
            get; private set;
        }

        /// <summary>
        /// Trimmed, non-empty segments in file order, without their terminators; elements are still
        /// joined by DeDelimiter.
        /// </summary>
        public List<String> Segments
        {
            get; private set;
        }

        /// <summary>
        /// Starts as '~' and is then replaced by ISA position 105; a value of '\r' or '\n' switches
        /// the constructor to line-by-line reading.
        /// </summary>
        public char SegmentDelimiter
        {
            get; private set;
        }

        public char DeDelimiter
        {
            get; private set;
        }

        public char ComponentDeDelimiter
        {
            get; private set;
        }

        /// <summary>
        /// Taken from ISA position 82, or '\0' when that character is a letter or digit. Unlike the
        /// other delimiters it has a public setter.
        /// </summary>
        public char RepeatingDelimiter
        {
            get; set;
        }

        /// <summary>
        /// True when a CR or LF was found among positions 22 to 89 of the trimmed header, meaning
        /// the ISA is broken across lines and the breaks must be skipped to rebuild it.
        /// </summary>
        public bool BlockedFile
        {
            get; private set;
        }

        /// <summary>
        /// HIPAA EDI file
        /// </summary>
        public CEdiFile(String sFile)
        {
            Name = sFile;
            this.Segments = new List<String>();

            // Check file and initialize segment delimiter...
            CheckEdiFile();

            // Line-break terminators need a different read loop, because in the other mode CR and
            // LF are discarded as noise and could never end a segment.
            bool basicLine = ((SegmentDelimiter == '\r') || (SegmentDelimiter == '\n'));

            using (StreamReader myOpenFile = new StreamReader(sFile))
            {
                StringBuilder line = new StringBuilder(1024);

                while (!myOpenFile.EndOfStream)
                {
                    line.Clear();
                    if (basicLine)
                    {
                        // One line per pass; a CRLF pair yields an empty line on the second pass,
                        // which the Length check below drops.
                        while (true)
                        {
                            int i = myOpenFile.Read();
                            if (i < 0)
                                break;
                            char c = (char)i;
                            if (c == '\r' || c == '\n')
                                break;

                            line.Append(c);
                        }
                    }
                    else
                    {
                        // Read up to the segment delimiter, skipping line breaks...
                        while (true)
                        {
                            // Characters are read one at a time so that line breaks inside a
                            // segment are removed; the last segment is still kept if the file ends
                            // without a delimiter.
                            int i = myOpenFile.Read();
                            if (i < 0)
                                break;
                            char c = (char)i;
                            if (c == '\r' || c == '\n')
                                continue;
                            if (c == SegmentDelimiter)
                                break;
                            line.Append(c);
                        }
                    }

                    // Trim also strips spaces and tabs at both ends. For example, " NM1*IL " is
                    // stored as "NM1*IL".
                    String s = line.ToString().Trim();

                    if (s.Length > 0)
                        Segments.Add(s);

                } // end of while
            } // end of using

        }

        /// <summary>
        /// Fills the delimiter and size properties and throws on any header that does not match the
        /// fixed ISA layout. Defaults are set first so the properties hold known values even if a
        /// later check throws.
        /// </summary>
        private void CheckEdiFile()
        {
            this.Size = 0;
            this.DeDelimiter = '*';
            this.SegmentDelimiter = '~';
            this.ComponentDeDelimiter = ':';

            // first 128 char of trimmed input data
            char[] sbFirst128Char = new char[128];
            using (StreamReader myOpenFile = new StreamReader(this.Name))
            {

                // Read first 256 chars...
                char[] sTmp = new char[256];
                // Size is an int, so longer streams are rejected before Convert.ToInt32 could
                // overflow.
                if (myOpenFile.BaseStream.Length > System.Int32.MaxValue)
                    throw new Exception("EDI File exceed 2TB size.");

                this.Size = Convert.ToInt32(myOpenFile.BaseStream.Length);

                // Read may return fewer than 256 characters; only count entries are examined.
                int count = myOpenFile.Read(sTmp, 0, 256);
                // Leading spaces, CR and LF are skipped. Once the first
                // other character is seen, everything after it, line breaks included, is copied.
                bool skipLeading = true;
                // remove begin eol/cr
                int j = 0;
                for (int i = 0; i < count; i++)
                {
                    char c = sTmp[i];
                    if (skipLeading)
                    {
                        if (c == ' ' || c == '\n' || c == '\r')
                            continue;
                        else
                            skipLeading = false;
                    }
                    sbFirst128Char[j] = c;
                    j++;
                    // Only the first 128 non-leading characters are kept; the ISA needs 106, and
                    // the spare room allows for line breaks in a blocked file.
                    if (j >= 128)
                        break;
                }

                // Fewer than 128 usable characters among the first 256 read means no complete
                // header can be present.
                if (j < 128)
                    throw new Exception("EDI file is too small.");
            }

            // Any control character in this window is fatal unless it is CR or LF; the first CR or
            // LF stops the scan and marks the file as blocked.
            for (int i = 22; i < 90; i++)
            {
                if (Char.IsControl(sbFirst128Char[i]))
                {
                    if (sbFirst128Char[i] == '\n' || sbFirst128Char[i] == '\r')
                    {
                        this.BlockedFile = true;
                        break;
                    }
                    else
                    {
                        throw new Exception("Invalid CTRL character at " + (i + 1).ToString() + " th char in ISA segment.");
                    }
                }

            }
            char[] sbISA = new char[106];
            int isaLength = 0;
            if (this.BlockedFile)
            {
                // Only the first 120 buffered characters are scanned, so if more than 14 of them
                // are line breaks the count stays below 106 and the check below throws.
                for (int i = 0; i < 120; i++)
                {
                    char c = sbFirst128Char[i];
                    if (c == '\n' || c == '\r')
                        continue;
                    sbISA[isaLength++] = c;
                    if (isaLength == 106)
                        break;
                }
            }
            else
            {
                // Unblocked headers are taken as the first 106 characters exactly.
                for (int i = 0; i < 106; i++)
                {
                    sbISA[isaLength++] = sbFirst128Char[i];
                }
            }
            if (isaLength != 106)
                throw new Exception("Invalid ISA segment detected.");


            // file seems to have a valid ISA segment...
            if (new String(sbISA, 0, 3).ToUpper() != "ISA")
                throw new Exception("ISA Segemnt not found in the input file");

            // Fixed ISA offsets: 3 is the character right after "ISA", 104 and 105 are the last
            // two characters of the 106.
            this.DeDelimiter = sbISA[3];
            this.ComponentDeDelimiter = sbISA[104];
            this.SegmentDelimiter = sbISA[105];
            // A letter or digit in this position is treated as "no repetition separator" and
            // stored as '\0'.
            if (Char.IsLetterOrDigit(sbISA[82]))
                this.RepeatingDelimiter = '\0';
            else
                this.RepeatingDelimiter = sbISA[82];
            String sISA = new String(sbISA);
            // A valid header yields exactly 17 parts: the "ISA" ID plus 16 elements. Any extra
            // delimiter inside an element changes the count and is rejected here.
            String[] elements = sISA.Split(this.DeDelimiter);
            if (elements.Length != 17)
            {
                throw new Exception("Invalid ISA segment, incorrect number of fields.");
            }
            // Holds the name of the first element with a wrong length; the loop throws as soon as
            // it is set.
            String fmessage = null;
            for (int i = 0; i < 17; i++)
            {
                int len = elements[i].Length;
                switch (i)
                {
                    case 0:
                        if (len != 3)
                            fmessage = "ISA segment ID";
                        break;
                    case 1:
                        if (len != 2)
                            fmessage = "Authorization Qualifier";
                        break;
                    case 2:
                        if (len != 10)
                            fmessage = "Authorization Information";
                        break;
                    case 3:
                        if (len != 2)
                            fmessage = "Security Information Qualifier";
                        break;
                    case 4:
                        if (len != 10)
                            fmessage = "Security Information";
                        break;
                    case 5:
                        if (len != 2)
                            fmessage = "Sender Interchange ID Qualifier";
                        break;
                    case 6:
                        if (len != 15)
                            fmessage = "Sender Interchange ID";
                        break;
                    case 7:
                        if (len != 2)
                            fmessage = "Receiver Interchange ID Qualifier";
                        break;
                    case 8:
                        if (len != 15)
                            fmessage = "Receiver Interchange ID";
                        break;
                    case 9:
                        if (len != 6)
                            fmessage = "Interchange Date";
                        break;
                    case 10:
                        if (len != 4)
                            fmessage = "Interchange Time";
                        break;
                    case 11:
                        if (len != 1)
                            fmessage = "Repetition Separator";
                        break;
                    case 12:
                        if (len != 5)
                            fmessage = "Interchange Control Version Number";
                        break;
                    case 13:
                        if (len != 9)
                            fmessage = "Interchange Control Number";
                        break;
                    case 14:
                        if (len != 1)
                            fmessage = "Ack Requested flag";
                        break;
                    case 15:
                        if (len != 1)
                            fmessage = "Usage Indicator";
                        break;
                    // The last part holds both the component separator and the segment terminator,
                    // since the 106 characters include position 105; for example ":~" has length
                    // 2.
                    case 16:
                        if (len != 2)
                            fmessage = "Component Element Separator";
                        break;
                }
                // The message reports the element name and its actual length, e.g. "Interchange
                // Date has incorrect length:5".
                if (fmessage != null)
                    throw new Exception(String.Format("Invalid ISA segment, {0} has incorrect length:{1}", fmessage, len));
            }
        }
    }
    /// <summary>
    /// Produces a diagnostic report that shows a file's header layout with letters and digits
    /// masked, followed by the parser error messages.
    /// </summary>
    class JustISA
    {
        /// <summary>
        /// Overwrites outFile with the masked first 256 characters of inFile, then every message in
        /// the exception chain of ex, outermost first.
        /// </summary>
        internal static void Save256Char(Exception ex, string inFile, string outFile)
        {
            if (File.Exists(outFile))
                File.Delete(outFile);
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(outFile))
            {
                sw.WriteLine(Environment.NewLine + "HIPAA EDI headers:");

                using (StreamReader sr = File.OpenText(inFile))
                {
                    char[] ss = new char[256];
                    // The return value is not checked, so array slots beyond what was read stay
                    // '\0' and come out as the escaped form below.
                    sr.Read(ss, 0, 256); // 128 will hold ISA
                    int j = 0;
                    for (int i = 0; i < 256; i++)
                    {
                        char c = ss[i];
                        // Digits become '8' and letters 'x' or 'X' by case, so lengths and
                        // delimiter positions stay visible while the values do not.
                        if (Char.IsDigit(c))
                        {
                            sw.Write("8");
                        }
                        else if (Char.IsLetter(c))
                        {
                            if (Char.IsLower(c))
                                sw.Write("x");
                            else
                                sw.Write("X");
                        }
                        else if (c == ' ' || Char.IsPunctuation(c) || Char.IsSymbol(c))
                        {
                            sw.Write(c);
                        }
                        else
                        {
                            int c1 = c;
                            // Any other character, including CR, LF and '\0', is written as its
                            // code in four lowercase hex digits between literal "%%" pairs; CR
                            // gives "%%000d%%".
                            sw.Write(String.Format("%%{0,4:x4}%%", c1));
                        }
                        // The counter is tested before it is incremented, so a "<eol>" marker and
                        // a new line follow every 50 characters.
                        if (j++ >= 49)
                        {
                            sw.Write("<eol>" + Environment.NewLine);
                            j = 0;
                        }
                    }
                }

                sw.WriteLine(Environment.NewLine + Environment.NewLine + "Parser error:");
                // Inner exceptions are walked until null so that wrapped parser errors are all
                // listed.
                for (; ex != null; ex = ex.InnerException)
                {
                    sw.WriteLine(ex.Message);
                }
                sw.WriteLine("End of File");
            }
        }
    }
}
