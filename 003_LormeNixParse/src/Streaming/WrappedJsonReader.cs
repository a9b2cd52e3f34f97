/*
 * Gives the same wrapping as WrappedJsonDocumentReader, but as a JsonTextReader subclass that
 * reads the TextReader itself instead of wrapping another reader. The constructor reads the first
 * token through base.Read. The overridden Read then replays that token, passes the synthetic
 * StartObject and "root" property name when wrapping, passes every remaining base token until
 * base.Read returns false, and finally reports the synthetic EndObject. Wrapping happens when
 * forceWrap is set or the input starts with an array. Unlike the document reader, it does not stop
 * after the first top-level value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LormeNix.Parse.Streaming
{
    public class WrappedJsonReader : JsonTextReader
    {
        private readonly bool _wrapRootArray;
        /// <summary>
        /// Built from an array, the stack pops StartObject first and the "root" property name
        /// second.
        /// </summary>
        private readonly Stack<TokenItem> _prefixTokens = new Stack<TokenItem>
            (
                new[]
                {
                    new TokenItem(JsonToken.PropertyName, "root"),
                    new TokenItem(JsonToken.StartObject)
                }
            );

        private readonly Stack<TokenItem> _postfixTokens = new Stack<TokenItem>
            (
                new[]
                {
                    new TokenItem(JsonToken.EndObject)
                }
            );

        private SourceType _sourceType;
        private bool _firstReadPerformed;
        private readonly bool _useWrapper;
        /// <summary>
        /// Added to the reported depth: 1 while inside the synthetic object, and back to 0 when
        /// EndObject is reported.
        /// </summary>
        private int _depthAdjust;

        public bool WrapRootArray => _wrapRootArray;

        public WrappedJsonReader(TextReader reader, bool forceWrap) : base(reader)
        {
            // Calls base.Read directly, because the overridden Read would only set
            // _firstReadPerformed and return without reading. Likewise, base.TokenType is checked
            // below because the overridden TokenType reports None until the first Read.
            base.Read();

            if(forceWrap)
            {
                _sourceType = SourceType.PrefixTokens;
                _useWrapper = true;
                return;
            }

            if(base.TokenType == JsonToken.StartArray)
            {
                _useWrapper = true;
                _wrapRootArray = true;
                _sourceType = SourceType.PrefixTokens;
                return;
            }

            _sourceType = SourceType.Reader;
        }

        public override int Depth
        {
            get
            {
                // Before the first Read and while the synthetic prefix is reported, the token read
                // ahead is the document's first, at depth 0; base.Depth would judge it by the
                // TokenType reported instead.
                var depth = !_firstReadPerformed || _sourceType == SourceType.PrefixTokens ? 0 : base.Depth;

                // Example for input [1] with wrapping: StartObject 0, PropertyName root 1,
                // StartArray 1, the integer 2, EndArray 1, EndObject 0.
                return depth + _depthAdjust;
            }
        }

        public override bool Read()
        {
            // This first Read reports either the token the constructor read or, when wrapping, the
            // synthetic StartObject.
            if(!_firstReadPerformed)
            {
                _firstReadPerformed = true;
                return true;
            }

            // Pops the token just reported and adds its depth step. After the last prefix token,
            // the base reader's read-ahead token becomes current without advancing the base
            // reader.
            if(_sourceType == SourceType.PrefixTokens)
            {
                _depthAdjust += _prefixTokens.Peek().DepthAdjustValue;

                _prefixTokens.Pop();

                if(_prefixTokens.Count > 0)
                {
                    return true;
                }

                _sourceType = SourceType.Reader;

                return true;
            }

            if(_sourceType == SourceType.Reader)
            {
                // Every remaining token of the input passes through, not only the first top-level
                // value.
                if(base.Read())
                {
                    return true;
                }

                // When the input runs out, EndObject becomes current with its depth step
                // subtracted but not yet popped; the next Read pops it and returns false.
                if(_useWrapper)
                {
                    _sourceType = SourceType.PostfixTokens;
                    _depthAdjust -= _postfixTokens.Peek().DepthAdjustValue;
                    return true;
                }

                return false;
            }

            if(_sourceType == SourceType.PostfixTokens)
            {
                if(_postfixTokens.Count == 0)
                {
                    return false;
                }

                _depthAdjust -= _postfixTokens.Peek().DepthAdjustValue;

                _postfixTokens.Pop();

                if(_postfixTokens.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only Read with TokenType and Value is supported; all the typed ReadAs methods throw.
        /// </summary>
        public override int? ReadAsInt32()
        {
            throw new NotSupportedException();
        }

        public override string ReadAsString()
        {
            throw new NotSupportedException();
        }

        public override byte[] ReadAsBytes()
        {
            throw new NotSupportedException();
        }

        public override decimal? ReadAsDecimal()
        {
            throw new NotSupportedException();
        }

        public override DateTime? ReadAsDateTime()
        {
            throw new NotSupportedException();
        }

        public override DateTimeOffset? ReadAsDateTimeOffset()
        {
            throw new NotSupportedException();
        }

        /// <see cref="JsonReader"/>
        public override JsonToken TokenType
        {
            get
            {
                // As for any JsonReader, there is no current token before the first Read.
                if(!_firstReadPerformed)
                {
                    return JsonToken.None;
                }

                switch(_sourceType)
                {
                    case SourceType.PrefixTokens:
                        return _prefixTokens.Peek().Token;

                    case SourceType.Reader:
                        return base.TokenType;

                    case SourceType.PostfixTokens:
                        // After the postfix tokens run out, TokenType and Value report None and
                        // null instead of throwing.
                        if(_postfixTokens.Count == 0)
                        {
                            return JsonToken.None;
                        }

                        return _postfixTokens.Peek().Token;
                }
                throw new InvalidOperationException("Unknown SourceType: " + _sourceType);
            }
        }

        /// <see cref="JsonReader"/>
        public override object Value
        {
            get
            {
                // Value has no first-read check. Before the first Read it already reports the
                // current phase's value: null for the synthetic StartObject, or the base reader's
                // first value.
                switch(_sourceType)
                {
                    case SourceType.PrefixTokens:
                        return _prefixTokens.Peek().Value;

                    case SourceType.Reader:
                        return base.Value;

                    case SourceType.PostfixTokens:
                        if(_postfixTokens.Count == 0)
                        {
                            return null;
                        }

                        return _postfixTokens.Peek().Value;
                }

                throw new InvalidOperationException("Unknown SourceType: " + _sourceType);
            }
        }

        /// <see cref="JsonReader"/>
        public override Type ValueType { get { return base.ValueType; } }

        private enum SourceType
        {
            PrefixTokens = 0,
            Reader,
            PostfixTokens
        }

        /// <summary>
        /// A synthetic token with its value and depth step: 1 for StartObject and EndObject built
        /// with one argument, and 0 for the "root" property name.
        /// </summary>
        private class TokenItem
        {
            public readonly JsonToken Token;
            public readonly string Value;
            public readonly int DepthAdjustValue;

            public TokenItem(JsonToken token)
            {
                Token = token;
                DepthAdjustValue = 1;
            }

            public TokenItem(JsonToken token, string value)
            {
                Token = token;
                Value = value;
            }
        }
    }
}
