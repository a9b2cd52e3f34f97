/*
 * Wraps a StringBuilder so that each write starting a new line is prefixed with tabs matching the
 * current indent level. IndentUp and IndentDown change the level between writes. The wrapped
 * builder is exposed, and writing to it directly skips indentation.
 */
using System;
using System.Linq;
using System.Text;

namespace LormeNix.Rest.Utils
{
    /// <summary>
    /// Wrapper for StringBuilder class. 
    /// It allows easily track indent level by automatic inserting TAB symbols after each new line symbol. 
    /// </summary>
    public class IndentedStringBuilder
    {
        private readonly StringBuilder _stringBuilder = new StringBuilder();
        /// <summary>
        /// Callers must keep IndentUp and IndentDown balanced. A negative value makes the next
        /// indent insertion throw, because StringBuilder.Append rejects a negative repeat count.
        /// </summary>
        private int _indentValue;

        public int IndentValue
        {
            get { return _indentValue; }
        }

        public StringBuilder BaseStringBuilder
        {
            get { return _stringBuilder; }
        }

        public void IndentUp()
        {
            _indentValue++;
        }

        public void IndentDown()
        {
            _indentValue--;
        }

        public StringBuilder Append(string value)
        {
            InsertIndent();
            return _stringBuilder.Append(value);
        }

        public StringBuilder AppendLine(string value)
        {
            InsertIndent();
            return _stringBuilder.AppendLine(value);
        }

        public StringBuilder AppendLine()
        {
            InsertIndent();
            return _stringBuilder.AppendLine();
        }

        public StringBuilder AppendFormat(string format, object arg0)
        {
            InsertIndent();
            return _stringBuilder.AppendFormat(format, arg0);
        }

        public StringBuilder AppendFormat(string format, params object[] args)
        {
            InsertIndent();
            return _stringBuilder.AppendFormat(format, args);
        }

        public StringBuilder AppendFormat(string format, object arg0, object arg1)
        {
            InsertIndent();
            return _stringBuilder.AppendFormat(format, arg0, arg1);
        }

        public StringBuilder AppendFormat(string format, object arg0, object arg1, object arg2)
        {
            InsertIndent();
            return _stringBuilder.AppendFormat(format, arg0, arg1, arg2);
        }

        public override string ToString()
        {
            return _stringBuilder.ToString();
        }

        private void InsertIndent()
        {
            // Tabs are added only when the buffer is empty or ends in a newline character. With
            // indent 2, AppendLine("x") then Append("y") gives "\t\tx" + newline + "\t\ty".
            // Newlines inside a value are not indented.
            if ((_stringBuilder.Length == 0) || Environment.NewLine.Contains(_stringBuilder[_stringBuilder.Length - 1]))
                _stringBuilder.Append('\t', _indentValue);
        }
    }
}
