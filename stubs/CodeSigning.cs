// Stand-in for the code signing library: seals a bundle's files in its CodeResources and accepts only
// Mach-O files as dylibs. It embeds no signature.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace UnityEditor.OSXStandalone.CodeSigning;

[Flags]
public enum SignFlags { Normal = 1, Force = 2, Resources = 4 }

public enum SigningErrorType { Error, Warning }

/// <summary>What signing answered; Ok when it succeeded.</summary>
public class SigningError
{
    public static readonly SigningError Ok = new();

    public SigningErrorType Type { get; init; }
    public string Message { get; init; }
}

/// <summary>What a bundle was signed as.</summary>
public class BundleSignTarget { }

/// <summary>
/// Signs a bundle by writing Contents/_CodeSignature/CodeResources: a hash for every other file of it.
/// </summary>
public class BundleSigner(string bundlePath)
{
    // Thin 32- and 64-bit Mach-O in either byte order, and universal binaries.
    private static readonly uint[] MachOMagics = { 0xfeedface, 0xfeedfacf, 0xcefaedfe, 0xcffaedfe, 0xcafebabe };

    public SigningError Sign(SignFlags flags, out BundleSignTarget target)
    {
        target = new BundleSignTarget();
        var codeResources = Path.Combine(bundlePath, "Contents/_CodeSignature/CodeResources");
        if (!Directory.Exists(bundlePath))
            return new SigningError { Type = SigningErrorType.Error, Message = $"{bundlePath}: no such bundle" };
        if (File.Exists(codeResources) && !flags.HasFlag(SignFlags.Force))
            return new SigningError { Type = SigningErrorType.Warning, Message = $"{bundlePath}: is already signed" };
        var hashes = Directory.GetFiles(bundlePath, "*", SearchOption.AllDirectories).Where(f => f != codeResources).Order(StringComparer.Ordinal)
            .Select(f => $"{Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f)))}  {Path.GetRelativePath(bundlePath, f)}");
        Directory.CreateDirectory(Path.GetDirectoryName(codeResources));
        File.WriteAllLines(codeResources, hashes);
        return SigningError.Ok;
    }

    public static SigningError SignDylib(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return bytes.Length >= 4 && MachOMagics.Contains(BinaryPrimitives.ReadUInt32BigEndian(bytes))
            ? SigningError.Ok
            : new SigningError { Type = SigningErrorType.Error, Message = $"{path}: is not a Mach-O file" };
    }
}
