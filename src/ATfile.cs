/*
 * Splits one input file into numbered output files and writes the same header bytes at the start
 * of each one. Main gives no arguments a banner and usage text, then has Parameters.Parse fill in
 * the options. Parse accepts only the "sa" command with an input file, an output file, a non-zero
 * size and header values. SplitAndAppend then reads the whole input into memory and writes it out
 * in SplitSize slices. Main ends the process with exit code 1 when there are no arguments or the
 * parameters are invalid, and with 0 after splitting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ATfile
{
    /// <summary>
    /// Byte-backed command codes that Parse sets from the word after "-c".
    /// </summary>
    enum WorkMode : byte
    {
        append,
        replace,
        Cut,
        split,
        appendLoad,
        splitAndAppendLoad,
    }

    /// <summary>
    /// Each option is paired with an Is flag that records whether it appeared on the command line,
    /// because a default of 0 or null cannot be told apart from a value that was given.
    /// </summary>
    class Parameters
    {
        public WorkMode Mode { get; set; }
        public bool IsMode { get; set; }
        public string InputFile { get; set; }        
        public bool IsInputFile { get; set; }
        public string OutputFile { get; set; }        
        public bool IsOutputFile { get; set; }
        public uint PosInFile { get; set; }        
        public bool IsPosInFile { get; set; }
        public byte[] AppendValue { get; set; }
        public bool IsAppendValue { get; set; }
        public uint SplitSize { get; set; }
        public bool IsSplitSize { get; set; }

        /// <summary>
        /// Walks args once in any order, and a repeated option overwrites the earlier one. Each
        /// recognised option skips the arguments it consumes by advancing i, and unrecognised
        /// tokens are passed over.
        /// </summary>
        public bool Parse(string[] args)
        {

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-c":
                        // The command word is lowercased, so "SA" and "Append" match as well.
                        switch (args[i + 1].ToLower())
                        {
                            case "a":
                            case "append":
                                Mode = WorkMode.append;
                                IsMode = true;
                                // Adding 2 moves past "-c" and the command word to the position
                                // argument, and the loop's own i++ later steps past the value
                                // list. For example, with "-c a 16 1,2" starting at 0, i becomes 2
                                // ("16"), then 3 ("1,2"), and the loop moves on to 4.
                                i = i + 2;
                                PosInFile = (uint)int.Parse(args[i]);
                                IsPosInFile = true;
                                i++;
                                AppendValue = ConvertAppendValue(args[i]);
                                IsAppendValue = true;
                                break;
                            case "sa":
                                Mode = WorkMode.splitAndAppendLoad;
                                IsMode = true;
                                i = i + 2;
                                // A size of 0 gets through here, but the check at the end of Parse
                                // rejects it.
                                SplitSize = (uint)int.Parse(args[i]);
                                IsSplitSize = true;
                                i++;
                                AppendValue = ConvertAppendValue(args[i]);
                                IsAppendValue = true;
                                break;
                            case "r":
                            case "replace":
                                Mode = WorkMode.replace;
                                IsMode = true;
                                // Replace, cut, split and appendload consume only the command
                                // word, so their further arguments reach the outer switch and
                                // match no case.
                                i++;
                                break;
                            case "c":
                            case "cut":
                                Mode = WorkMode.Cut;
                                IsMode= true;
                                i++;
                                break;
                            case "s":
                            case "split":
                                Mode = WorkMode.split;
                                IsMode = true;
                                i++;
                                break;
                            case "al":
                            case "appendload":
                                Mode = WorkMode.appendLoad;
                                IsMode = true;
                                i++;
                                break;
                        }
                        break;
                    case "-i":
                        InputFile = args[i + 1];
                        IsInputFile = true;
                        i++;
                        break;
                    case "-o":
                        OutputFile = args[i+1];
                        IsOutputFile = true;
                        i++;
                        break;
                }
            }
            // Only the "sa" command with input, output, a non-zero size and header values counts as
            // valid; every other command makes this return false.
            if (IsInputFile && IsOutputFile && Mode == WorkMode.splitAndAppendLoad && IsAppendValue && IsSplitSize && SplitSize != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns a comma-separated list into bytes. Items starting with "$" or "0x" are parsed as
        /// hex and all others as decimal. The cast to byte keeps only the low 8 bits, so
        /// "$1F,0x20,300" gives 0x1F, 0x20 and 44.
        /// </summary>
        private byte[] ConvertAppendValue(string value)
        {
            string[] items = value.Split(',');
            List<byte> arr = new List<byte>();
            foreach (string item in items)
            {
                if (item.StartsWith("$"))
                {
                    arr.Add((byte)int.Parse(item.Substring(1), System.Globalization.NumberStyles.HexNumber));
                }
                else if (item.StartsWith("0x"))
                {
                    arr.Add((byte)int.Parse(item.Substring(2), System.Globalization.NumberStyles.HexNumber));
                }
                else
                {
                    arr.Add((byte)int.Parse(item));
                }
            }
            return arr.ToArray();
        }
    }
    class Program
    {
        /// <summary>
        /// Parse fills this in from Main, and the constructor does not use its args.
        /// </summary>
        public Parameters appParams;
        public Program(string[] args)
        {
            appParams = new Parameters();
        }

        static void Main(string[] args)
        {
            Program prog = new Program(args);
            // With no arguments the program prints the banner and usage text and exits with code
            // 1.
            if(args.Length == 0)
            {
                prog.NameAndVer();
                prog.Usage();
                Environment.Exit(1);
            }
            if (!prog.appParams.Parse(args))
            {
                Console.WriteLine("Błędne parametry dla komendy append");
                Environment.Exit(1);
            }
            prog.SplitAndAppend(prog.appParams);
            Environment.Exit(0);
        }
        /// <summary>
        /// Saves the foreground colour and restores it afterwards, so later output keeps the
        /// terminal's colour.
        /// </summary>
        private void Usage()
        {
            ConsoleColor consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Blue;
            Console.WriteLine("Usage:");
            Console.WriteLine("ATfile.exe -c command -i inputfile [-o outputfile]");
            Console.WriteLine("commands:");
            Console.WriteLine("\ta - append (ex: -c a pos_in_file value,value,..) value is byte");
            Console.WriteLine("\tsa - split and append (ex: -c sa split_size value,value,..) value is byte");
            Console.WriteLine("\tc - cut (ex: -c c pos_from pos_to)");
            Console.WriteLine("\tr - replace (ex: -c r from_val to_val)");
            Console.WriteLine("\ts - split (ex: -c s part_size,part_size,...)");
            Console.WriteLine("\tal - append load address (ex: -c al value)");
            Console.ForegroundColor = consoleColor;
        }
        private void NameAndVer()
        {
            ConsoleColor consoleColor = Console.ForegroundColor;
            System.Reflection.Assembly asem = System.Reflection.Assembly.GetExecutingAssembly();
            // InternalName, Comments and FileVersion are read from the version resource of the
            // file that the executing assembly was loaded from.
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(asem.Location);
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(fvi.InternalName + " (" + fvi.Comments + ") ver:" + fvi.FileVersion); 
            Console.ForegroundColor = consoleColor;
        }

        /// <summary>
        /// Writes parts by index from the in-memory copy and returns false only when the size or
        /// header values are missing. Main does not look at the result.
        /// </summary>
        private bool SplitAndAppend(Parameters p)
        {
            if (!p.IsSplitSize || !p.IsAppendValue)
            {
                Console.WriteLine("Błędne parametry dla split and append.");
                return false;
            }

            using FileStream fs = new FileStream(p.InputFile, FileMode.Open);
            // The whole input is loaded once, and every part is a slice of this array.
            byte[] arr = new byte[fs.Length];
            fs.Read(arr, 0, (int)fs.Length);

            int cnt = 0;
            Int64 len = fs.Length;
            // Each full part takes SplitSize bytes from offset cnt * SplitSize; e.g. a 2500-byte
            // input with SplitSize 1024 gives parts 0 and 1 of 1024 bytes and a tail part 2 of 452
            // bytes.
            while (len >= p.SplitSize)
            {
                // A part's name is OutputFile with its index appended, so "out.bin" gives
                // "out.bin0", "out.bin1" and so on. CreateNew throws if such a file already
                // exists, so parts left from an earlier run must be removed first.
                FileStream fss = new FileStream(p.OutputFile + cnt, FileMode.CreateNew);
                // The header comes before the data, so each full part is AppendValue.Length +
                // SplitSize bytes long.
                for (int i = 0; i < p.AppendValue.Length; i++)
                {
                    fss.WriteByte(p.AppendValue[i]);
                }
                fss.Write(arr, (int)(cnt * p.SplitSize), (int)p.SplitSize);
                fss.Close();
                cnt++;
                len = len - p.SplitSize;
            }
            // A remainder of zero writes no tail file. For example, a 2048-byte input with a
            // SplitSize of 1024 gives exactly two files.
            if(len != 0)
            {
                FileStream fss = new FileStream(p.OutputFile + cnt, FileMode.CreateNew);
                for (int i = 0; i < p.AppendValue.Length; i++)
                {
                    fss.WriteByte(p.AppendValue[i]);
                }
                // After the loop, cnt * SplitSize points at the first byte no part has written
                // yet.
                fss.Write(arr, (int)(cnt * p.SplitSize), (int)len);
                fss.Close();
            }

            return true;
        }

        /// <summary>
        /// Only builds FileInfo objects for both paths and returns false if either constructor
        /// throws. It reads and writes nothing.
        /// </summary>
        private bool Append(Parameters p)
        {
            FileInfo fi;
            try
            {
                fi = new FileInfo(p.InputFile);
            }
            catch (Exception)
            {
                Console.WriteLine("Plik wejściowy nie istnieje. " + p.InputFile);
                return false;
            }
            try
            {
                fi = new FileInfo(p.OutputFile);
            }
            catch (Exception)
            {
                Console.WriteLine("Plik wejściowy nie istnieje. " + p.InputFile);
                return false;
            }

            return true;
        }
    }
}
