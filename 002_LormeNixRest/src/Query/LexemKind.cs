/*
 * Internal enum of lexeme kinds: literals in single-line and multiline form, brackets, commas and
 * keyword kinds ending with Qdl. Values follow declaration order from 0, so inserting a member
 * shifts every later value.
 */
using GarvovexView.Qvx.QvxLibrary;
using LormeNix.Parse;

namespace LormeNix.Rest.Query
{
    enum LexemKind
    {
        Literal,
        LiteralMultiline,
        OpenBracket,
        CloseBracket,
        Select,
        From,
        PK,
        FK,
        Comma,
        As,
        SourceType,
        End,
        Header,
        OnOffValue,
        Delimiter,
        Quote,
        ArrayValueAlias,
        ContentFieldAlias,
        Wrap,
        Option,
        With,
        Connection,
        Query,
        Url,
        HttpHeader,
        RequestBody,
        Qdl
    }
}
