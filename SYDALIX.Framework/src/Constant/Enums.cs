namespace SYDALIX.Framework.Constant
{
    /// <summary>
    /// Severity of a log line.
    /// </summary>
    public enum LogLevels
    {
        DEBUG = 0,
        INFO = 1,
        Warning = 2,
        Error = 3
    }

    public enum LogModules
    {
        UNKNOWN = 0
    }

    /// <summary>
    /// Drop marker shown on a row or tree item while dragging.
    /// </summary>
    public enum Highlight
    {
        None,
        Up,
        Down,
        DragTop,
        DragBottom,
        DragInner
    }

    /// <summary>
    /// Result of FunctionCommons.ValidatePatchName / ValidateComment. Invalid: the text is rejected;
    /// ValidPatchName: a usable patch name; ValidComment: a usable comment;
    /// NullOrSpace: the text is empty or blank.
    /// </summary>
    public enum ValidationError
    {
        Invalid,
        ValidPatchName,
        ValidComment,
        NullOrSpace
    }
}
