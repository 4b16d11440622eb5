/*
 * Command-line driver: loads the grammar from files beside the executable, parses the source named
 * by the first argument, and on success writes an object file and a .href reflection file.
 * Compiler_FireRule runs on every reduction and gathers the output. It moves identifier texts and
 * string constants out of the Compiler into FStack and FStrings and records each rule number. For
 * certain rules it also tracks type names, registers declarations and imports other .href files,
 * which changes how later text is lexed. Errors are reported once per resynchronisation point, and
 * nothing is written after any failure.
 */
namespace Megalith.Tools.Hncl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    class Program
    {
        static readonly List<int> FRules = new List<int>();  // rule numbers for compiled file
        static readonly List<string> FStack = new List<string>(); // attribute identifiers for rules
        static readonly List<string> FStrings = new List<string>(); // string constants for rules

        static readonly Compiler FCompiler = new Compiler();
        static string FReferencesRoot;
        static string FOutputRoot;

        /// <summary>
        /// Last type name set by one of the type rules; rule 39 copies it into selectedType.
        /// </summary>
        static string integralType;
        /// <summary>
        /// Type that rule 21 registers for a declared name.
        /// </summary>
        static string selectedType;

        static void Main(string[] args)
        {
            // Code page 1251, used for every name and string read or written, is available only
            // once this provider is registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            var exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            // hnc.digital is read as the tables file and hnc.grammar as the rule file.
            FCompiler.LoadGrammar(exePath + "/hnc.digital", exePath + "/hnc.grammar");
            // The handler must be attached before Parse, since all output is collected from
            // FireRule.
            FCompiler.FireRule += Compiler_FireRule;

            var sourceFilePath = args[0];
            var objFilePath = args[1];
            // The reflection file takes the object file's path with the .href extension; for
            // example, out/a.obj gives out/a.href.
            var refFilePath = Path.ChangeExtension(objFilePath, ".href");

            FOutputRoot = Path.GetDirectoryName(Path.GetFullPath(objFilePath));
            // Imports are looked for in the references root and then in the object file's
            // directory; both default to that directory.
            FReferencesRoot = FOutputRoot;

            if (args.Length > 2)
            {
                FReferencesRoot = args[2];
            }

            FCompiler.SetTextToParse(File.ReadAllText(sourceFilePath));

            // разбор файла
            var result = FCompiler.Parse();
            // Only the first full parse decides success; the recovery loop below just reports
            // further errors.
            var succeeded = result == Compiler.parse_success;

            // Each failed attempt prints its line number and column, then ParseM resumes at the
            // next '(' until it reaches the end of the text or parses cleanly from there.
            while (result != Compiler.parse_success)
            {
                var errorLine = FCompiler.GetLineWithError();

                Console.WriteLine("[ERROR] Error at line {0}, char {1}\n", (FCompiler.GetLine() + 1), errorLine.Item2);
                Console.WriteLine("--> " + errorLine.Item1 + "^");

                result = FCompiler.ParseM();
            }

            // если все успешно выполнено, то записать откомпилированный в байт-код файл
            if (succeeded)
            {
                if (args.Length >= 2)
                {
                    Console.WriteLine("[OK] Writing object file {0}", objFilePath);

                    using (var writer = new BinaryWriter(File.Create(objFilePath)))
                    {
                        // Object file layout: an Int32 rule count and the rule numbers in
                        // reduction order; an Int32 identifier count and each identifier as an
                        // Int32 length plus its bytes; the same for string constants.
                        writer.Write(FRules.Count);
                        for (var i = 0; i < FRules.Count; i++)
                            writer.Write(FRules[i]);

                        writer.Write(FStack.Count);
                        for (var i = 0; i < FStack.Count; i++)
                        {
                            // Identifiers are written from the end of FStack backwards, so the
                            // last one appended comes first.
                            var qi = FStack.Count - i - 1;
                            // The length is a character count; code page 1251 encodes each
                            // representable character as one byte, so it equals the byte count
                            // written.
                            writer.Write(FStack[qi].Length);
                            writer.Write(System.Text.Encoding.GetEncoding(1251).GetBytes(FStack[qi]));
                        }

                        writer.Write(FStrings.Count);
                        for (var i = 0; i < FStrings.Count; i++)
                        {
                            // String constants also go out last-first, although FStrings holds
                            // them in source order.
                            var qi = FStrings.Count - i - 1;
                            writer.Write(FStrings[qi].Length);
                            writer.Write(System.Text.Encoding.GetEncoding(1251).GetBytes(FStrings[qi]));
                        }
                    }

                    // Written after the object file, and only on success.
                    FCompiler.WriteReflectorData(refFilePath);
                }
            }
        }

        /// <summary>
        /// Counts the identifier terminals on a rule's right side; Compiler_FireRule pops that many
        /// identifier texts from the Compiler.
        /// </summary>
        private static int CountIds(DRule r)
        {
            int cnt = 0;
            foreach (var i in r.Right)
            {
                if (i.Typecode == Compiler.cd_term && i.Code == Compiler.cd_identy)
                    cnt++;
            }

            return cnt;
        }

        /// <summary>
        /// Moves one identifier text per identifier terminal of the rule from the Compiler into
        /// FStack, newest first, then records the rule number.
        /// </summary>
        static void Compiler_FireRule(int RuleNumber)
        {
            var rule = FCompiler.RuleAtPos(RuleNumber);

            var cnt = CountIds(rule);

            while (cnt > 0)
            {
                FStack.Add(FCompiler.PopId());
                cnt--;
            }

            // Rule 137 also takes the oldest pending string constant.
            if (RuleNumber == 137)
                FStrings.Add(FCompiler.PopString());

            FRules.Add(RuleNumber);

            // Rules 42–56 and 179 each name a type, which is kept in integralType. Rule 39 fixes
            // it as selectedType, rule 21 registers the most recently appended identifier with
            // selectedType, and rule 22 imports the .href file named by that identifier.
            switch (RuleNumber)
            {
                case 42: integralType = "int8"; break;
                case 43: integralType = "int16"; break;
                case 44: integralType = "int32"; break;
                case 45: integralType = "int64"; break;
                case 46: integralType = "uint8"; break;
                case 47: integralType = "uint16"; break;
                case 48: integralType = "uint32"; break;
                case 49: integralType = "uint64"; break;
                case 50: integralType = "string"; break;
                case 51: integralType = "bool"; break;
                case 52: integralType = "any"; break;
                case 53: integralType = "list"; break;
                case 54: integralType = "vector"; break;
                case 179: integralType = "message"; break;
                case 55: integralType = "map"; break;
                case 56: integralType = "time"; break;
                case 39: selectedType = integralType; break;
                case 21:
                    // Registering during the parse affects lexing at once: the lexer translates
                    // later occurrences of the name to selectedType. Register throws if the name
                    // was already registered or imported.
                    FCompiler.Register(FStack[FStack.Count - 1], selectedType);
                    break;
                case 22:
                    // Example: an identifier core gives core.href.
                    string cname = FStack.Last() + ".href";

                    Console.WriteLine("[HNCL] importing {0}\n", cname);

                    LoadReflectionFile(FReferencesRoot, FOutputRoot, cname);

                    break;
            }
        }

        /// <summary>
        /// Tries refpath/name, refpath/lowercased name, outpath/name and outpath/lowercased name in
        /// that order and imports the first that exists. If none exists, only a warning is printed
        /// and compilation continues without those names.
        /// </summary>
        static void LoadReflectionFile(string refpath, string outpath, string name)
        {
            var fpath = refpath + Path.DirectorySeparatorChar + name;

            if (!File.Exists(fpath))
            {
                fpath = refpath + Path.DirectorySeparatorChar + name.ToLower();
            }
            
            if (!File.Exists(fpath))
            {
                fpath = outpath + Path.DirectorySeparatorChar + name;
            }

            if (!File.Exists(fpath))
            {
                fpath = outpath + Path.DirectorySeparatorChar + name.ToLower();
            }

            if (File.Exists(fpath))
            {
                FCompiler.LoadReflectorData(fpath);

                Console.WriteLine("[HNCL] Import completed");
            }
            else
            {
                Console.WriteLine("[WARNING] {0} not found\n", fpath);
            }
        }



        const int version = 0;

    }
}
