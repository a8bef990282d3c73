/*
 * Declares serializable holders: one wraps version details for a single file, the other keeps its
 * contents in a field typed only as object.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Core;
using System.Runtime.CompilerServices;

[CompilationMapping(SourceConstructFlags.Module)]
public static class FileDataFormat
{
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable]
    public class VpnFileInfo
    {
        internal FileVersionInfo info;
    }

    [CompilationMapping(SourceConstructFlags.ObjectType)]
    [Serializable]
    public class VpnFileCollection
    {
        /// <summary>
        /// Typed as object, so callers must cast it before use.
        /// </summary>
        internal object vpnFiles;
    }
}
