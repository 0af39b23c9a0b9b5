using System;
using System.Text;

namespace Mindscape.SyroRia.Common.Diagnostics.Log
{
    /// <summary>
    /// Collects output in memory; ToString gives all of it and TextLogged is raised after each
    /// write.
    /// </summary>
    public class StringLogger : IOutputLogger
    {
        private readonly StringBuilder _text = new StringBuilder();

        public event EventHandler TextLogged;

        public void Write(string value)
        {
            // Locked so concurrent writes never interleave inside the StringBuilder.
            lock (_text)
            {
                _text.Append(value);
            }
            // Raised outside the lock, so handlers never run while it is held. With several
            // writers, a handler's ToString can already include later text.
            TextLogged?.Invoke(this, EventArgs.Empty);
        }

        public void WriteLine()
        {
            Write(Environment.NewLine);
        }

        public void WriteLine(string value)
        {
            Write(value + Environment.NewLine);
        }

        public void WriteLine(string format, params object[] values)
        {
            WriteLine(string.Format(format, values));
        }

        public void WriteException(Exception exception)
        {
            WriteLine(exception.ToString());
        }

        public override string ToString()
        {
            lock (_text)
            {
                return _text.ToString();
            }
        }
    }
}
