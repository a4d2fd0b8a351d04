/*
 * Follows the InnerException chain to its end and returns the innermost exception, or the given
 * one when it has none.
 */
using System;

namespace Telrovik.Utils
{
    public static class ExceptionUtils
    {
        public static Exception GetMostInnerException(this Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }
    }
}
