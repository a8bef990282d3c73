using System;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Result
{
    /// <summary>
    /// Runs an F# unit function and returns any exception as the Error value instead of throwing.
    /// </summary>
    public static FSharpResult<T, Exception> tryFromCall<T>(FSharpFunc<Unit, T> call)
    {
        try
        {
            // F# passes its unit value as null.
            return FSharpResult<T, Exception>.NewOk(call.Invoke(null));
        }
        catch (Exception e)
        {
            return FSharpResult<T, Exception>.NewError(e);
        }
    }
}
