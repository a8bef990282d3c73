/*
 * Starts a caller-configured process, blocks until it ends, and turns a failed start or nonzero
 * exit code into an exception naming the arguments.
 */
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace Dalrotia.VPN.Diag
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static class RunProcess
    {
        /// <summary>
        /// filename and args only feed error messages; p must already carry its start settings.
        /// </summary>
        internal static int Run(string filename, string args, Process p)
        {
            if (!(p.Start()))
            {
                string str = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("Couldn't start [%s] with args [%s]")).Invoke(filename).Invoke(args);
                throw new Exception(str);
            }
            // ExitCode can be read only after the process has exited, so this wait must come
            // first.
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                string str2 = PrintfModule.PrintFormatToStringThen<FSharpFunc<int, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<int, FSharpFunc<string, string>>, Unit, string, string, Tuple<int, string>>("nonzero exit code: %i with args[%s]")).Invoke(p.ExitCode).Invoke(args);
                throw new Exception(str2);
            }
            // Always zero here, since any other code threw above.
            return p.ExitCode;
        }
    }
}
