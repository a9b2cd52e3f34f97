/*
 * Recursive-descent parser that turns the lexem list from Lexer into a QueryParseResult describing
 * a REST query. ParseQuery expects one top-level SELECT with a source type, then an optional WITH
 * CONNECTION clause, then the end of input. Field lists may hold bracketed SELECTs, parsed the
 * same way but without type or QDL, and these become nested tables. All methods share one cursor,
 * _lexemId: Ensure and Check advance it, Peek only looks, and Skip keeps it from moving past the
 * last lexem. A grammar mismatch throws a plain Exception whose message gives the line and column
 * of the offending lexem.
 */
using LormeNix.Rest.Parser;
using System;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Services;

namespace LormeNix.Rest.Query
{
    class Parser
    {
        private readonly List<Lexem> _lexems;
        /// <summary>
        /// Index of the current lexem; Skip clamps it to Count - 1, so once the last lexem is
        /// reached further reads keep returning that lexem.
        /// </summary>
        int _lexemId = 0;

        public Parser(List<Lexem> lexems)
        {
            this._lexems = lexems;
        }

        /// <summary>
        /// Compare current token to vartargument kind set.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private bool Peek(params LexemKind[] types)
        {
            // Clamped like Skip, so looking past the end compares against the last lexem.
            int id = Math.Min(this._lexemId, this._lexems.Count - 1);
            var l = this._lexems[id];

            return types.Contains(l.Kind);
        }

        /// <summary>
        /// Compare current token to kind.
        /// Skeep current lexem if kinds match.
        /// </summary>
        /// <exception cref="Exception">Throw an exception if no match</exception>
        [System.Diagnostics.DebuggerStepThrough]
        private Lexem Ensure(LexemKind type, string msg = null, params Object[] args)
        {
            // On a kind mismatch this throws through error; otherwise it consumes the lexem and
            // returns it, so callers can take .Value directly. Custom text is formatted with args
            // and appended after the standard unexpected-lexem message.
            Lexem l = this._lexems[this._lexemId];
            if (l.Kind != type)
            {
                var val = String.IsNullOrEmpty(l.Value) ? String.Empty : String.Format(" ('{0}')", l.Value);
                string realMsg = String.Format(LocalizableResourcesUI.Parser_Ensure_Unexpected_lexem, l.Kind, val, l.Line, l.Col, type);
                if (msg != null)
                {
                    msg = realMsg + " " + String.Format(msg, args);
                }
                else
                {
                    msg = realMsg;
                }
                this.error(msg);
            }

            this.Skip(1);

            return l;
        }

        /// <summary>
        /// Alliternavive form.
        /// Call getter and checks its resuklt is not null.
        /// </summary>
        /// <typeparam name="T">Type of function output value.</typeparam>
        /// <exception cref="Exception">Throw an exception if getter output null.</exception>
        [System.Diagnostics.DebuggerStepThrough]
        private T Ensure<T>(Func<T> getter, string msg = null, params Object[] args) where T : class
        {
            // The current lexem is captured before the getter runs, so the error reports where the
            // construct began, not where parsing stopped; the final message is wrapped with that
            // line and column.
            Lexem l = this._lexems[this._lexemId];
            T result = getter();
            if (result == null)
            {
                if (msg == null)
                {
                    msg = String.Format(LocalizableResourcesUI.Parser_Ensure_Unknown_parser_error_at, l.Line, l.Col, l.Kind, l.Value);
                }

                msg = String.Format(msg, args);
                msg = String.Format(LocalizableResourcesUI.Parser_Ensure_Parser_error_at, l.Line, l.Col, msg);

                this.error(msg);
            }
            return result;
        }

        /// <summary>
        /// Just throws an exception.
        /// </summary>
        /// <param name="msg"></param>
        /// <exception cref="Exception">Always throw an exception</exception>
        private void error(string msg)
        {
            throw new Exception(msg);
        }

        [System.Diagnostics.DebuggerStepThrough]
        private bool Check(params LexemKind[] lexemKinds)
        {
            // Optional counterpart of Ensure: a mismatch returns false and leaves the cursor
            // unchanged.
            Lexem l = this._lexems[this._lexemId];
            if (!lexemKinds.Contains(l.Kind))
                return false;

            this.Skip(1);
            return true;
        }

        /// <summary>
        /// Increace current token index.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void Skip(int count = 1)
        {
            this._lexemId = Math.Min(this._lexemId + count, this._lexems.Count - 1);
        }

        [System.Diagnostics.DebuggerStepThrough]
        private string GetLexemValue(LexemKind lexemKind) 
        {
            var l = this.Ensure(lexemKind);
            return l == null ? null : l.Value;
        }

