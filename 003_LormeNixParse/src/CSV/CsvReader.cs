using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LormeNix.Parse.CSV
{
    /// <summary>
    /// Reads rows one line at a time. A quoted value may span lines, and every row must have the
    /// same column count as the first row read.
    /// </summary>
    public class CsvReader : IDisposable
    {
        private readonly TextReader _stream;  
        private readonly char _columnDelimiter;  
        private readonly char _quoteSymbol;  

        /// <summary>  
        /// Current line of the file  
        /// </summary>  
        private string _currentLine;
        /// <summary>  
        /// Current position in the current line  
        /// </summary>  
        private int _currentPos;
        /// <summary>   
        /// Current line number for the file   
        /// </summary>   
        private int _lineNumber;
        /// <summary>
        /// Zero means no row has been read yet. The first row sets the expected width for all later
        /// rows.
        /// </summary>
        private int _columnsNumber;
        private int _rowNumber;

        public CsvReader(TextReader stream, char columnDelimiter =',', char quoteSymbol = '\"')
        {
            _stream = stream;  
            _columnDelimiter = columnDelimiter;  
            _quoteSymbol = quoteSymbol;
        }

        public string[] ReadRow()
        {
            ReadNextLine();
            // An empty line counts as the end of input, so no rows after a blank line are ever
            // read.
            if (string.IsNullOrEmpty(_currentLine))  
            {  
                return null;  
            }

            var itemList = new List<string>();  
            while (true)
            {
                string item;
                if (_currentPos < _currentLine.Length && _currentLine[_currentPos] == _quoteSymbol)
                {
                    item = ReadQuotedColumn();
                }
                else
                {
                    item = ReadUnquotedColumn();
                }

                itemList.Add(item);

                // We have read the entire row  
                if (_currentLine == null || _currentPos == _currentLine.Length)
                {
                    break;
                }

                // We should have separator in the current position now. If not, the row is malformed   
                if (_currentLine[_currentPos] != _columnDelimiter)  
                {  
                    throw new ParserException(string.Format("Unexpected symbol '{0}'(#{4}) at (line {1}, col {2}). Delimiter '{3}' or EOL is expectd.",  
                        _currentLine[_currentPos], _lineNumber, _currentPos, _columnDelimiter, ((int)_currentLine[_currentPos])));
                }

                // Go to the next position  
                _currentPos++;
            }

            // Row numbers start at one and count rows, not physical lines. That differs from
            // _lineNumber when a quoted value spans lines.
            _rowNumber++;
            if (_columnsNumber == 0)
            {
                _columnsNumber = itemList.Count;
            }
            else if (_columnsNumber != itemList.Count)
            {
                // A mismatched row is rejoined with the delimiter only to show it in the message.
                // Quotes are not restored.
                var rowText = string.Join(_columnDelimiter.ToString(CultureInfo.InvariantCulture), itemList);
                var message = $"CSV is not valid: columns number of row {_rowNumber} is different from previous rows ({_columnsNumber} and {itemList.Count}).{Environment.NewLine}  row: {rowText}";
                throw new InvalidDataException(message);
            }

            return itemList.ToArray();
        }

        /// <summary>  
        /// start reading next line from the file  
        /// </summary>  
        private void ReadNextLine()
        {
            _currentLine = _stream.ReadLine();
            _currentPos = 0;
            _lineNumber++;
        }

        /// <summary>  
        /// Reads a column quoted with '"', (possibly) ending on a different line.  
        /// New line character(s) will appear as a part of column's value.  
        /// </summary>  
        private string ReadQuotedColumn()
        {
            // Skip opening quote character  
            _currentPos++;

            // The line breaks inside the value become Environment.NewLine, whatever the file used.
            var stringBuilder = new StringBuilder();
            while (true)
            {
                // Reached the end of line  
                if (_currentPos == _currentLine.Length)
                {
                    // The end of the input inside an open quote is an error and returns no partial
                    // value.
                    ReadNextLine();
                    if (_currentLine == null)
                    {
                        throw new ParserException("Unexpected end of file.");
                    }

                    stringBuilder.Append(Environment.NewLine);

                    continue;
                }

                // Quoted inner-character is escaped with a second quote  
                if (_currentLine[_currentPos] == _quoteSymbol)
                {
                    // Checks if we can safely advance 2 characters  
                    var nextPos = _currentPos + 1;
                    // A quote in the last position closes the value.
                    if (nextPos >= _currentLine.Length)  
                    {  
                        // Closing quote at the end of the line  
                        break;  
                    }

                    // Two consecutive quotes are unescaped into a single one  
                    if (_currentLine[nextPos] != _quoteSymbol)  
                    {  
                        // A single quote followed by anything other than a quote closes the value.
                        // ReadRow then requires a delimiter or the end of the line at that
                        // position.
                        break;  
                    }

                    // For a doubled quote, skip the first one and let the second be appended.
                    _currentPos++;
                }

                // Appends current character to the return list  
                stringBuilder.Append(_currentLine[_currentPos]);
                _currentPos++;
            }

            // Skip un-escaped quote character at the end of the column  
            _currentPos++;
            return stringBuilder.ToString();
        }

        /// <summary>  
        /// Reads a non quoted column from the CSV file  
        /// </summary>  
        private string ReadUnquotedColumn()
        {
            var startPos = _currentPos;
            // Advance until reaching the delimiter  
            _currentPos = _currentLine.IndexOf(_columnDelimiter, _currentPos);
            if (_currentPos == -1)
            {
                // reached end of line  
                _currentPos = _currentLine.Length;
            }

            // Two delimiters in a row produce an empty string, never null.
            if (_currentPos > startPos)
            {
                return _currentLine.Substring(startPos, _currentPos - startPos);
            }

            return string.Empty;
        }

        /// <summary>
        /// A count of 0 reads until the end. A positive count stops after that many rows.
        /// </summary>
        public IEnumerable<string[]> ReadRows(int count = 0)
        {
            for (int i = 0; count == 0 || i < count; i++)
            {
                var result = ReadRow();
                if (result == null)
                {
                    yield break;
                }

                yield return result;
            }
        }

        /// <summary>
        /// Disposing closes the underlying reader, which the caller passed in.
        /// </summary>
        public void Dispose()
        {
            _stream.Close();
        }
    }
}
