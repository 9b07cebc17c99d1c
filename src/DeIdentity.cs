/*
 * De-identifies an X12 file by rewriting each segment with its data masked. Execute parses the
 * input with CEdiFile, splits each segment on the element delimiter and looks up a handler by
 * segment ID; IDs that are not registered go to ScrambleAll. Handlers change the element array in
 * place. Values are replaced with strings of the same length ('1' for numbers, 'x' for text)
 * through scrambleData, or with the fixed _cannedDate. Some handlers keep chosen positions, such
 * as qualifiers or ISA control fields, unchanged. The rewritten segments are joined with the
 * file's own delimiters and appended to the output in chunks.
 */
namespace Calvirix.Hipaa.App.DeIdentify
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    internal static class DeIdentity
    {
        /// <summary>
        /// Eight-character CCYYMMDD value written over date elements, so every masked date in the
        /// output is the same.
        /// </summary>
        private static string _cannedDate = "20111111";
        /// <summary>
        /// Handler signature: a[0] is the segment ID and the handler rewrites a[1..] in place; edi
        /// supplies the component delimiter.
        /// </summary>
        private delegate void ScrambleFunc(String[] a, CEdiFile edi);

        /// <summary>
        /// Lookup uses the default case-sensitive comparer on the exact segment ID. HL, LX, IEA,
        /// GE, ST and SE are mapped to ScrambleNone, so they pass through unchanged.
        /// </summary>
        private static Dictionary<string, ScrambleFunc> ScrambleFunctions = new Dictionary<string, ScrambleFunc>
        {
            { "BHT", ScrambleBHT},
            { "N1",  ScrambleN1},
            { "NM1", ScrambleN1},
            { "REF", ScrambleN1},
            { "AMT", ScrambleN1},
            { "QTY", ScrambleN1},
            { "LQ",  ScrambleN1},
            { "PER", ScrambleN1},
            { "CUR", ScrambleN1},
            { "PRV", ScrambleN1},
            { "PWK", ScrambleN1},
            { "CN1", ScrambleN1},
            { "K3",  ScrambleN1},
            { "NTE", ScrambleN1},
            { "CRC", ScrambleN1},
            { "HCP", ScrambleN1},
            { "SBR", ScrambleN1},
	
            { "DTM", ScrambleDTM},
            { "BPR", ScrambleBPR},
            { "PAT", ScramblePAT},
            { "DMG", ScrambleDMG},
            { "DTP", ScrambleDTP},
            { "HI",  ScrambleHI},
            { "HL",  ScrambleNone},
            { "LX",  ScrambleNone},
            { "TRN", ScrambleN1},
            { "SVC", ScrambleSVC},
            { "STC", ScrambleSTC},
            { "BGN", ScrambleBGN},
            { "DSB", ScrambleN1},
            { "HD",  ScrambleN1},
            { "PLA", ScramblePLA},
            { "COB", ScrambleN1},
            { "LS" , ScrambleN1},
            { "LE" , ScrambleN1},	
            { "ISA", ScrambleISA},
            { "IEA", ScrambleNone},
            { "GS", ScrambleGS},
            { "GE", ScrambleNone},
            { "ST", ScrambleNone},
            { "SE", ScrambleNone}
        };

        /// <summary>
        /// Rewrites infile to outfile segment by segment.
        /// </summary>
        public static void Execute(string infile, string outfile)
        {
            // Output is built with AppendAllText, so a stale file must be removed first or the new
            // text would be added after it.
            if (File.Exists(outfile))
                File.Delete(outfile);
            CEdiFile edi = new CEdiFile(infile);
            StringBuilder sb = new StringBuilder(10500);
            foreach (string line in edi.Segments)
            {
                if (String.IsNullOrEmpty(line))
                    continue;
                String[] elements = line.Split(edi.DeDelimiter);
                // Dispatch on the segment ID; an unknown ID such as "CLM" falls back to masking
                // every element after the ID.
                if (ScrambleFunctions.ContainsKey(elements[0]))
                {
                    ScrambleFunctions[elements[0]](elements, edi);
                }
                else
                {
                    ScrambleAll(elements, edi);
                }

                // Rejoining with the same delimiter works because handlers keep the element count;
                // for example "NM1*IL*1*SMITH" comes out as "NM1*IL*1*xxxxx".
                string s = string.Join(edi.DeDelimiter.ToString(), elements);

                // When the terminator is a line break, the NewLine below already ends the segment,
                // so no delimiter is added.
                if (edi.SegmentDelimiter != '\r' && edi.SegmentDelimiter != '\n')
                    s += edi.SegmentDelimiter.ToString();
                sb.Append(s + Environment.NewLine);
                // Flushes once the buffer passes 10,240 characters to keep memory bounded on large
                // files.
                if (sb.Length > 1024 * 10)
                {
                    File.AppendAllText(outfile, sb.ToString());
                    sb.Clear();
                }
            }
            // Writes whatever is left; this also creates the output file when the input had no
            // segments to write.
            File.AppendAllText(outfile, sb.ToString());
        }

        
        private static void ScrambleNone(String[] a, CEdiFile edi)
        {
            // no change
        }

        /// <summary>
        /// Default for unregistered segments: every element after the ID is masked, component by
        /// component.
        /// </summary>
        private static void ScrambleAll(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
            }
        }

        /// <summary>
        /// Leaves elements 11, 12, 13 and 16 as they were and masks the others. Masking keeps each
        /// length, so the header stays 106 characters wide and can still be parsed by CEdiFile.
        /// </summary>
        private static void ScrambleISA(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 11 || i == 12 || i == 13 || i == 16)
                    continue;
                else
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
            }
        }

        /// <summary>
        /// Changes only elements 2 to 5, with element 4 set to the canned date. The segment must
        /// have at least six elements, otherwise indexing throws.
        /// </summary>
        private static void ScrambleGS(String[] a, CEdiFile edi)
        {
            a[2] = scrambleDataElement(a[2], edi.ComponentDeDelimiter);
            a[3] = scrambleDataElement(a[3], edi.ComponentDeDelimiter);
            a[4] = _cannedDate;
            a[5] = scrambleDataElement(a[5], edi.ComponentDeDelimiter);
        }

        /// <summary>
        /// Shared by most segments: element 1, usually a qualifier or code, is kept and the rest
        /// are masked.
        /// </summary>
        private static void ScrambleN1(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    // no change
                }
                else
                {
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
                }
            }
        }

        /// <summary>
        /// Only element 2 is replaced, and only when present and non-empty, so empty optional dates
        /// stay empty.
        /// </summary>
        private static void ScrambleDTM(String[] a, CEdiFile edi)
        {
            if (a.Length <= 2 || String.IsNullOrEmpty(a[2]))
            {
                return;
            }
            a[2] = _cannedDate;
        }

        /// <summary>
        /// Masks every element, including element 1, except element 16, which becomes the canned
        /// date.
        /// </summary>
        private static void ScrambleBPR(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 16)
                {
                    a[i] = _cannedDate;
                }
                else
                {
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
                }
            }
        }

        /// <summary>
        /// Keeps element 1, sets element 4 to the canned date and masks the others.
        /// </summary>
        private static void ScrambleBHT(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    // no change
                }

                else if (i == 4)
                {
                    a[i] = _cannedDate;
                }
                else
                {
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
                }
            }
        }

        /// <summary>
        /// Keeps elements 1 and 5, sets element 6 to the canned date and masks the rest.
        /// </summary>
        private static void ScramblePAT(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1 || i == 5)
                {
                }   // no change
                else if (i == 6)
                    a[i] = _cannedDate;
                else
                {
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
                }
            }
        }

        /// <summary>
        /// Keeps element 1, replaces element 2 with the canned date and masks the rest.
        /// </summary>
        private static void ScrambleDMG(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    // no change
                }

                else if (i == 2)
                {
                    a[i] = _cannedDate;
                }
                else
                {
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
                }
            }
        }


        /// <summary>
        /// Element 2 is the date format qualifier and element 3 the date; segments with fewer than
        /// four parts are left alone.
        /// </summary>
        private static void ScrambleDTP(String[] a, CEdiFile edi)
        {
            if (a.Length < 4)
            {
                return;
            }
            switch (a[2])
            {
                case "D8":
                    a[3] = _cannedDate;
                    break;
                case "RD8":
                    // A range qualifier gets a range value, "20111111-20111111"; any other
                    // qualifier gets a single date.
                    a[3] = _cannedDate + "-" + _cannedDate;
                    break;
                default:
                    a[3] = _cannedDate;
                    break;
            }
        }

        /// <summary>
        /// Each element is treated as a composite and passed to ScrambleC022.
        /// </summary>
        private static void ScrambleHI(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                a[i] = ScrambleC022(a[i], edi);
            }
        }

        /// <summary>
        /// Component 0 is kept and component 2 is kept but remembered, because it decides how
        /// component 3 is replaced. The other components are masked. For example "BK:4019" becomes
        /// "BK:1111" and "BH:01:D8:20200101" becomes "BH:11:D8:20111111".
        /// </summary>
        private static String ScrambleC022(string c, CEdiFile edi)
        {
            if (String.IsNullOrEmpty(c))
                return "";
            string[] a = c.Split(edi.ComponentDeDelimiter);
            string pt = null;
            for (int i = 0; i < a.Length; i++)
            {
                if (i == 0)
                {
                    // no change
                }
                else if (i == 2)
                {
                    pt = a[2];
                }
                else if (i == 3)
                {
                    // Component 3 is always handled after component 2 in this loop, so pt already
                    // holds the qualifier, or null when there is none.
                    if (pt == "RD8")
                    {
                        a[3] = _cannedDate + "-" + _cannedDate;
                    }
                    else
                    {
                        a[3] = _cannedDate;
                    }
                }
                else
                {
                    a[i] = scrambleData(a[i]);
                }
            }
            return String.Join(edi.ComponentDeDelimiter.ToString(), a);
        }

        /// <summary>
        /// Element 1 is a composite handled by ScrambleC003; the other elements go through the
        /// generic per-component masking.
        /// </summary>
        private static void ScrambleSVC(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    a[i] = ScrambleC003(a[i], edi);
                }
                else
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
            }
        }

        /// <summary>
        /// Keeps component 0 and masks each later component; an empty composite returns "".
        /// </summary>
        private static String ScrambleC003(string c, CEdiFile edi)
        {
            if (String.IsNullOrEmpty(c))
                return "";
            string[] a = c.Split(edi.ComponentDeDelimiter);
            for (int i = 0; i < a.Length; i++)
            {
                if (i == 0)
                {
                    // no change
                }
                else
                {
                    a[i] = scrambleData(a[i]);
                }
            }
            return String.Join(edi.ComponentDeDelimiter.ToString(), a);
        }

        /// <summary>
        /// Element 1 goes to ScrambleC043, element 2 becomes the canned date and the rest are
        /// masked.
        /// </summary>
        private static void ScrambleSTC(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    a[i] = ScrambleC043(a[i], edi);
                }
                else if(i==2)
                {
                    a[i] = _cannedDate;
                }
                else
                    a[i] = scrambleDataElement(a[i], edi.ComponentDeDelimiter);
            }
        }

        /// <summary>
        /// Same rule as ScrambleC003: the first component is kept and the rest are masked.
        /// </summary>
        private static String ScrambleC043(string c, CEdiFile edi)
        {
            if (String.IsNullOrEmpty(c))
                return "";
            string[] a = c.Split(edi.ComponentDeDelimiter);
            for (int i = 0; i < a.Length; i++)
            {
                if (i == 0)
                {
                    // no change
                }
                else
                {
                    a[i] = scrambleData(a[i]);
                }
            }
            return String.Join(edi.ComponentDeDelimiter.ToString(), a);
        }

        /// <summary>
        /// Keeps element 1 and puts the canned date in element 3. Other elements go straight to
        /// scrambleData without being split on the component delimiter, so any delimiter inside
        /// them is masked as text.
        /// </summary>
        private static void ScrambleBGN(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    // no change
                }
                else if (i == 3)
                {
                    a[i] = _cannedDate;
                }
                else
                {
                    a[i] = scrambleData(a[i]);
                }
            }
        }

        /// <summary>
        /// Same positions as ScrambleBGN: element 1 kept, element 3 dated, the rest masked whole.
        /// </summary>
        private static void ScramblePLA(String[] a, CEdiFile edi)
        {
            for (int i = 1; i < a.Length; i++)
            {
                if (i == 1)
                {
                    // no change
                }
                else if (i == 3)
                {
                    a[i] = _cannedDate;
                }
                else
                {
                    a[i] = scrambleData(a[i]);
                }
            }
        }

        /// <summary>
        /// Masks an element while keeping its component delimiters in place, e.g. "AB:12" becomes
        /// "xx:11".
        /// </summary>
        private static string scrambleDataElement(String s, char ComponentDeDelimiter)
        {
            if (s.IndexOf(ComponentDeDelimiter) < 0)
            {
                return scrambleData(s);
            }
            else
            {
                String[] arr = s.Split(ComponentDeDelimiter);
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = scrambleData(arr[i]);
                }
                return String.Join(ComponentDeDelimiter.ToString(), arr);
            }
        }

        /// <summary>
        /// This replace a string with one of the same length.
        /// if a string is numeric, it is replaced with all '1's.
        /// if a string is a decimal number,
        ///    it is replaced with all '1's
        ///    while the decimal point is keeped, such as '123.45' => '111.11'
        /// otherwise it is replaced with all 'x'
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string scrambleData(String s)
        {
            if (String.IsNullOrEmpty(s))
                return "";
            int ival;
            // Integers, signed ones included, become all '1's of the same length, so "-12" becomes
            // "111".
            if (Int32.TryParse(s, out ival))
                return scrambleInt(s);

            Decimal dval;
            // Decimal.TryParse uses the current culture, so in a culture that accepts group
            // separators "1,000" parses and, having no '.', becomes "11111".
            if (Decimal.TryParse(s, out dval))
            {
                return scrambleDecimal(s);
            }

            return scrambleString(s);
        }

        private static String scrambleInt(String s)
        {
            return new String('1', s.Length);
        }

        private static String scrambleDecimal(String s)
        {
            // Only '.' is kept as a separator; digits and any sign on each side become '1'.
            string[] arr = s.Split('.');
            if (arr.Length == 1)
            {
                return new String('1', s.Length);
            }
            else if (arr.Length == 2)
            {
                String s1 = new String('1', arr[0].Length);
                String s2 = new String('1', arr[1].Length);
                return s1 + "." + s2;
            }
            else
            {
                throw new Exception("Unknown Data Element:" + s);
            }
        }

        /// <summary>
        /// Any text that does not parse as a number becomes the same number of 'x' characters.
        /// </summary>
        private static string scrambleString(String s)
        {
            return new String('x', s.Length);
        }
    }
}
