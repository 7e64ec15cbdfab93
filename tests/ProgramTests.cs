/*
 * Exercises the ATfile program end to end by launching the built ATfile.dll through the dotnet
 * host and checking its exit code, standard output and the files it leaves behind. Each test
 * instance gets its own temporary directory, created when the field is initialized and deleted
 * recursively in Dispose, which keeps one test's files from affecting another. Every test goes
 * through Run, which uses that directory as the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ATfile.Tests
{
    // Runs the built program as a process, as a user does: Main ends in Environment.Exit.
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("atfile").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ATfile.dll"));
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(psi);
            // Waits at most ten seconds and kills a hung run. ReadToEnd then collects whatever was
            // written, and the second WaitForExit makes sure ExitCode is available.
            if (!process.WaitForExit(10000))
            {
                process.Kill();
            }
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void NoArgumentsPrintsNameLineAndUsage()
        {
            var (exitCode, output) = Run();

            Assert.Equal(1, exitCode);
            string[] lines = output.Split('\n');
            // The name may carry a suffix after "ATfile", and the version must be 1.0.0.0.
            Assert.Matches(@"^ATfile\S* \(Splits a file into parts .+\) ver:1\.0\.0\.0", lines[0]);
            Assert.StartsWith("Usage:", lines[1]);
            Assert.Contains("sa - split and append", output);
        }

        /// <summary>
        /// Each part is the 1024-byte chunk plus the three prefix bytes. For 2500 input bytes that
        /// gives 1027, 1027, and 452+3=455. For 2048 bytes there are exactly two full parts and no
        /// empty third.
        /// </summary>
        [Theory]
        [InlineData(2500, new[] { 1027, 1027, 455 })]
        [InlineData(2048, new[] { 1027, 1027 })]
        public void SplitAndAppendWritesPartsWithValuesInFront(int inputLength, int[] partLengths)
        {
            byte[] input = new byte[inputLength];
            new Random(1).NextBytes(input);
            File.WriteAllBytes(Path.Combine(dir, "in.bin"), input);

            var (exitCode, _) = Run("-c", "sa", "1024", "$20,0x1F,7", "-i", "in.bin", "-o", "out");

            Assert.Equal(0, exitCode);
            for (int n = 0; n < partLengths.Length; n++)
            {
                byte[] part = File.ReadAllBytes(Path.Combine(dir, "out" + n));
                Assert.Equal(partLengths[n], part.Length);
                Assert.Equal(new byte[] { 0x20, 0x1F, 7 }, part.Take(3));
                // Part n carries input bytes starting at n*1024.
                Assert.Equal(input.Skip(n * 1024).Take(part.Length - 3), part.Skip(3));
            }
            Assert.False(File.Exists(Path.Combine(dir, "out" + partLengths.Length)));
        }

        /// <summary>
        /// The refused cases are command "a" instead of "sa", a missing -o, and a split size of
        /// zero.
        /// </summary>
        [Theory]
        [InlineData("-c", "a", "0", "1", "-i", "in.bin", "-o", "out")]
        [InlineData("-c", "sa", "1024", "1", "-i", "in.bin")]
        [InlineData("-c", "sa", "0", "1", "-i", "in.bin", "-o", "out")]
        public void OtherParametersAreRefused(params string[] args)
        {
            File.WriteAllBytes(Path.Combine(dir, "in.bin"), new byte[10]);

            var (exitCode, output) = Run(args);

            Assert.Equal(1, exitCode);
            Assert.Equal("Błędne parametry dla komendy append", output.Trim());
            // A refused run must leave only the input file in the directory.
            Assert.Equal(new[] { "in.bin" }, Directory.GetFiles(dir).Select(Path.GetFileName));
        }
    }
}
