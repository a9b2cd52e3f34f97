/*
 * Turns query text into an ordered list of lexems. Each lexem has a kind, a 1-based line and
 * column and a source length, and regex-matched kinds also carry their text. Constructing a Lexer
 * runs the whole scan at once. LexerSource skips whitespace and moves the cursor while counting
 * lines. Each position is tried first against the fixed strings in LexemDefinitions.Statics and
 * then against the patterns in LexemDefinitions.Dynamics, and the first accepted match in array
 * order wins. A position that matches nothing stops the scan with a LexerException carrying its
 * line, column and a short excerpt of the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using LormeNix.Rest.Properties;

namespace LormeNix.Rest.Query
{
    /// <summary>
    /// Position of a token in the source; Line and Col count from 1, as LexerSource does.
    /// </summary>
    public class LexemLocation
    {
        public int Line;
        public int Col;
        /// <summary>
        /// Source text length of a token
        /// </summary>
        public int Length;
    }

    [System.Diagnostics.DebuggerDisplay("{Kind}({Value})")]
    class Lexem : LexemLocation
    {
        public LexemKind Kind;
        /// <summary>
        /// Set only by ProcessDynamic; lexems from static definitions leave it null.
        /// </summary>
        public string Value;
    }

    class LexemDefinition<T>
    {
        public LexemKind Kind { get; protected set; }
        public T Representation { get; protected set; }
    }

    class StaticLexemDefinition : LexemDefinition<string>
    {
        /// <summary>
        /// When true, the text matches only if the next character is not a letter, digit or
        /// underscore, so "FROMX" is not read as FROM; punctuation entries leave it false and match
        /// whatever follows them.
        /// </summary>
        public bool IsKeyword;
        public StaticLexemDefinition(string rep, LexemKind kind, bool isKeyword = false)
        {
            this.Representation = rep;
            this.Kind = kind;
            this.IsKeyword = isKeyword;
        }
    }

    /// <summary>
    /// Regex-based definition; the matched text becomes the lexem Value, possibly rewritten by
    /// PostProcess.
    /// </summary>
    class DynamicLexemDefinition : LexemDefinition<Regex>
    {
        /// <summary>
        /// Runs on the new lexem after a regex match; it may rewrite Value, and a false result
        /// rejects the lexem.
        /// </summary>
        public Func<Lexem, bool> PostProcess { get; protected set; }

        /// <summary>
        /// Create dynamic lexem definition on the base of regular expression.
        /// </summary>
        /// <param name="rep">Pattern of regexp</param>
        /// <param name="kind">Lexem kind</param>
        /// <param name="postProcess">Fucntion applied to just recognized lexem to check it</param>
        public DynamicLexemDefinition(string rep, LexemKind kind, Func<Lexem, bool> postProcess = null)
        {
            this.PostProcess = postProcess;
            // The \G anchor ties the pattern to the start position given to Match, so a lexem is
            // recognised only exactly at the cursor, never further along the text.
            this.Representation = new Regex("\\G(" + rep + ")", RegexOptions.Compiled); //start from last position
            this.Kind = kind;
        }
    }

    static class LexemDefinitions
    {
        /// <summary>
        /// Tried in this order, ignoring case, before any dynamic definition, so a keyword such as
        /// "select" or "header" followed by a non-word character becomes its keyword kind rather
        /// than an Option.
        /// </summary>
        public static readonly StaticLexemDefinition[] Statics = 
        {
            new StaticLexemDefinition("SELECT", LexemKind.Select, true),
            new StaticLexemDefinition("FROM", LexemKind.From,true),
            new StaticLexemDefinition("PK", LexemKind.PK,true),
            new StaticLexemDefinition("FK", LexemKind.FK, true),
            new StaticLexemDefinition("AS", LexemKind.As, true),
            new StaticLexemDefinition("header", LexemKind.Header, true),
            new StaticLexemDefinition("delimiter", LexemKind.Delimiter, true),
            new StaticLexemDefinition("quote", LexemKind.Quote, true),
            new StaticLexemDefinition("wrap", LexemKind.Wrap, true),
            new StaticLexemDefinition("ArrayValueAlias", LexemKind.ArrayValueAlias , true),
            new StaticLexemDefinition(ScriptSupport.XmlContentFieldAlias, LexemKind.ContentFieldAlias , true),
            new StaticLexemDefinition(",", LexemKind.Comma),
            new StaticLexemDefinition("(", LexemKind.OpenBracket),
            new StaticLexemDefinition(")", LexemKind.CloseBracket),
            new StaticLexemDefinition(";", LexemKind.End),
            new StaticLexemDefinition("WITH", LexemKind.With, true),
            new StaticLexemDefinition("CONNECTION", LexemKind.Connection, true),
            new StaticLexemDefinition("URL", LexemKind.Url, true),
            new StaticLexemDefinition("HTTPHEADER", LexemKind.HttpHeader, true),
            new StaticLexemDefinition("QUERY", LexemKind.Query, true),
            new StaticLexemDefinition("BODY", LexemKind.RequestBody, true),
            new StaticLexemDefinition("QDL", LexemKind.Qdl, true)
        };

        /// <summary>
        /// The first successful pattern wins, so the single-line literal is tried before the
        /// multiline one and the catch-all \w+ Option comes last.
        /// </summary>
        public static readonly DynamicLexemDefinition[] Dynamics = 
        {
            new DynamicLexemDefinition("\"(?>(?:[^\"\\r\\n]+|\"\")*)\"",
                LexemKind.Literal, (l) => {
                    // Strips the outer quotes and turns each doubled quote into one; for example,
                    // the text "a""b" with its quotes becomes a"b.
                    l.Value = l.Value.Substring(1, l.Value.Length - 2).Replace("\"\"", "\"");
                    return !l.Value.Intersect(new[]{'\n','\r'}).Any();
                }),
            new DynamicLexemDefinition("\"(?>(?:[^\"]+|\"\")*)\"",
                LexemKind.LiteralMultiline, (l) => {
                    l.Value = l.Value.Substring(1, l.Value.Length - 2).Replace("\"\"", "\"");
                    return true;
                }),
            new DynamicLexemDefinition("XML|CSV|JSON", LexemKind.SourceType),
            new DynamicLexemDefinition("on|off", LexemKind.OnOffValue), 
            new DynamicLexemDefinition(@"\w+", LexemKind.Option)
        };
    }

    /// <summary>
    /// Raised for lexing failures; Parse rethrows it wrapped with the current line and column.
    /// </summary>
    [Serializable]
    class LexerException : Exception
    {
        public LexerException()
        {
        }

        public LexerException(string message) : base(message)
        {
        }

        public LexerException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected LexerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Provides access to input text charater by charater.
    /// Tracs line and column numbers.
    /// </summary>
    public class LexerSource
    {
        /// <summary>
        /// Index of the next unread character; it equals Source.Length once everything has been
        /// consumed.
        /// </summary>
        public int Offset { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        public string Source { get; private set; }

        private readonly char[] _spaceChars = new[] { ' ', '\n', '\r', '\t' };
        public LexerSource(string source)
        {
            this.Source = source;
            this.Line = 1;
            this.Column = 1;
            this.Offset = 0;
        }

        /// <summary>
        /// Skip all available spaces. Tracs lines numbers. Set offset to the end of source if no non-space closeset found.
        /// </summary>
        /// <returns>False if end of source</returns>
        public bool SkipSpaces()
        {
            // Whitespace here means space, tab, CR and LF; a false result means only whitespace
            // remained, which ends Parse's loop.
            while (InBounds() && _spaceChars.Contains(Source[Offset]))
            {
                this.Skip();
            }
            return InBounds();
        }

        /// <summary>
        /// Current offset is in limits of data source
        /// </summary>
        /// <returns></returns>
        public bool InBounds()
        {
            return this.Offset < this.Source.Length;
        }

        /// <summary>
        /// Requared to trace lines and columns
        /// </summary>
        /// <param name="len"></param>
        public void Skip(int len = 1)
        {
            for (var end = this.Offset + len; this.Offset < end; this.Offset++)
            {
                if (Source[Offset] == '\n')
                {
                    this.Line++;
                    this.Column = 1;
                }
                else
                {
                    this.Column++;
                }
            }
        }
    }

    class Lexer
    {
        readonly LexerSource _source;
        public List<Lexem> Lexems { get; private set; }

        /// <summary>
        /// Parsing runs here, so an unrecognised character throws from the constructor and a
        /// constructed Lexer always has its Lexems set.
        /// </summary>
        public Lexer(string src)
        {
            _source = new LexerSource(src);
            this.Parse();
        }

        /// <summary>
        /// Analysing full source. Create list of Lexems.
        /// </summary>
        /// <exception cref="LexerException">On unrecognized charater in source</exception>
        private void Parse()
        {
            var lexems = new List<Lexem>();

            // Each pass starts at a non-space character and must produce exactly one lexem or
            // throw.
            while (_source.SkipSpaces())
            {
                Lexem l;
                try
                {
                    l = this.ProcessStatic()
                      ?? this.ProcessDynamic();
                }
                catch(LexerException ex)
                {
                    // Prefixes the inner message with the source line and column at the time of
                    // failure and keeps the original exception as the inner one.
                    throw new LexerException(String.Format(LocalizableResourcesUI.Lexer_Parse_Lexer_error_at___0___1_____2_, _source.Line, _source.Column, ex.Message), ex);
                }

                if (l == null)
                {
                    // The excerpt is at most 35 characters and stops at the first CR; for example,
                    // with 10 characters left the limit is 10.
                    int lexemTextMaxLen = Math.Min(35, this._source.Source.Length - this._source.Offset);
                    string unknownLexem = new string(this._source.Source.Skip(this._source.Offset).TakeWhile((c,i)=>
                        (c != '\r') && (i < lexemTextMaxLen)).ToArray());
                    
                    throw new LexerException(String.Format(LocalizableResourcesUI.Lexer_Parse_Unknown_lexem_at_2, _source.Line, _source.Column, unknownLexem));
                }

                lexems.Add(l);
            }
            this.Lexems = lexems;
        }

        /// <summary>
        /// Apply static lexem definition list to input text.
        /// </summary>
        /// <returns>null if nothing found</returns>
        private Lexem ProcessStatic()
        {
            foreach (var definition in LexemDefinitions.Statics)
            {
                var rep = definition.Representation;
                var l = rep.Length;
                // The length check comes first so Substring never reads past the end; the
                // comparison ignores case.
                if (_source.Offset + l <= _source.Source.Length
                    && 0 == String.Compare(_source.Source.Substring(_source.Offset, l), rep, StringComparison.OrdinalIgnoreCase))
                {
                    // A keyword that ends the source needs no boundary check.
                    if (_source.Offset + l < _source.Source.Length && definition.IsKeyword)
                    {
                        char n = _source.Source[_source.Offset + l];
                        if (n == '_' || char.IsLetterOrDigit(n))
                            continue;
                    }

                    _source.Skip(l);

                    // Line and Col are taken after Skip; a static token holds no line break, so
                    // its start is its length back.
                    return new Lexem()
                    {
                        Kind = definition.Kind,
                        Line = _source.Line,
                        Col = _source.Column - l,
                        Length = l
                        //no lexem text for this kind
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Apply all dynamic lexem definitions to input stream.
        /// </summary>
        /// <returns>null if nothing found</returns>
        private Lexem ProcessDynamic()
        {
            foreach (var definition in LexemDefinitions.Dynamics)
            {
                // Match with a start offset, combined with the \G anchor, tries each pattern only
                // at the cursor.
                var m = definition.Representation.Match(_source.Source, _source.Offset);
                if (m.Success)
                {
                    var l = new Lexem()
                    {
                        Kind = definition.Kind,
                        Line = _source.Line,
                        Col = _source.Column,
                        Length = m.Length,
                        Value = m.Value
                    };
                    // Line and Col were captured before this move, so they mark the token's start;
                    // the cursor advances before PostProcess runs.
                    _source.Skip(m.Length);

                    // If PostProcess rejects the lexem, the loop goes on to the next definition.
                    if (definition.PostProcess == null || definition.PostProcess(l))
                        return l;
                }
            }
            return null;
        }
    }
}
