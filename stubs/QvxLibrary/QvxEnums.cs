// Stand-in for the host SDK: the enums that the connector code names.
namespace GarvovexView.Qvx.QvxLibrary
{
    public enum QvxResult
    {
        QVX_OK,
        QVX_SYNTAX_ERROR,
        QVX_UNSUPPORTED_COMMAND,
        QVX_UNEXPECTED_COMMAND,
        QVX_SYSTEM_ERROR,
        QVX_PIPE_ERROR,
        QVX_READ_ERROR,
        QVX_TRANSMISSION_ERROR,
        QVX_OTHER_ERROR,
        QVX_ERROR_INPUT,
        QVX_CANCEL
    }

    public enum QvxCommand
    {
        QVX_CONNECT,
        QVX_EXECUTE,
        QVX_GET_EXECUTE_ERROR,
        QVX_GENERIC_COMMAND,
        QVX_DISCONNECT,
        QVX_TERMINATE,
        QVX_EDIT_CONNECT,
        QVX_EDIT_SELECT,
        QVX_STANDALONE,
        QVX_PROGRESS,
        QVX_ABORT
    }

    /// <summary>
    /// The storage of a field's values in the data stream. The signed, byte and IEEE names are
    /// other names for the same storage, so the row writer treats them alike.
    /// </summary>
    public enum QvxFieldType
    {
        QVX_TEXT,
        QVX_INTEGER,
        QVX_UNSIGNED_INTEGER,
        QVX_UNSIGNED_SMALL_INT,
        QVX_UNSIGNED_TINY_INT,
        QVX_REAL,
        QVX_SIGNED_INTEGER = QVX_INTEGER,
        QVX_SIGNED_SHORT = QVX_INTEGER,
        QVX_UNSIGNED_BYTE = QVX_UNSIGNED_TINY_INT,
        QVX_IEEE_REAL = QVX_REAL
    }

    public enum FieldAttrType
    {
        UNKNOWN,
        UNDEFINED,
        ASCII,
        INTEGER,
        REAL,
        MONEY,
        TIMESTAMP,
        DATE,
        TIME,
        INTERVAL
    }

    public enum QvxNullRepresentation
    {
        QVX_EMPTY_STRING,
        QVX_NULL_FLAG_SUPPRESS_DATA
    }

    public enum QvxLogFacility
    {
        Application
    }

    public enum QvxLogSeverity
    {
        Debug,
        Information,
        Error
    }
}
