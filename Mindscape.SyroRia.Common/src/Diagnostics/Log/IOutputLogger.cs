/*
 * A text output sink for command-line tools, with Console-style Write and WriteLine overloads and
 * exception output.
 */
using System;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    public interface IOutputLogger
    {
        void Write(string value);
        void WriteLine();
        void WriteLine(string value);
        void WriteLine(string format, params object[] values);
        void WriteException(Exception exception);
    }
}
