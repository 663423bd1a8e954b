/*
 * Event data that carries an Exception, which is fixed when the object is built because the setter
 * is private.
 */
using System;

namespace BelriZo
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
