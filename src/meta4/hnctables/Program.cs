/*
 * Converts bison's XML report on a grammar into two binary files. Both files start with a
 * seven-character ASCII header and the terminal, nonterminal and rule lists, and the first one
 * also carries the action and goto tables. Main reads the symbols and rules into static fields and
 * numbers every symbol in FSymbols before either file is written, since WriteSymbolsAndRules and
 * WriteTables look each name up there. Terminals and nonterminals are numbered separately from 1,
 * and a typecode tells them apart. Table rows follow state number, and a symbol's column is its
 * code minus 1.
 */
namespace Megalith.Tools.HncTables
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// <para>Writes the tables that hncl loads (hnc.digital, hnc.grammar) from bison's XML report on the HNC grammar.</para>
    /// <para>Usage: hnctables &lt;report.xml&gt; &lt;hnc.digital&gt; &lt;hnc.grammar&gt;</para>
    /// </summary>
    class Program
    {
        /// <summary>
        /// Action codes for an action-table cell; the cell's second value is the target state for a
        /// shift, the rule number for a reduce and 0 otherwise.
        /// </summary>
        const int at_shift = 1;
        const int at_reduce = 2;
        const int at_accept = 3;
        const int at_error = 4;

        /// <summary>
        /// Goto-table value for a nonterminal that has no goto transition from the state.
        /// </summary>
        const int gt_error = -1;

        /// <summary>
        /// Maps each symbol name to its typecode (0 for terminals, 1 for nonterminals) and its code
        /// counted from 1; a name set twice keeps its last entry.
        /// </summary>
        static readonly Dictionary<string, (short Typecode, short Code)> FSymbols = new Dictionary<string, (short, short)>();

        static List<string> FTerms;
        static List<string> FNterms;
        static List<XElement> FRules;

        static void Main(string[] args)
        {
            // Code page 1251, which WriteName uses, is not available on .NET Core until this
            // provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            var report = XDocument.Load(args[0]).Root;
            var grammar = report.Element("grammar");

            // terms from 1 in bison's order ($end, error and the undefined token left out); end of input follows the last
            FTerms = Symbols(grammar.Element("terminals")).Where(t => t.Number > 2).Select(t => t.Name).ToList();
            FNterms = Symbols(grammar.Element("nonterminals")).Select(t => t.Name).ToList();
            FRules = grammar.Element("rules").Elements("rule").OrderBy(r => (int)r.Attribute("number")).ToList();

            for (var i = 0; i < FTerms.Count; i++)
                FSymbols[FTerms[i]] = (0, (short)(i + 1));
            // End of input has no entry in FTerms, only the code after the last term, which is
            // also the action table's last column.
            FSymbols["$end"] = (0, (short)(FTerms.Count + 1));
            for (var i = 0; i < FNterms.Count; i++)
                FSymbols[FNterms[i]] = (1, (short)(i + 1));

            using (var writer = new BinaryWriter(File.Create(args[1])))
            {
                WriteSymbolsAndRules(writer, "I000007");
                WriteTables(writer, report.Element("automaton").Elements("state").OrderBy(s => (int)s.Attribute("number")).ToList());
            }

            using (var writer = new BinaryWriter(File.Create(args[2])))
            {
                WriteSymbolsAndRules(writer, "I000001");
            }
        }

        static IEnumerable<(int Number, string Name)> Symbols(XElement list)
        {
            return list.Elements()
                .Select(s => ((int)s.Attribute("symbol-number"), (string)s.Attribute("name")))
                .OrderBy(s => s.Item1);
        }

        static string Unquote(string name)
        {
            // Strips one pair of enclosing double quotes, so a token named "+" is written as +; a
            // lone quote character is kept as it is.
            return name.Length > 1 && name[0] == '"' && name[name.Length - 1] == '"' ? name.Substring(1, name.Length - 2) : name;
        }

        static void WriteName(BinaryWriter writer, string name)
        {
            // Each name is written as a 16-bit byte count followed by its bytes in code page 1251,
            // with no terminator.
            var bytes = Encoding.GetEncoding(1251).GetBytes(name);

            writer.Write((short)bytes.Length);
            writer.Write(bytes);
        }

        static void WriteSymbolsAndRules(BinaryWriter writer, string header)
        {
            // The header bytes are written with no length prefix or terminator.
            writer.Write(Encoding.ASCII.GetBytes(header));

            writer.Write((short)FTerms.Count);
            FTerms.ForEach(t => WriteName(writer, Unquote(t)));

            writer.Write((short)FNterms.Count);
            FNterms.ForEach(t => WriteName(writer, t));

            writer.Write((short)FRules.Count);
            foreach (var rule in FRules)
            {
                // A rule with no symbol elements on its right side is written with a count of 0; a
                // symbol missing from FSymbols throws KeyNotFoundException.
                var right = rule.Element("rhs").Elements("symbol").Select(s => FSymbols[s.Value]).ToList();

                // Only the left side's code is written, with no typecode, while each right-side
                // symbol carries both.
                writer.Write(FSymbols[rule.Element("lhs").Value].Code);
                writer.Write((short)right.Count);
                foreach (var symbol in right)
                {
                    writer.Write(symbol.Typecode);
                    writer.Write(symbol.Code);
                }
            }
        }

        static void WriteTables(BinaryWriter writer, List<XElement> states)
        {
            var columns = FTerms.Count + 1;

            // The table dimensions are 32-bit values, unlike the 16-bit counts in the symbol
            // section.
            writer.Write(states.Count);
            writer.Write(columns);
            foreach (var state in states)
            {
                // Every cell starts as an error; shifts, then enabled reductions, then the state's
                // default reduction fill it in.
                var row = Enumerable.Repeat((Code: at_error, Param: 0), columns).ToArray();
                var actions = state.Element("actions");
                (int, int)? byDefault = null;

                foreach (var shift in actions.Element("transitions").Elements().Where(t => (string)t.Attribute("type") == "shift"))
                    row[FSymbols[(string)shift.Attribute("symbol")].Code - 1] = (at_shift, (int)shift.Attribute("state"));

                foreach (var reduction in actions.Element("reductions").Elements().Where(r => (string)r.Attribute("enabled") == "true"))
                {
                    var rule = (string)reduction.Attribute("rule");
                    var action = rule == "accept" ? (at_accept, 0) : (at_reduce, int.Parse(rule));
                    var symbol = (string)reduction.Attribute("symbol");

                    // A default reduction fills only the cells still in error after the shifts and
                    // explicit reductions. Example: with 5 terms a row has 6 columns; a shift on
                    // the term coded 2 sets column 1, and a default reduce by rule 4 turns every
                    // other cell into (2, 4).
                    if (symbol == "$default")
                        byDefault = action;
                    else
                        row[FSymbols[symbol].Code - 1] = action;
                }

                for (var i = 0; i < columns; i++)
                {
                    if (byDefault != null && row[i].Code == at_error)
                        row[i] = byDefault.Value;

                    writer.Write(row[i].Code);
                    writer.Write(row[i].Param);
                }
            }

            writer.Write(states.Count);
            writer.Write(FNterms.Count);
            foreach (var state in states)
            {
                // Each row holds, for each nonterminal in code order, the state that its goto
                // transition leads to, or -1.
                var row = Enumerable.Repeat(gt_error, FNterms.Count).ToArray();

                foreach (var jump in state.Element("actions").Element("transitions").Elements().Where(t => (string)t.Attribute("type") == "goto"))
                    row[FSymbols[(string)jump.Attribute("symbol")].Code - 1] = (int)jump.Attribute("state");

                foreach (var target in row)
                    writer.Write(target);
            }
        }
    }
}
