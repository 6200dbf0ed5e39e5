/*
 * Copies a macOS bundle to a new location and code-signs the copy as a build action. Setup passes
 * the source and destination paths as the command-line arguments, declares every source file as an
 * input and the matching non-meta destination paths as outputs, and Run later reads those two
 * paths back by position.
 */
using System;
using System.Linq;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary;
using UnityEditor.OSXStandalone.CodeSigning;

public class MacOSCodeSignBundleCopy : EmbeddedCSharpCommandLineAction
{
    protected override int Run(string[] args)
    {
        var sourceBundle = (NPath) args[0];
        var dstBundle = (NPath) args[1];

        sourceBundle.Copy(dstBundle.Parent, FilesHelper.SkipMetaFiles);

        var flags = default(SignFlags);
        // Force signing is requested only when the source bundle has no CodeResources file, so an
        // already signed source is signed without the Force flag.
        if (!string.Format("{0}/Contents/_CodeSignature/CodeResources", sourceBundle).ToNPath().FileExists())
        {
            flags |= SignFlags.Force;
        }
        
        var signer = new BundleSigner(dstBundle.ToString());
        var error = signer.Sign(flags, out _);
        // Signer warnings still count as success; any other error is printed and the action
        // returns -1.
        if (error != SigningError.Ok && error.Type != SigningErrorType.Warning)
        {
            Console.Error.WriteLine(error.Message);
            return -1;
        }

        return 0;
    }

    public NPath[] Setup(NPath source, NPath dst)
    {
        //all the inputs
        var sourceFiles = source.Files(true);

        //ignoring meta files
        var outputs = sourceFiles.Where(FilesHelper.SkipMetaFiles).Select(path => (NPath)string.Format("{0}/{1}",dst,path.RelativeTo(source)));

        //a CodeResources file is produced when the source bundle has none
        if (!string.Format("{0}/Contents/_CodeSignature/CodeResources", source).ToNPath().FileExists())
            outputs = outputs.Concat(new[] {(NPath) string.Format("{0}/Contents/_CodeSignature/CodeResources", dst)});

        // The sequence is turned into an array once, so the registered outputs and the returned
        // paths are the same array.
        var outputsArray = outputs.ToArray();
        SetupActionInvocation(new[] {source.InQuotes(), dst.InQuotes()}, sourceFiles, outputsArray);

        return outputsArray;
    }
}
