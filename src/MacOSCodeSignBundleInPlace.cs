/*
 * Replaces the executable inside an existing bundle with an unsigned build and then signs the
 * whole bundle in place with forced signing. Setup declares the executable and the bundle's
 * CodeResources file as outputs and passes the bundle path, executable source and executable name
 * as arguments, which Run reads back by position.
 */
using System;
using System.Linq;
using Bee.Tools;
using PlayerBuildProgramLibrary;
using UnityEditor.OSXStandalone.CodeSigning;
using NiceIO;

public class MacOSCodeSignBundleInPlace : EmbeddedCSharpCommandLineAction
{
    protected override int Run(string[] args)
    {
        var bundle = (NPath) args[0];
        var executablePath = (NPath) args[1];
        var executableName = args[2];

        //copy the unsigned executable into the destination
        executablePath.Copy(string.Format("{0}/Contents/MacOS/{1}", bundle, executableName));
        
        //sign
        var signer = new BundleSigner(bundle.ToString());
        var error = signer.Sign(SignFlags.Force | SignFlags.Resources | SignFlags.Normal, out _);
        // Unlike the bundle copy action, a warning also fails this action here.
        if (error != SigningError.Ok)
        {
            Console.Error.WriteLine(error.Message);
            return -1;
        }

        return 0;
    }

    public NPath[] Setup(NPath bundle, NPath executableSource, NPath[] explicitInputs, string executableName)
    {
        var outputs = new NPath[]
        {
            string.Format("{0}/Contents/MacOS/{1}",bundle, executableName), 
            string.Format("{0}/Contents/_CodeSignature/CodeResources", bundle),
        };
        // Explicit inputs that are also outputs are dropped, so no file is declared as both, and
        // the executable source is always appended as an input.
        var inputs = explicitInputs.Where(p => !outputs.Contains(p)).Concat(new NPath[] {executableSource}).ToArray();
        SetupActionInvocation(new[] {bundle.InQuotes(), executableSource.InQuotes(), executableName.InQuotes()}, inputs, outputs);
        return outputs;
    }
}
