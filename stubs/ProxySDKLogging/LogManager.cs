// Small working replacement for the outside ProxySDKLogging library, which can't be had here:
// only the members that the helper calls. Every logger writes its lines to standard error.
using System;
using System.Reflection;
using Proxy.Interface.Log;

namespace Proxy.Interface.Log
{
    public interface IPrxLog
    {
        void WriteInfo(string format, params object[] args);
        void WriteError(string format, params object[] args);
        void WriteException(Exception ex);
    }
}

namespace Proxy.Log
{
    public static class LogManager
    {
        /// <summary>
        /// The process's logger, ready before any other call.
        /// </summary>
        public static IPrxLog PrxLog { get; } = new DebugLogger(string.Empty);

        /// <summary>
        /// Returns a logger whose lines carry prefix. This replacement writes to standard error
        /// only, so the other arguments are not used.
        /// </summary>
        public static IPrxLog InitializeDebugLogger(string name, string prefix, Assembly assembly, bool option, object settings)
        {
            return new DebugLogger(prefix);
        }

        class DebugLogger : IPrxLog
        {
            readonly string prefix_;

            public DebugLogger(string prefix)
            {
                prefix_ = prefix;
            }

            public void WriteInfo(string format, params object[] args)
            {
                Write("INFO", string.Format(format, args));
            }

            public void WriteError(string format, params object[] args)
            {
                Write("ERROR", string.Format(format, args));
            }

            public void WriteException(Exception ex)
            {
                Write("ERROR", ex.ToString());
            }

            // Console.Error is read at every line, so a caller that redirects it catches what follows.
            void Write(string level, string text)
            {
                Console.Error.WriteLine("{0}[{1}] {2}", prefix_, level, text);
            }
        }
    }
}
