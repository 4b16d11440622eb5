/*
 * Compiles source text with an LR parser driven by grammar tables read from binary files.
 * LoadGrammar fills the terminal map and the action and goto tables from one file and passes the
 * rule file to DigitalProcessor. SetTextToParse then supplies the text, and Parse runs a
 * shift-reduce loop that pulls tokens from GetLexeme and raises FireRule on every reduction.
 * Identifier texts and string constants are queued aside for the FireRule listener to take with
 * PopId and PopString. Names added by Register or LoadReflectorData are substituted by the lexer
 * through Translate. After a failed Parse, ParseM restarts at the next '('.
 */
namespace Megalith.Tools.Hncl
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Identifies one grammar symbol: Typecode is cd_term or cd_nterm, and Code is its 1-based
    /// number among the terminals or the nonterminals; Parse pushes these on SymbolStack.
    /// </summary>
    public class XCoder
    {
        public int Typecode { get; set; }
        public int Code { get; set; }
    }

    /// <summary>
    /// A grammar symbol name with its 1-based code, numbered in the order DigitalProcessor read it.
    /// </summary>
    public class XSymbol
    {
        public int Code { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// One grammar rule: Left is the 1-based code of the nonterminal it produces, Right holds its
    /// symbols in file order, and Count is the number of those symbols, which is how many entries a
    /// reduction pops from each parser stack.
    /// </summary>
    public class DRule
    {
        public readonly List<XCoder> Right = new List<XCoder>();
        public int Left;
        public int Count;
    }

    /// <summary>
    /// Cell of the action table
    /// </summary>
    public class XActionCell
    {
        /// <summary>
        /// Action type
        /// </summary>
        public int Code;
        /// <summary>
        /// For a shift, the state to push; for a reduce, the rule number that is looked up with
        /// RuleAtPos and passed to FireRule.
        /// </summary>
        public int Param;
    }

    /// <summary>
    /// Lexeme read from the source
    /// </summary>
    public class Lexeme
    {
        /// <summary>
        /// Set to cd_keyword for words and by DetectLexemeCode for symbols; Parse and ParseM never
        /// read it.
        /// </summary>
        public int typecode;
        /// <summary>
        /// The 1-based terminal code. Parse uses param - 1 as the action-table column, and termcnt
        /// + 1 marks the end of input.
        /// </summary>
        public int param;
    }

    /// <summary>
    /// Holds the grammar rules read from the rule file; the parser uses it only through RuleAtPos,
    /// to learn a rule's left side and length when reducing.
    /// </summary>
    class DigitalProcessor
    {
        /// <summary>
        /// Rules in file order; a rule's index is the rule number that reduce actions and FireRule
        /// carry.
        /// </summary>
        List<DRule> FRules;
        List<XSymbol> FTerm;
        List<XSymbol> FNterm;

        /// <summary>
        /// Reads a 7-byte header, then three Int16-counted sections. The first two hold terminal
        /// and nonterminal names, each an Int16 length followed by that many bytes. The third holds
        /// rules, each an Int16 left side, an Int16 symbol count and that many (typecode, code)
        /// Int16 pairs. Every call starts from fresh lists, so loading again replaces the old
        /// rules.
        /// </summary>
        public void LoadFromFile(string fn)
        {
            FTerm = new List<XSymbol>();
            FNterm = new List<XSymbol>();
            FRules = new List<DRule>();

            using (var reader = new BinaryReader(File.OpenRead(fn)))
            {
                var signature = "I000001";
                var pre = reader.ReadBytes(7);

                // Only the first header byte is compared with the first character of the
                // signature. On a mismatch nothing more is read and all three lists stay empty, so
                // every RuleAtPos call then returns null.
                if (signature[0] == pre[0])
                {
                    var terms = reader.ReadInt16();
                    for (var i = 0; i < terms; i++)
                    {
                        var len = reader.ReadInt16();
                        // Names are decoded with code page 1251, which Program makes available by
                        // registering CodePagesEncodingProvider before anything is loaded.
                        var value = System.Text.Encoding.GetEncoding(1251).GetString(reader.ReadBytes(len));
                        // Codes are 1-based: the first name read gets code 1.
                        FTerm.Add(new XSymbol { Code = i + 1, Value = value });
                    }
                    var nterms = reader.ReadInt16();
                    for (var i = 0; i < nterms; i++)
                    {
                        var len = reader.ReadInt16();
                        var value = System.Text.Encoding.GetEncoding(1251).GetString(reader.ReadBytes(len));
                        FNterm.Add(new XSymbol { Code = i + 1, Value = value });
                    }
                    var ruleCount = reader.ReadInt16();
                    for (var i = 0; i < ruleCount; i++)
                    {
                        var rule = new DRule();
                        rule.Left = reader.ReadInt16();
                        var ruled = reader.ReadInt16();
                        for (var j = 0; j < ruled; j++)
                        {
                            var typ = reader.ReadInt16();
                            var cod = reader.ReadInt16();
                            rule.Right.Add(new XCoder { Typecode = typ, Code = cod });
                        }
                        // Count equals the number of pairs just read, and Parse uses it as the
                        // number of entries to pop.
                        rule.Count = ruled;
                        FRules.Add(rule);
                    }
                }
            }
        }

        /// <summary>
        /// Rule numbers are 0-based indices into FRules. A number at or past the end yields null,
        /// which Parse and ParseM report as parse_grammarerror.
        /// </summary>
        public DRule RuleAtPos(int ruleNumber)
        {
            if (ruleNumber < FRules.Count)
            {
                return FRules[ruleNumber];
            }

            return null;
        }
    }

    /// <summary>
    /// <para>Compiler of HNC (external tables of grammar are used).</para>
    /// </summary>
    class Compiler
    {
        /// <summary>
        /// Values of XActionCell.Code as read from the tables file; any code other than shift,
        /// reduce or accept ends parsing with parse_error.
        /// </summary>
        const int at_shift = 1;
        const int at_reduce = 2;
        const int at_accept = 3;
        const int at_error = 4;


        /// <summary>
        /// Filler for goto cells that the tables file does not set.
        /// </summary>
        const int gt_error = -1;

        /// <summary>
        /// Text being parsed; GetLexeme, ParseM and GetLineWithError index into it through counter.
        /// </summary>
        String source;

        const int cd_keyword = 1;
        /// <summary>
        /// Terminal code used for every identifier-like token. GetLexeme sets lex.param to it for
        /// unknown words, "0." numbers and character constants, and Program counts right-hand
        /// terminals with this code to learn how many identifier texts a rule took. Because codes
        /// are position + 1, the identifier terminal must be the second name in the tables file.
        /// </summary>
        public const int cd_identy = 2;
        const int cd_charconst = 3;
        const int cd_intconst = 4;
        const int cd_floatconst = 5;
        const int cd_variable = 6;
        const int cd_symbol = 7;
        const int cd_stringconst = 8;

        /// <summary>
        /// Number of terminals read by LoadGrammar. Action rows have termcnt + 1 columns, and the
        /// extra one belongs to the end-of-input code termcnt + 1.
        /// </summary>
        int termcnt;
        /// <summary>
        /// Number of nonterminals; there is one goto column per nonterminal, indexed by code - 1.
        /// </summary>
        int ntermcnt;

        /// <summary>
        /// Typecode values for XCoder entries.
        /// </summary>
        public const int cd_term = 0;
        const int cd_nterm = 1;
        const int cd_marker = 2;


        const int cd_typeError = -7;
        const int cd_codeError = -7;

        /// <summary>
        /// Parse and ParseM return one of these codes; Program treats every value except
        /// parse_success as a failure.
        /// </summary>
        public const int parse_success = -7;

        const int parse_error = -13;
        const int parse_reduce = 7;
        const int parse_shift = 13;

        const int parse_grammarerror = 600;

        /// <summary>
        /// Supplies rules by number during reductions; it is loaded at the end of LoadGrammar.
        /// </summary>
        readonly DigitalProcessor digital_processor = new DigitalProcessor();

        /// <summary>
        /// Indexed as [state][terminal code - 1].
        /// </summary>
        List<List<XActionCell>> action_table;
        /// <summary>
        /// Indexed as [state][nonterminal code - 1]; it gives the state pushed after a reduction.
        /// </summary>
        List<List<int>> goto_table;

        /// <summary>
        /// Maps a terminal name to its 1-based code. LoadGrammar fills it, and the lexer resolves
        /// every symbol and keyword through it.
        /// </summary>
        readonly Dictionary<string, int> stdhash = new Dictionary<string, int>();
        /// <summary>
        /// Maps a declared name to the type name the lexer substitutes for it; it holds both local
        /// registrations and imported reflector data.
        /// </summary>
        readonly Dictionary<string, string> typedefs = new Dictionary<string, string>();
        /// <summary>
        /// Holds only the names registered while compiling this text, which WriteReflectorData
        /// saves so that other compilations can import them.
        /// </summary>
        readonly Dictionary<string, string> localt = new Dictionary<string, string>();

        /// <summary>
        /// Index of the next unread character in source.
        /// </summary>
        int counter = 0;
        /// <summary>
        /// Zero-based count of the newlines that the lexer or ParseM has passed.
        /// </summary>
        int line = 0;
        /// <summary>
        /// Length of the text without the appended terminator.
        /// </summary>
        int length = 0;

        /// <summary>
        /// LR states; Parse and ParseM start it with state 0.
        /// </summary>
        readonly Stack<int> StateStack = new Stack<int>();
        /// <summary>
        /// Grammar symbols kept parallel to StateStack above the start state; each reduction pops
        /// Count entries from both stacks.
        /// </summary>
        readonly Stack<XCoder> SymbolStack = new Stack<XCoder>();

        /// <summary>
        /// Texts of identifier-like tokens in lexing order; PopId returns them newest first.
        /// </summary>
        readonly Stack<String> Identy = new Stack<String>();
        /// <summary>
        /// String-constant bodies in lexing order; PopString hands them out oldest first.
        /// </summary>
        readonly List<String> FStringConsts = new List<String>();

        /// <summary>
        /// Current lookahead token, overwritten by each GetLexeme call.
        /// </summary>
        Lexeme lex = new Lexeme();

        /// <summary>
        /// Set when the last word read was namespace or using, so that IsWordCharacter lets the
        /// following word include '.' and '='.
        /// </summary>
        bool g_Namespace = false;

        #region NTable_support

        /// <summary>
        /// Action.
        /// </summary>
        private void PrepareAction(int rows)
        {
            // Builds the given number of action rows, each with termcnt + 1 cells set to at_error,
            // so cells the file leaves out reject the token. LoadGrammar asks for two rows more
            // than the file holds, and those extra rows stay all errors.
            action_table = new List<List<XActionCell>>();

            for (int i = 0; i < rows; i++)
            {
                var row = new List<XActionCell>();

                // Example: with 40 terminals each row has 41 cells, and column 40 serves the
                // end-of-input code 41.
                int rn = termcnt + 1;


                for (int j = 0; j < rn; j++)
                {
                    row.Add(new XActionCell { Code = at_error });
                }


                action_table.Add(row);
            }
        }

        
        /// <summary>
        /// Works like PrepareAction for the goto table: rows of ntermcnt cells, all gt_error until
        /// LoadGrammar overwrites them.
        /// </summary>
        private void PrepareGoto(int rows)
        {
            goto_table = new List<List<int>>();

            for (int i = 0; i < rows; i++)
            {
                int rn = ntermcnt;
                var row = new List<int>();


                for (int j = 0; j < rn; j++)
                    row.Add(gt_error);

                goto_table.Add(row);
            }
        }

        /// <summary>
        /// Looks a token spelling up in stdhash and makes it the current lexeme. A spelling missing
        /// from the tables prints a fatal message and kills the process, so every operator that
        /// GetLexeme can produce must appear among the terminal names.
        /// </summary>
        private void DetectLexemeCode(string szToken, int typecode = cd_symbol)
        {
            int param;

            if (stdhash.TryGetValue(szToken, out param))
            {
                lex.typecode = typecode;
                lex.param = param;
            }
            else
            {
                Console.WriteLine("[FATAL] Unknown token {0}\n", szToken);
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Records a declared name with its type both for lexing (typedefs) and for export
        /// (localt). Dictionary.Add throws ArgumentException if either map already holds the name,
        /// and that includes names imported with LoadReflectorData.
        /// </summary>
        public void Register(string name, string type)
        {
            typedefs.Add(name, type);
            localt.Add(name, type);
        }


        /// <summary>
        /// Replaces a registered or imported name with its type name and leaves any other word as
        /// it is. Example: after Register("Point", "int32"), the word Point is looked up in stdhash
        /// as int32, so it lexes as that keyword if int32 is a terminal name.
        /// </summary>
        string Translate(string x)
        {
            string y;

            if (typedefs.TryGetValue(x, out y))
            {
                return y;
            }

            return x;
        }

        /// <summary>Preparing tables of grammar for domain independent run.</summary>
        /// <param name="tablesFile">File for tables</param>
        /// <param name="rulesFile">File for rules</param>
        public void LoadGrammar(string tablesFile, string rulesFile)
        {
            // Layout of the tables file: a 7-byte header; an Int16 terminal count followed by that
            // many Int16-length-prefixed names; the same for nonterminals; a rule section; then
            // the action table and the goto table, each given as Int32 row and column counts
            // followed by the cells row by row. Only the terminal names and the two tables are
            // kept.
            goto_table = new List<List<int>>();
            action_table = new List<List<XActionCell>>();

            using (var reader = new BinaryReader(File.OpenRead(tablesFile)))
            {
                var signature = "I000007";
                var pre = reader.ReadBytes(7);

                // As in DigitalProcessor, only the first header byte is checked. On a mismatch the
                // tables stay empty, but the rule file is still loaded.
                if (signature[0] == pre[0])
                {
                    termcnt = reader.ReadInt16();

                    for (var i = 0; i < termcnt; i++)
                    {
                        var k = reader.ReadInt16();
                        var value = System.Text.Encoding.GetEncoding(1251).GetString(reader.ReadBytes(k));
                        // Terminal codes are 1-based in file order, matching the column index + 1
                        // that Parse uses. stdhash is never cleared, so a repeated name, or a
                        // second LoadGrammar call, throws on Add.
                        stdhash.Add(value, i + 1);
                    }

                    // Nonterminal names are read only to move past them; ntermcnt sizes the goto
                    // rows.
                    ntermcnt = reader.ReadInt16();

                    for (var i = 0; i < ntermcnt; i++)
                    {
                        var k = reader.ReadInt16();
                        reader.ReadBytes(k);
                    }

                    // The rule section is skipped field by field; the rules used for reductions
                    // come from rulesFile through DigitalProcessor.
                    var cnt = reader.ReadInt16();
                    for (var i = 0; i < cnt; i++)
                    {
                        var rule = reader.ReadInt16();
                        var count = reader.ReadInt16();
                        for (var j = 0; j < count; j++)
                        {
                            var l = reader.ReadInt16();
                            var lc = reader.ReadInt16();
                        }
                    }


                    // These counts are Int32, unlike the Int16 counts of the earlier sections.
                    int actrowcnt = reader.ReadInt32();
                    int actcolcnt = reader.ReadInt32();

                    // Each row holds termcnt + 1 cells, so actcolcnt must not exceed that number.
                    PrepareAction(actrowcnt + 2);

                    for (int i = 0; i < actrowcnt; i++)
                    {
                        for (int j = 0; j < actcolcnt; j++)
                        {
                            // Each cell is two Int32 values: the action code and its parameter.
                            var typec = reader.ReadInt32();
                            var paramcode = reader.ReadInt32();

                            action_table[i][j].Code = typec;
                            action_table[i][j].Param = paramcode;
                        }
                    }


                    int gotorowcnt = reader.ReadInt32();
                    int gotocolcnt = reader.ReadInt32();

                    // Likewise, gotocolcnt must not exceed ntermcnt.
                    PrepareGoto(gotorowcnt + 2);
                    for (int i = 0; i < gotorowcnt; i++)
                    {
                        for (int j = 0; j < gotocolcnt; j++)
                            goto_table[i][j] = reader.ReadInt32();
                    }
                }
            }
            // Rules are loaded last, whatever the header check above found.
            digital_processor.LoadFromFile(rulesFile);
        }

        /// <summary>
        /// Decides where a word ends. Whitespace and the listed punctuation stop it, and every
        /// other character continues it, including letters, digits, '$', '*', '/' and '"'.
        /// </summary>
        bool IsWordCharacter(char c)
        {
            if (g_Namespace)
            {
                // After namespace or using, '.' and '=' count as word characters, so "using
                // a.b.c;" yields the single word a.b.c.
                if (c == '\r' || c == '\n' || c == ' ' || c == '\t' || c == ',' || c == ':' || c == ';' || c == '[' || c == ']' || c == '<' || c == '>' || c == '(' || c == ')' || c == '!' || c == '-' || c == '^' || c == '+')
                {
                    return false;
                } 
            }
            else
            {
                if (c == '\r' || c == '\n' || c == ' ' || c == '\t' || c == ',' || c == ':' || c == ';' || c == '[' || c == ']' || c == '<' || c == '>' || c == '(' || c == ')' || c == '!' || c == '-' || c == '.' || c == '=' || c == '^' || c == '+')
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Лексический анализ: распознаёт очередную лексему исходного текста.
        /// </summary>
        private void GetLexeme()
        {
            // Scans from counter to the next token, leaves it in lex and moves counter past it.
            // Whitespace and // comments loop back through continue, and every other case returns
            // with exactly one token. When the text runs out, lex.param becomes termcnt + 1, the
            // end-of-input code.
            while (counter < length)

                switch (source[counter])
                {
                    case '/':
                        {
                            // A // comment is skipped up to its newline but not past it, so the
                            // '\n' case still counts the line.
                            if (source[counter + 1] == '/')
                            {
                                while (counter < length && source[counter] != '\n')
                                    counter++;
                            }
                            else if (source[counter + 1] == '=')
                            {
                                counter += 2;
                                DetectLexemeCode("/=");
                                return;
                            }
                            else
                            {
                                counter++;
                                DetectLexemeCode("/");
                                return;
                            }
                            continue;
                        }
                    case ' ':
                        {
                            counter++;
                            continue;
                        }
                    case '	':
                        {
                            counter++;
                            continue;
                        }
                    case '\r':
                        {
                            counter++;
                            continue;
                        }
                    // Only '\n' advances line; a lone '\r' is skipped without being counted.
                    case '\n':
                        {
                            counter++;
                            line++;
                            continue;
                        }
                    case '!':
                        {
                            if (source[counter + 1] == '=')
                            {
                                counter += 2;
                                DetectLexemeCode("!=");
                            }
                            else
                            {
                                counter++;
                                DetectLexemeCode("!");
                            }
                            return;
                        }
                    // Two-character operators are tried before their one-character prefix, for
                    // example ">=" and ">>" before ">".
                    case '>':
                        {
                            if (source[counter + 1] == '=')
                            {
                                counter += 2;
                                DetectLexemeCode(">=");
                            }
                            else if (source[counter + 1] == '>')
                            {
                                counter += 2;
                                DetectLexemeCode(">>");
                            }
                            else
                            {
                                counter++;
                                DetectLexemeCode(">");
                            }
                            return;
                        }
                    case '=':
                        {
                            if (source[counter + 1] == '=')
                            {
                                counter += 2;
                                DetectLexemeCode("==");
                            }
                            else if (source[counter + 1] == '>')
                            {
                                counter += 2;
                                DetectLexemeCode("=>");
                            }
                            else
                            {
                                counter++;
                                DetectLexemeCode("=");
                            }
                            return;
                        }
                    case '+':
                        {
                            if (source[counter + 1] == '+')
                            {
                                counter += 2;
                                DetectLexemeCode("++");
                            }
                            else if (source[counter + 1] == '=')
                            {
                                counter += 2;
                                DetectLexemeCode("+=");
                            }
                            else
                            {
                                counter++;
                                DetectLexemeCode("+");
                            }
                            return;
                        }
                    // Single-character tokens have no longer forms and advance counter by one.
                    case '(':
                        {
                            DetectLexemeCode("(");
                            counter++;
                            return;
                        }
                    case ')':
                        {
                            DetectLexemeCode(")");
                            counter++;
                            return;
                        }
                    case ',':
                        {
                            DetectLexemeCode(",");
                            counter++;
                            return;
                        }
                    case '^':
                        {
                            DetectLexemeCode("^");
                            counter++;
                            return;
                        }
                    case '|':
                        {
                            if (source[counter + 1] == '|')
                            {
                                DetectLexemeCode("||");
                                counter += 2;
                            }
                            else
                            {
                                DetectLexemeCode("|");
                                counter++;
                            }
                            return;
                        }
                    case ':':
                        {
                            DetectLexemeCode(":");
                            counter++;
                            return;
                        }
                    case '[':
                        {
                            DetectLexemeCode("[");
                            counter++;
                            return;
                        }
                    case ']':
                        {
                            DetectLexemeCode("]");
                            counter++;
                            return;
                        }
                    case ';':
                        {
                            DetectLexemeCode(";");
                            counter++;
                            return;
                        }
                    case '.':
                        {
                            // "..." is one token, while ".." becomes two "." tokens.
                            if (counter + 2 < length && source[counter + 1] == '.' && source[counter + 2] == '.')
                            {
                                DetectLexemeCode("...");
                                counter += 3;
                            }
                            else
                            {
                                DetectLexemeCode(".");
                                counter++;
                            }
                            return;
                        }
                    case '-':
                        {
                            // A '-' preceded by a single '<', but not by "<<", is taken as the end
                            // of "<-". Otherwise "-=" and "--" are tried before a plain minus.
                            if (counter > 1 && source[counter - 1] == '<' && source[counter - 2] != '<')
                            {
                                DetectLexemeCode("<-");
                                counter++;
                            }
                            else if (source[counter + 1] == '=')
                            {
                                DetectLexemeCode("-=");
                                counter += 2;
                            }
                            else if (source[counter + 1] == '-')
                            {
                                DetectLexemeCode("--");
                                counter += 2;
                            }
                            else
                            {
                                DetectLexemeCode("-");
                                counter++;
                            }
                            return;
                        }
                    case '<':
                        {
                            // "<-" is checked first, so "x<-1" lexes as x, <-, 1 and not as a
                            // comparison with a negative number.
                            if (source[counter + 1] == '-')
                            {
                                DetectLexemeCode("<-");
                                counter += 2;
                            }
                            else if (source[counter + 1] == '=')
                            {
                                DetectLexemeCode("<=");
                                counter += 2;
                            }
                            else if (source[counter + 1] == '<')
                            {
                                DetectLexemeCode("<<");
                                counter += 2;
                            }
                            else
                            {
                                DetectLexemeCode("<");
                                counter++;
                            }                            
                            return;
                        }
                    case '\"':
                        {
                            // String constant: the body runs to the closing quote, a newline or
                            // the terminator. The body is queued in FStringConsts, and the token
                            // itself is the terminal named <string>. Example: "ab" queues ab.
                            counter++;
                            var skip = counter;
                            for (; counter < length; counter++)
                            {
                                if (source[counter] == '\n' || source[counter] == '\0')
                                {
                                    break;
                                }

                                if (source[counter] == '\"')
                                {
                                    break;
                                }
                            }

                            FStringConsts.Add(source.Substring(skip, counter - skip));

                            // The character that ended the scan is skipped whenever it lies inside
                            // the text.
                            if (counter < length)
                                counter++;
                            DetectLexemeCode("<string>");
                            return;
                        }
                    case '\'':
                        {
                            // Character constant: the characters up to the closing quote are
                            // collected, the decimal code of the first one is pushed as identifier
                            // text, and lex.param is set to cd_identy. Example: 'A' pushes "65",
                            // and an empty '' pushes "0".
                            counter++;

                            string sbuf = "";
                            for (; counter < length; counter++)
                            {
                                if (source[counter] == '\n' || source[counter] == '\0')
                                {
                                    break;
                                }

                                if (source[counter] == '\'')
                                {
                                    break;
                                }

                                sbuf += source[counter];
                            }

                            if (counter < length)
                                counter++;

                            lex.param = cd_identy;
                            Identy.Push(((int)sbuf.FirstOrDefault()).ToString());

                            return;
                        }
                    case '*':
                        {
                            counter++;

                            if (counter < length && source[counter] == '=')
                            {
                                counter++;
                                DetectLexemeCode("*=");
                            }
                            else
                            {
                                DetectLexemeCode("*");
                            }
                            return;
                        }
                    // Reads '?' plus the word after it, stopping only at whitespace, a
                    // parenthesis, a newline or the terminator, so ',' and ';' stay in the word. A
                    // bare '?' is the terminal "?", and a word matching a terminal name takes that
                    // code. Otherwise the code is 67 when the part after '?' starts and ends with
                    // '*' (as in "?*x*" or "?*"), and 52 in all other cases. The word text is not
                    // queued.
                    case '?':
                        {
                            counter++;

                            var skip = counter;
                            var sbuf = "?";
                            while (counter < length)
                            {
                                if (source[counter] == ' ' || source[counter] == '\t' || source[counter] == '(' || source[counter] == ')' || source[counter] == '\n' || source[counter] == '\0')
                                {
                                    break;
                                }

                                sbuf += source[counter];
                                counter++;
                            }

                            if (skip == counter)
                            {
                                DetectLexemeCode("?");
                            }
                            else
                            {
                                int param;
                                if (stdhash.TryGetValue(sbuf, out param))
                                {
                                    lex.param = param;
                                }
                                else
                                {
                                    if (sbuf[1] == '*' && sbuf[sbuf.Length - 1] == '*')
                                        lex.param = 67;
                                    else
                                        lex.param = 52;
                                }
                            }

                            return;
                        }
                    // "$?" followed by a word yields code 63, and a bare "$?" yields 59. Both skip
                    // the word without queuing it and without a stdhash lookup. Any other '$' is
                    // read by the default case as part of an ordinary word.
                    case '$':
        {
                            if (source[counter + 1] == '?')
                            {
                                counter++;
                                counter++;

                                var skip = counter;
                                while (counter < length)
                                {
                                    if (source[counter] == ' ' || source[counter] == '\t'
                                        || source[counter] == '(' || source[counter] == ')'
                                        || source[counter] == '\n' || source[counter] == '\0')
                                    {
                                        break;
                                    }

                                    counter++;
                                }

                                if (skip != counter)
                                {
                                    lex.param = 63;
                                }
                                else
                                {
                                    lex.param = 59;
                                }


                                return;
                            }
                            goto default;
                        }
                    case '0':
                        {
                            // A "0." prefix starts a decimal number. The digits after the point
                            // are collected, and the whole text, such as "0.25", is pushed as
                            // identifier text with lex.param set to cd_identy. Any other word
                            // starting with '0' follows the word path below.
                            if (source[counter + 1] == '.')
                            {
                                var sbuf = "0.";

                            counter += 2;

                            while (counter < length && source[counter] >= '0' && source[counter] <= '9')
                            {
                                sbuf += source[counter];
                                counter++;
                            }

                            lex.param = cd_identy;
                            Identy.Push(sbuf.Trim());

                            return;
                            }

                            // Same word handling as the default case.
                            var word = "";
                            while (counter < length && IsWordCharacter(source[counter]))
                            {
                                word += source[counter];
                                counter++;
                            }

                            g_Namespace = word == "namespace" || word == "using";
                            word = Translate(word);
                            lex.typecode = cd_keyword;

                            int param;
                            if (stdhash.TryGetValue(word, out param))
                            {
                                lex.param = param;
                            }
                            else
                            {
                                lex.param = cd_identy;
                                Identy.Push(word.Trim());
                            }

                            return;
                        }
                    default:
                        {
                            // Reads a word while IsWordCharacter holds. Its spelling sets
                            // g_Namespace for the next word, and then Translate may swap in a type
                            // name. A word that then matches a terminal name becomes that keyword;
                            // any other word is an identifier whose trimmed text is pushed on
                            // Identy.
                            var word = "";
                            while (counter < length && IsWordCharacter(source[counter]))
                            {
                                word += source[counter];
                                counter++;
                            }

                            // g_Namespace stays set only until the next word is read, because
                            // every word path assigns it again.
                            g_Namespace = word == "namespace" || word == "using";
                            word = Translate(word);
                            lex.typecode = cd_keyword;

                            int param;
                            if (stdhash.TryGetValue(word, out param))
                            {
                                lex.param = param;
                            }
                            else
                            {
                                lex.param = cd_identy;
                                Identy.Push(word.Trim());
                            }

                            return;
                        }
                }

            // End of text: the code one past the last terminal, which selects the last
            // action-table column.
            lex.param = termcnt + 1;
        }

        #endregion

        /// <summary>
        /// Returns the text from the start of the current line up to counter, together with
        /// counter's distance from that start, used as the column. The start is the preceding '\n'
        /// itself, which is included, or index 0. Example: source "ab\ncd" with counter 5 backs up
        /// to index 2, giving column 3 and the text "\ncd".
        /// </summary>
        public Tuple<string, int> GetLineWithError()
        {
            var backup_counter = counter - 1;

            while (backup_counter > 0 && source[backup_counter] != '\n')
                backup_counter -= 1;
            var err_ch = counter - backup_counter;

            var result = source.Substring(backup_counter, err_ch);

            return new Tuple<string, int>(result, err_ch);
        }

        /// <summary>
        /// Raised on every reduction with the rule number, before the rule's symbols are popped. By
        /// then the lookahead token has already been lexed, and any identifier text it carries is
        /// already on Identy.
        /// </summary>
        public event Action<int> FireRule;

        #region Morphologic

        /// <summary>Parsing.</summary>
        /// <returns>Successful parse result</returns>
        public int Parse()
        {
            // Starts from the first character of the text and from state 0.
            counter = 0;
            line = 0;

            StateStack.Clear();
            StateStack.Push(0);
            
            Identy.Clear();

            GetLexeme();
            
            while (true)
            {
                // Terminal codes are 1-based, so code c selects column c - 1, and the end-of-input
                // code termcnt + 1 selects the last column.
                var column = lex.param - 1;

                var currentTable = action_table[StateStack.Peek()];

                switch (currentTable[column].Code)
                {
                    // Shift: record the terminal, enter the state named by Param, and read the
                    // next token.
                    case at_shift:
                        {
                            var t = new XCoder();
                            t.Typecode = cd_term;
                            t.Code = lex.param;
                            SymbolStack.Push(t);

                            StateStack.Push(currentTable[column].Param);

                            GetLexeme();
                            break;
                        }
                    case at_reduce:
                        {
                            // Reduce: Param is a rule number. FireRule runs first; then Count
                            // entries leave both stacks, exposing a state s, and
                            // goto_table[s][Left - 1] is pushed. Example: reducing a three-symbol
                            // rule with states 0,4,9,12 pops back to 0 and pushes
                            // goto_table[0][Left - 1]. The token is not consumed, so the loop
                            // tries it again in the new state.
                            var rule = digital_processor.RuleAtPos(action_table[StateStack.Peek()][lex.param - 1].Param);
                            
                            if (rule != null)
                            {
                                var ruleNumber = action_table[StateStack.Peek()][lex.param - 1].Param;

                                FireRule?.Invoke(ruleNumber);

                                for (var c = 0; c < rule.Count; c++)
                                {
                                    StateStack.Pop();
                                    SymbolStack.Pop();
                                }
                               
                                var state = StateStack.Peek();

                                var coder = new XCoder();
                                coder.Typecode = cd_nterm;
                                coder.Code = rule.Left;

                                SymbolStack.Push(coder);
                                
                                StateStack.Push(goto_table[state][coder.Code - 1]);



                            }
                            else
                            {
                                // A rule number with no loaded rule stops parsing with
                                // parse_grammarerror.
                                return parse_grammarerror;
                            }

                            break;
                        }
                    case at_accept:
                        {
                            return parse_success;
                        }
                    // at_error and any unknown action code end the parse. counter then sits just
                    // past the offending token, which is where GetLineWithError measures the
                    // column.
                    default:
                        {
                            return parse_error;
                        }
                }
            }
        }

        /// <summary>
        /// Resumes after an error without rewinding counter or line. It skips to the next '(' while
        /// counting newlines and restarts from state 0 with that '(' as the first token, returning
        /// parse_success when no '(' remains. Each call consumes at least that '(', so repeated
        /// calls always move forward through the text.
        /// </summary>
        public int ParseM()
        {
            StateStack.Clear();
            StateStack.Push(0);

            Identy.Clear();
            
            while (counter < length && source[counter] != '(')
            {
                if (source[counter] == '\n')
                    line++;

                counter++;
            }

            if (counter >= length)
            {
                return parse_success;
            }


            GetLexeme();

            while (true)
            {
                var column = lex.param - 1;

                var currentTable = action_table[StateStack.Peek()];

                switch (currentTable[column].Code)
                {
                    case at_shift:
                        {
                            var t = new XCoder();
                            t.Typecode = cd_term;
                            t.Code = lex.param;
                            SymbolStack.Push(t);

                            StateStack.Push(currentTable[column].Param);

                            GetLexeme();
                            break;
                        }
                    case at_reduce:
                        {
                            var rule = digital_processor.RuleAtPos(action_table[StateStack.Peek()][lex.param - 1].Param);
                            if (rule != null)
                            {
                                var ruleNumber = action_table[StateStack.Peek()][lex.param - 1].Param;

                                FireRule?.Invoke(ruleNumber);

                                for (var c = 0; c < rule.Count; c++)
                                {
                                    StateStack.Pop();
                                    SymbolStack.Pop();
                                }

                                var state = StateStack.Peek();

                                var coder = new XCoder();
                                coder.Typecode = cd_nterm;
                                coder.Code = rule.Left;

                                SymbolStack.Push(coder);

                                StateStack.Push(goto_table[state][coder.Code - 1]);

                                

                            }
                            else
                            {
                                return parse_grammarerror;
                            }

                            break;
                        }
                    case at_accept:
                        {
                            return parse_success;
                        }
                    default:
                        {
                            return parse_error;
                        }
                }
            }
        }

        #region Reflection

        /// <summary>
        /// Reads bytes up to a zero byte, consumes the zero, and decodes the collected bytes with
        /// code page 1251; this is the counterpart of WriteString.
        /// </summary>
        static string ReadString(BinaryReader r)
        {
            List<byte> x = new List<byte>();
            while (r.PeekChar() != 0)
            {
                x.Add(r.ReadByte());
            }
            r.ReadByte();

            return Encoding.GetEncoding(1251).GetString(x.ToArray());
        }

        /// <summary>
        /// Imports name/type pairs, stored as consecutive zero-terminated strings, until the end of
        /// the stream. They go into typedefs only, so they change lexing but are not exported again
        /// by WriteReflectorData. A name already present throws ArgumentException, so importing the
        /// same file twice fails.
        /// </summary>
        public void LoadReflectorData(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                Console.WriteLine("Loading {0}", path);
                while (reader.PeekChar() != -1)
                {
                    var key = ReadString(reader);
                    var value = ReadString(reader);

                    Console.WriteLine("{0} -> {1}", key, value);

                    typedefs.Add(key, value);
                }
            }
        }


        /// <summary>
        /// Writes s in code page 1251, followed by a zero byte.
        /// </summary>
        static void WriteString(BinaryWriter f, string s)
        {
            var x = System.Text.Encoding.GetEncoding(1251).GetBytes(s);

            f.Write(x);
            f.Write((byte)0);
        }

        /// <summary>
        /// Saves only the names this compilation registered, each as a key string then a value
        /// string. With none registered no file is created, and any existing file at path is left
        /// as it was.
        /// </summary>
        public void WriteReflectorData(string path)
        {
            if (localt.Count > 0)
            {
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    foreach (var k in localt)
                    {
                        WriteString(writer, k.Key);
                        WriteString(writer, k.Value);
                    }
                }
            }
        }

        #endregion


        #endregion

        #region API_Interface

        /// <summary>
        /// Задать текст для разбора.
        /// </summary>
        public void SetTextToParse(string text)
        {
            // the lexer looks one character ahead: a '\0' after the text stands for its end
            source = text + '\0';
            counter = 0;
            // length excludes the appended terminator, so loops bounded by length never treat the
            // terminator as text.
            length = text.Length;
        }
 
        /// <summary>
        /// Zero-based; Program adds 1 for display.
        /// </summary>
        public int GetLine()
        {
            return line;
        }

        /// <summary>
        /// Lets FireRule listeners turn a rule number into its rule.
        /// </summary>
        internal DRule RuleAtPos(int ruleNumber)
        {
            return digital_processor.RuleAtPos(ruleNumber);
        }

        /// <summary>
        /// Identifier texts come back newest first; an empty queue yields an empty string instead
        /// of throwing.
        /// </summary>
        public string PopId()
        {
            if (Identy.Count > 0)
            {
                return Identy.Pop();
            }

            return string.Empty;
        }

        /// <summary>
        /// String constants come back oldest first, that is in source order; null is returned when
        /// none are left.
        /// </summary>
        public string PopString()
        {
            if (FStringConsts.Count > 0)
            {
                var x = FStringConsts[0];
                FStringConsts.RemoveAt(0);
                return x;
            }

            return null;
        }

        #endregion
    }
}
