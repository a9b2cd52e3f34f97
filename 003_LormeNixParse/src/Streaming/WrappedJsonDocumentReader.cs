/*
 * Presents only the first top-level value of another JSON reader as a token stream, optionally
 * wrapped in a synthetic object so that it reads as {"root": value}. The constructor reads the
 * first token ahead and picks a starting phase. Read then walks three phases in order: the prefix
 * tokens, the inner reader and the postfix tokens. _sourceType marks the current phase, and
 * _depthAdjust shifts the inner reader's depth by the wrapper's nesting. Wrapping happens when
 * forceWrap is set or when the first value is an array, and reading stops after the first value's
 * closing token or scalar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LormeNix.Parse.Streaming
{
    public class WrappedJsonDocumentReader : JsonReader
    {
        private readonly JsonReader _reader;
        private readonly bool _wrapRootArray;
        /// <summary>
        /// A Stack built from an array pops in reverse order, so StartObject comes out first and
        /// the "root" property name second.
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

        /// <summary>
        /// Defaults to PrefixTokens, which is also the value left in place when the constructor
        /// stops early on empty input.
        /// </summary>
        private SourceType _sourceType;
        /// <summary>
        /// The first Read only sets this flag and reports the token the constructor already read,
        /// without advancing.
        /// </summary>
        private bool _firstReadPerformed;
        private readonly bool _useWrapper;
        /// <summary>
        /// Added to the inner reader's depth. It becomes 1 once the synthetic StartObject is passed
        /// and drops back to 0 when the closing EndObject is reported.
        /// </summary>
        private int _depthAdjust;
        private readonly bool _initError;

        public bool InitError { get { return _initError; } }

        public bool WrapRootArray => _wrapRootArray;

        public WrappedJsonDocumentReader(JsonReader reader, bool forceWrap)
        {
            _reader = reader;
            // Reads ahead so that the first token can decide whether to wrap; Read later reports
            // this same token rather than reading again.
            _reader.Read();

            // This support empty files
            if(_reader.TokenType == JsonToken.None)
            {
                _initError = true;
                return;
            }

            // forceWrap wraps any first value, object or scalar, and leaves _wrapRootArray false,
            // so WrapRootArray tells a wrapped array apart from a forced wrap.
            if(forceWrap)
            {
                _sourceType = SourceType.PrefixTokens;
                _useWrapper = true;
                return;
            }

            if(_reader.TokenType == JsonToken.StartArray)
            {
                _useWrapper = true;
                _wrapRootArray = true;
                _sourceType = SourceType.PrefixTokens;
                return;
            }

            _sourceType = SourceType.Reader;
        }

        /// <summary>
        /// Example for input [1] with wrapping: StartObject 0, PropertyName root 1, StartArray 1,
        /// the integer 2, EndArray 1, EndObject 0.
        /// </summary>
        public override int Depth
        {
            get
            {
                return _reader.Depth + _depthAdjust;
            }
        }

        public override bool Read()
        {
            if(_initError)
            {
                return false;
            }

            if(!_firstReadPerformed)
            {
                _firstReadPerformed = true;
                return true;
            }

            // Each Read pops the token just reported and adds its depth step. Once the last prefix
            // token is popped, the inner reader's read-ahead token becomes current without a read.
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
                // Handle nested Json documents
                if(_reader.Depth > 0 || _reader.TokenType == JsonToken.StartObject || _reader.TokenType == JsonToken.StartArray || _reader.TokenType == JsonToken.Comment)
                {
                    // At depth 0 only an opening object or array (or a comment) leads on; a
                    // closing token or a scalar ends the first top-level value.
                    return _reader.Read();
                }

                // Switching to the postfix phase reports EndObject at once; its depth step is
                // subtracted here without popping, and the next Read pops it and returns false.
                if(_useWrapper)
                {
                    _sourceType = SourceType.PostfixTokens;
                    _depthAdjust -= _postfixTokens.Peek().DepthAdjustValue;
                    return true;
                }

                // Unwrapped, the stream ends after the first value; for input 5 the first Read
                // returns true and the second returns false.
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

        /// <see cref="JsonReader"/>
        public override JsonToken TokenType
        {
            get
            {
                // On empty input every Read returns false and TokenType stays None.
                if(_initError)
                {
                    return JsonToken.None;
                }

                switch(_sourceType)
                {
                    case SourceType.PrefixTokens:
                        if(_prefixTokens.Count == 0)
                        {
                            return JsonToken.None;
                        }
                        return _prefixTokens.Peek().Token;

                    case SourceType.Reader:
                        return _reader.TokenType;

                    case SourceType.PostfixTokens:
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
                // StartObject and EndObject carry no value, so Value is null for them and "root"
                // for the synthetic property name.
                switch(_sourceType)
                {
                    case SourceType.PrefixTokens:
                        if(_prefixTokens.Count == 0)
                        {
                            return null;
                        }

                        return _prefixTokens.Peek().Value;

                    case SourceType.Reader:
                        return _reader.Value;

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
        public override Type ValueType { get { return _reader.ValueType; } }

        /// <see cref="JsonReader"/>
        public override int? ReadAsInt32()
        {
            // Only Read with TokenType and Value is supported; all the typed ReadAs methods throw.
            throw new NotSupportedException();
        }

        /// <see cref="JsonReader"/>
        public override string ReadAsString()
        {
            throw new NotSupportedException();
        }

        /// <see cref="JsonReader"/>
        public override byte[] ReadAsBytes()
        {
            throw new NotSupportedException();
        }

        /// <see cref="JsonReader"/>
        public override decimal? ReadAsDecimal()
        {
            throw new NotSupportedException();
        }

        /// <see cref="JsonReader"/>
        public override DateTime? ReadAsDateTime()
        {
            throw new NotSupportedException();
        }

        /// <see cref="JsonReader"/>
        public override DateTimeOffset? ReadAsDateTimeOffset()
        {
            throw new NotSupportedException();
        }

        public override char QuoteChar
        {
            get
            {
                return _reader.QuoteChar;
            }
        }

        /// <summary>
        /// Taken from the inner reader, so the path never includes the synthetic root property,
        /// even while a synthetic token is current.
        /// </summary>
        public override string Path
        {
            get
            {
                return _reader.Path;
            }
        }

        private enum SourceType
        {
            PrefixTokens = 0,
            Reader,
            PostfixTokens
        }

        /// <summary>
        /// A synthetic token with its value and the depth step it contributes: 1 for StartObject
        /// and EndObject built with one argument, and 0 for the named property.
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
