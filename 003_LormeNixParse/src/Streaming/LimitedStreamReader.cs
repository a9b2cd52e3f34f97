using System;
using System.IO;

namespace LormeNix.Parse.Streaming
{
    /// <summary>
    /// This class is a stream reader which has a limit and may stop reading from stream 
    /// before the end of stream. The limit counts number of character read.
    /// </summary>
    public class LimitedStreamReader : StreamReader
    {
        /// <summary>
        /// Defines a limit of total read characters, where -1 mean there is no limit.
        /// </summary>
        private readonly int _limit;

        /// <summary>
        /// Contains number of chars read from the input stream
        /// </summary>
        private int _readTotal;
        private StreamReader _baseStreamReader;

        public bool IsLimitExceed
        {
            // The limit is exceeded only once the count goes past it, so exactly _limit characters
            // can still be read; -1 disables the check.
            get { return _limit > -1 && _readTotal > _limit; }
        }

        public LimitedStreamReader(Stream stream, int limit = -1) : base(stream)
        {
            _limit = limit;
        }

        public LimitedStreamReader(StreamReader stream, int limit = -1) : base(stream.BaseStream)
        {
            _limit = limit;
            _baseStreamReader = stream;
        }

        public override int Read(char[] buffer, int index, int count)
        {
            // The check runs before the read, so one buffered read may cross the limit by up to
            // count characters before reads stop.
            if(_limit > -1 && _readTotal > _limit)
            {
                return 0;
            }

            int readChars = base.Read(buffer, index, count);

            _readTotal += readChars;

            return readChars;
        }

        public override int Read()
        {
            if(_limit > -1 && _readTotal > _limit)
            {
                return -1;
            }

            int readChar = base.Read();

            if(readChar != -1)
            {
                _readTotal++;
            }

            return readChar;
        }

        public override string ReadToEnd()
        {
            // ReadToEnd would bypass the character limit, so it is refused.
            throw new NotSupportedException();
        }

        public override string ReadLine()
        {
            if(_limit > -1 && _readTotal > _limit)
            {
                return null;
            }

            string readLine = base.ReadLine();

            if(readLine != null)
            {
                // Line terminators are not counted, so the total is slightly below the characters
                // consumed.
                _readTotal += readLine.Length;
            }

            return readLine;
        }

        public override void Close()
        {
            // When built from another StreamReader, that reader is closed too, since this reader
            // reads its BaseStream.
            if(_baseStreamReader != null)
            {
                _baseStreamReader.Close();
            }

            base.Close();
        }
    }
}
