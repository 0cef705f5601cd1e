/*
 * Stand-in for Tizen.Log, the platform's logging calls. Warnings and errors go to standard error;
 * debug and info messages go to System.Diagnostics.Debug, as the platform keeps them out of the
 * program's own output.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Tizen
{
    public static class Log
    {
        public static void Debug(string tag, string message, [CallerFilePath] string file = "",
            [CallerMemberName] string func = "", [CallerLineNumber] int line = 0) =>
            global::System.Diagnostics.Debug.WriteLine(Format("D", tag, message, file, func, line));

        public static void Info(string tag, string message, [CallerFilePath] string file = "",
            [CallerMemberName] string func = "", [CallerLineNumber] int line = 0) =>
            global::System.Diagnostics.Debug.WriteLine(Format("I", tag, message, file, func, line));

        public static void Warn(string tag, string message, [CallerFilePath] string file = "",
            [CallerMemberName] string func = "", [CallerLineNumber] int line = 0) =>
            Console.Error.WriteLine(Format("W", tag, message, file, func, line));

        public static void Error(string tag, string message, [CallerFilePath] string file = "",
            [CallerMemberName] string func = "", [CallerLineNumber] int line = 0) =>
            Console.Error.WriteLine(Format("E", tag, message, file, func, line));

        private static string Format(string level, string tag, string message, string file, string func, int line) =>
            $"{level}/{tag}: {Path.GetFileName(file)}: {func}({line}) > {message}";
    }
}
