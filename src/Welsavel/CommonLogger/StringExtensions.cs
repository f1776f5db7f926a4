/*
 * Expands %NAME% environment variables in a path, such as %TEMP%\app.log.
 */
using System;

namespace Welsavel.CommonLogger
{
    public static class StringExtensions
    {
        public static string ParseEnvironmentVariable(this string path)
        {
            return Environment.ExpandEnvironmentVariables(path);
        }
    }
}
