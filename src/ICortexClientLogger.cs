/*
 * Logging contract with Info, Debug, Warn and Error levels, each with and without an exception.
 * Every method's trailing parameters use caller-info attributes, so the compiler fills in the
 * calling file path, member name and line number when callers omit them.
 */
using System.Runtime.CompilerServices;

namespace MelraZo.Client
{
    public interface ICortexClientLogger
    {
        /// <summary>
        /// Callers should pass only msg (and ex); giving explicit values for file, func or line
        /// replaces the caller info.
        /// </summary>
        void Info(string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "",  [CallerLineNumber] int line = 0);

        void Info(Exception ex, string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);

        void Debug(string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);

        void Debug(Exception ex, string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);

        void Warn(string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);

        void Warn(Exception ex, string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);

        void Error(string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);

        void Error(Exception ex, string msg, [CallerFilePath] string file = "", [CallerMemberName] string func = "", [CallerLineNumber] int line = 0);
    }
}
