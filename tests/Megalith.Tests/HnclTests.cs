/*
 * Runs the hncl compiler as a separate dotnet process on small sources and checks its console
 * output and the files it writes. Each test instance gets a new temporary folder with out and refs
 * subfolders, and Dispose deletes that folder. Compile writes the source, runs hncl with the
 * source, the object path and the refs folder, and returns what hncl printed. ReadObject then
 * reads back the object file's rule numbers, identifiers and strings.
 */
namespace Megalith.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Xunit;

    /// <summary>
    /// Runs the built hncl (copied beside the tests with its grammar tables) on sources in a folder of its own.
    /// </summary>
    public class HnclTests : IDisposable
    {
        /// <summary>
        /// Source shared by two tests: a namespace, a typedef, declarations that use it, a string
        /// initialiser, and a rule with a pattern, a test and actions.
        /// </summary>
        const string App = @"// orders
(namespace Sample.Orders)
(typedef Amount int64)
(Amount total limit)
(string customer = ""nobody"")
(rule bigOrder
    ?order <- (order ?id ?sum $?rest)
    (test (> ?sum limit))
    =>
    (print ""big order"" ?id customer)
    (+= total ?sum))
";

        /// <summary>
        /// A new GUID for each instance keeps each test's files apart from those of any other test.
        /// </summary>
        readonly string FFolder = Path.Combine(Path.GetTempPath(), "hncl-" + Guid.NewGuid().ToString("N"));

        public HnclTests()
        {
            Directory.CreateDirectory(Path.Combine(FFolder, "out"));
            Directory.CreateDirectory(Path.Combine(FFolder, "refs"));
        }

        public void Dispose()
        {
            Directory.Delete(FFolder, true);
        }

        string Compile(string name, string source)
        {
            File.WriteAllText(Path.Combine(FFolder, name + ".hnc"), source);

            // The working directory is the test folder, so the relative source, out and refs paths
            // resolve there.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = FFolder, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "hncl.dll"));
            start.ArgumentList.Add(name + ".hnc");
            start.ArgumentList.Add("out/" + name + ".object");
            start.ArgumentList.Add("refs");

            using (var process = Process.Start(start))
            {
                // read while waiting, so that a long output cannot fill the pipe and stall hncl
                var output = process.StandardOutput.ReadToEndAsync();
                // After 30 seconds hncl is killed, and the second wait lets the killed process
                // finish exiting before ExitCode is read.
                if (!process.WaitForExit(30000))
                    process.Kill();
                process.WaitForExit();
                // hncl is expected to exit with 0 even when it reports errors in the source, as
                // the bad-source tests show.
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }

        (List<int> Rules, List<string> Identifiers, List<string> Strings) ReadObject(string name)
        {
            // The object file starts with a 32-bit count and that many 32-bit rule numbers. Two
            // text lists follow, identifiers and then strings; each is a 32-bit count of ASCII
            // texts, and each text is prefixed by its 32-bit byte length.
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(FFolder, "out", name + ".object"))))
            {
                var rules = Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadInt32()).ToList();
                List<string> Texts() => Enumerable.Range(0, reader.ReadInt32()).Select(_ => Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()))).ToList();
                // Identifiers must be read before strings because the two lists follow each other
                // in the file.
                var identifiers = Texts();
                return (rules, identifiers, Texts());
            }
        }

        [Fact]
        public void CompilesASourceIntoItsObjectAndTypedefFiles()
        {
            var output = Compile("app", App);

            Assert.Contains("[OK] Writing object file out/app.object", output);
            var (rules, identifiers, strings) = ReadObject("app");
            // the names last reduced come first; the typedef's name stands once, translated to int64 (rule 45) where it is used
            Assert.Equal(new[] { "bigOrder", "total", "print", "customer", "limit", "order", "customer", "total", "limit", "Amount", "Sample.Orders" }, identifiers);
            Assert.Equal(new[] { "big order", "nobody" }, strings);
            Assert.Equal(2, rules.Count(r => r == 45));
            Assert.Equal(2, rules.Count(r => r == 137));
            Assert.Equal("Amount\0int64\0", File.ReadAllText(Path.Combine(FFolder, "out", "app.href")));
        }

        [Fact]
        public void ImportedTypedefNameIsATypeInTheImportingSource()
        {
            Compile("app", App);
            // Moving the typedef file into refs is what lets the second source import app.
            File.Move(Path.Combine(FFolder, "out", "app.href"), Path.Combine(FFolder, "refs", "app.href"));

            var output = Compile("report", "(import app)\n(Amount grandTotal)\n");

            Assert.Contains("[HNCL] Import completed", output);
            Assert.Contains("[OK] Writing object file", output);
            var (rules, identifiers, _) = ReadObject("report");
            Assert.Equal(new[] { "grandTotal", "app" }, identifiers);
            // Only the relative order of rules 22, 45 and 39 is checked, and all other rule
            // numbers are ignored.
            Assert.Equal(new[] { 22, 45, 39 }, rules.Where(r => r == 22 || r == 45 || r == 39));
        }

        [Fact]
        public void EachBadFormIsReportedAndNoObjectFileIsWritten()
        {
            var output = Compile("bad", "(int32 a)\n(typedef \"oops\")\n(string b)\n(int32 (c))\n");

            Assert.Contains("[ERROR] Error at line 2, char 16", output);
            Assert.Contains("(typedef \"oops\"^", output);
            Assert.Contains("[ERROR] Error at line 4, char 9", output);
            Assert.DoesNotContain("[OK]", output);
            // Any error in the source means no object file is written.
            Assert.False(File.Exists(Path.Combine(FFolder, "out", "bad.object")));
        }

        [Theory]
        [InlineData("(int32 a))\n(int32 b)\n", "[ERROR] Error at line 1, char 10", "--> (int32 a))^")]
        [InlineData("(int32 a)\n(int32 b", "[ERROR] Error at line 2, char 9", "(int32 b^")]
        public void ErrorReportShowsTheLineUpToTheTokenInError(string source, string error, string caret)
        {
            var output = Compile("error", source);

            Assert.Contains(error, output);
            Assert.Contains(caret, output);
        }

        [Fact]
        public void EachKindOfVariableReachesTheGrammarAsItsOwnTerm()
        {
            Compile("vars", "(rule r ?f <- (order ?x ? $? $?rest ?*g*) => (print ?x $a))\n");

            // 31, 32, 33: ?name, $?name, ?*name*; 158, 159: the wildcards ? and $? in a pattern; a $ with no ? is a name
            var (rules, identifiers, _) = ReadObject("vars");
            Assert.Equal(new[] { 31, 32, 33, 159, 158, 31 }, rules.Where(r => r >= 31 && r <= 33 || r == 158 || r == 159));
            Assert.Contains("$a", identifiers);
        }
    }
}