        private void CheckForEof()
        {
            // Passes only when the cursor sits at the last index, and since Skip never moves past
            // it, reaching the final lexem is enough; with 5 lexems an index of 4 passes and 3
            // throws.
            if (this._lexemId + 1 < this._lexems.Count)
            {
                Lexem l = this._lexems[this._lexemId];
                var val = String.IsNullOrEmpty(l.Value) ? String.Empty : String.Format(" ('{0}')", l.Value);
                string msg = String.Format(LocalizableResourcesUI.Parser_Ensure_Unexpected_lexem, l.Kind, val, l.Line, l.Col, "<end of file>");
                this.error(msg);
            }
        }

        /// <summary>
        /// Perform grammar matching statement. Restore current position if null. 
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private T Attempt<T>(Func<T> getter) where T : class
        {
            // Saves the cursor so that a null result leaves no lexems consumed.
            int back = this._lexemId;
            T res = getter();
            if (res == null)
                this._lexemId = back;
            return res;
        }

        public QueryParseResult ParseQuery()
        {
            var parseResult = new QueryParseResult();

            parseResult.RootTableMetadata = this.Ensure(() => this.SelectStmtWithType(true), LocalizableResourcesUI.Parser_ParseQuery_Query_parsing_error_);

            // WITH CONNECTION is optional; without it WithConnectionOverrideParameters stays null.
            if (Peek(LexemKind.With))
            {
                parseResult.WithConnectionOverrideParameters = WithConnection();
            }

            this.CheckForEof();

            return parseResult;
        }

        /// <summary>
        /// Matching SELECT stmt and build node with type info.
        /// </summary>
        /// <param name="withType">Need to deside with or without type info</param>
        /// <returns></returns>
        private RestTableMetadata SelectStmtWithType(bool withType)
        {
            // The name starts empty and is set from the literal that follows FROM and any options.
            var table = new RestTableMetadata("");
            this.Ensure(LexemKind.Select);

            var fields = new List<object>();
            // An empty field list is allowed: "SELECT FROM ..." leaves fields empty.
            if (!Peek(LexemKind.From))// "select from table1"
                fields = this.Ensure(this.FieldItemsList, LocalizableResourcesUI.Parser_SelectStmtWithType_Error_parsing_field_list_);
            this.Ensure(LexemKind.From);

            //source type info if required
            if (withType)
            {
                // Only the root statement reads a type; the lexer yields SourceType only for the
                // exact texts XML, CSV or JSON, and that text is what Enum.Parse receives.
                string type = this.GetLexemValue(LexemKind.SourceType);
                table.SourceOptions = new SourceOptions(type);
                table.SourceType = (SourceType)Enum.Parse( typeof(SourceType), type);//not exception. allway convert from LexemKind.SourceType
            }

            //source options
            if (Check(LexemKind.OpenBracket))
            {
                // Nested selects have no type, so bracketed options give them SourceOptions
                // defaulting to CSV.
                if (table.SourceOptions == null)
                    table.SourceOptions = new SourceOptions("CSV");

                // CSV options must all three appear in the order header, delimiter, quote,
                // separated by commas, for example (header on, delimiter ";", quote "'").
                // Otherwise only wrap is recognised, and an empty "()" is accepted.
                if (Check(LexemKind.Header))
                {
                    table.SourceOptions.CsvHasHeader = this.GetLexemValue(LexemKind.OnOffValue) == "on";
                    this.Ensure(LexemKind.Comma);
                    this.Ensure(LexemKind.Delimiter);
                    table.SourceOptions.CsvDelimiter = this.GetLexemValue(LexemKind.Literal);
                    this.Ensure(LexemKind.Comma);
                    this.Ensure(LexemKind.Quote);
                    table.SourceOptions.CsvQuote = this.GetLexemValue(LexemKind.Literal);
                }
                else if (Check(LexemKind.Wrap))
                {
                    // Only "on" sets true; "off" gives false.
                    table.JsonWrap = this.GetLexemValue(LexemKind.OnOffValue) == "on";
                }
                
                this.Ensure(LexemKind.CloseBracket);
            }

            string tableName = this.Ensure(LexemKind.Literal, LocalizableResourcesUI.Parser_SelectStmtWithType_Table_name_expected_).Value;

            table.Name = tableName;
            // These clauses may come in any order and may repeat; a repeated clause overwrites the
            // earlier value.
            while (Peek(LexemKind.PK, LexemKind.FK, LexemKind.ArrayValueAlias, LexemKind.ContentFieldAlias))
            {
                if (Check(LexemKind.PK))
                {
                    table.PkFieldName = this.Ensure(LexemKind.Literal, LocalizableResourcesUI.Parser_SelectStmtWithType_Table_primary_key_name_expected_).Value;
                }
                else if (Check(LexemKind.FK))
                {
                    table.FkFieldName = this.Ensure(LexemKind.Literal, LocalizableResourcesUI.Parser_SelectStmtWithType_Table_foregin_key_name_expected_).Value;
                }
                else if (Check(LexemKind.ArrayValueAlias))
                {
                    table.JsonArrayValueFieldAlias = this.Ensure(LexemKind.Literal).Value;
                }
                else if (Check(LexemKind.ContentFieldAlias))
                {
                    table.XmlContentFieldAlias = this.Ensure(LexemKind.Literal).Value;
                }
            }


            if (withType)
            {
                // The QDL marker is optional and is read only for the root statement.
                table.ForQDL = this.Check(LexemKind.Qdl);
            }

            // Plain fields go to Fields and bracketed selects to NestedTables, each kept in list
            // order; SELECT "id", (SELECT "x" FROM "items") FROM JSON "root" gives Fields [id] and
            // NestedTables [items].
            foreach (var item in fields)
            {
                if (item is FieldMetadata)
                    table.Fields.Add((FieldMetadata)item);
                else if (item is RestTableMetadata)
                    table.NestedTables.Add((RestTableMetadata)item);
            }

            return table;
        }

