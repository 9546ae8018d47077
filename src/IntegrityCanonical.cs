/*
 * Tells the exceptions that must never be caught and carried on from: after them the process is
 * in no state to go on.
 */
using System;
using System.Threading;

namespace ServerManager
{
    internal static class IntegrityCanonical
    {
        internal static bool IsFatal(Exception e)
        {
            return e is OutOfMemoryException || e is StackOverflowException ||
                e is ThreadAbortException || e is AccessViolationException;
        }
    }
}
