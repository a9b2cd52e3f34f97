using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace LormeNix.Parse.Streaming
{
    /// <summary>
    /// Reads several JSON documents one after another from the same stream, returning false between
    /// documents.
    /// </summary>
    public class JsonContinuesTextReader : JsonTextReader
    {
        private readonly StreamReader _inputStream;
        private readonly FieldInfo _currentStateFieldInfo;
        private readonly FieldInfo _isEndOfFileFieldInfo;

        /// <summary>
        /// Indicate that is more data in input stream. This property is not thread safe
        /// and not defined when Read function is not called
        /// </summary>
        public bool HasMoreData { get; private set; }

        /// <summary>
        /// Json reader that support multiple Json documents in one input stream
        /// </summary>
        /// <param name="inputStream">Input stream</param>
        public JsonContinuesTextReader(StreamReader inputStream) : base(inputStream)
        {
            _inputStream = inputStream;
            // These private Newtonsoft.Json fields are reached by reflection, so they depend on
            // the library's internal field names.
            _currentStateFieldInfo = typeof(JsonReader).GetField("_currentState", BindingFlags.NonPublic | BindingFlags.Instance);
            _isEndOfFileFieldInfo = typeof(JsonTextReader).GetField("_isEndOfFile", BindingFlags.NonPublic | BindingFlags.Instance);
            // Dates are left as strings, so values are not reinterpreted according to the culture.
            DateParseHandling = DateParseHandling.None;
        }

        public override bool Read()
        {
            // Once a top-level document finishes, the state is reset to Start so the next Read
            // begins a new document rather than ending the reader.
            if (CurrentState == State.Finished && this.Depth == 0)
            {
                _currentStateFieldInfo.SetValue(this, State.Start);
                // More data remains unless both the stream and the parser's buffer are at end of
                // file.
                HasMoreData = (_inputStream.EndOfStream && (bool)(_isEndOfFileFieldInfo.GetValue(this))) ? false : true;
                return false;
            }

            HasMoreData = false;
            return base.Read();
        }
    }
}