        /// <summary>
        /// Matching WITH CONNECTION statement.
        /// </summary>
        /// <returns></returns>
        private Services.WithConnectionOverrideParameters WithConnection()
        {
            this.Ensure(LexemKind.With);
            this.Ensure(LexemKind.Connection);
            this.Ensure(LexemKind.OpenBracket);

            var result = new WithConnectionOverrideParameters();
            // One item is read per comma. An item that starts with none of the four keywords
            // consumes nothing, so "WITH CONNECTION ()" is accepted and returns a fresh
            // WithConnectionOverrideParameters.
            do
            {
                if (this.Check(LexemKind.Url))
                {
                    result.Url = this.Ensure(LexemKind.Literal).Value;
                }
                else if (this.Check(LexemKind.RequestBody))
                {
                    // BODY takes either literal kind, so a body may span lines.
                    result.Body = this.Ensure(this.MultilineLiteral);                   
                }
                else if (this.Check(LexemKind.HttpHeader))
                {
                    var name = this.Ensure(LexemKind.Literal).Value;
                    var value = this.Ensure(LexemKind.Literal).Value;
                    // Headers are assigned through the indexer, while QUERY entries below use Add.
                    result.Header[name] = value;
                }
                else if (this.Check(LexemKind.Query))
                {
                    var name = this.Ensure(LexemKind.Literal).Value;
                    var value = this.Ensure(LexemKind.Literal).Value;
                    result.Query.Add(name, value);
                }
            } while(this.Check(LexemKind.Comma));
            this.Ensure(LexemKind.CloseBracket);
            return result;
        }

        /// <summary>
        /// Analyses statement of the type: field [, field [...]]
        /// </summary>
        /// <returns></returns>
        private List<object> FieldItemsList()
        {
            // One recursion level per comma; a comma must be followed by another field item, or
            // parsing fails with the field-list message.
            var f = this.Ensure(this.FieldItem);
            if (f == null)
                return null;

            var result = new List<object>() {f};
            if (Check(LexemKind.Comma))
            {
                List<object> c = this.Ensure(this.FieldItemsList, LocalizableResourcesUI.Parser_FieldItemsList_Field_list_expected_);
                result.AddRange(c);
            }
            return result;
        }

        private object FieldItem()
        {
            // A bracket starts a nested SELECT, parsed without source type or QDL and closed by
            // its own bracket.
            if (Check(LexemKind.OpenBracket))
            {
                var result = this.Ensure(() => this.SelectStmtWithType(false), LocalizableResourcesUI.Parser_FieldItem_Nested_select_statement_expected_);
                this.Ensure(LexemKind.CloseBracket);
                return result;
            }
            return this.Ensure(this.Field, LocalizableResourcesUI.Parser_FieldItem_Field_expected_);
        }

        private FieldMetadata Field()
        {
            string name = this.Ensure(LexemKind.Literal, LocalizableResourcesUI.Parser_Field_Field_name_expected_).Value;
            var result = new FieldMetadata(name);
            // FullName starts equal to the name; an optional AS clause sets Alias.
            result.FullName = name;
            if (Check(LexemKind.As))
            {
                result.Alias = this.Ensure(LexemKind.Literal, LocalizableResourcesUI.Parser_Field_Field_alias_expected_).Value;
            }
            return result;
        }

        private string MultilineLiteral()
        {
            // Accepts either literal kind, since the lexer produces LiteralMultiline only for
            // quoted text containing a line break.
            if (Peek(LexemKind.LiteralMultiline))
            {
                return this.Ensure(LexemKind.LiteralMultiline).Value;
            }
            else
            {
                return this.Ensure(LexemKind.Literal).Value;
            }
        }

    }
}
