/*
 * Copies a single dylib to its destination and signs the copy, with Setup declaring the source as
 * the only input and the destination as the only output.
 */
using System;
using PlayerBuildProgramLibrary;
using UnityEditor.OSXStandalone.CodeSigning;
using NiceIO;

public class MacOSCodeSignDylibCopy : EmbeddedCSharpCommandLineAction
{
    protected override int Run(string[] args)
    {
        var src = (NPath) args[0];
        var dst = (NPath) args[1];
        
        src.Copy(dst);
        var error = BundleSigner.SignDylib(dst.ToString());
        // Any result other than Ok, warnings included, is printed and the action returns -1.
        if (error != SigningError.Ok)
        {
            Console.Error.WriteLine(error.Message);
            return -1;
        }

        return 0;
    }

    public NPath Setup(NPath source, NPath dst)
    {
        //all the inputs
        SetupActionInvocation(new[] {source.InQuotes(), dst.InQuotes()}, new[] {source}, new[] {dst});
        return dst;
    }
}
