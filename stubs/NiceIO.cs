// Stand-in for the NiceIO path library: the members this build program calls, on System.IO.
namespace NiceIO;

public enum SlashMode { Forward }

/// <summary>
/// A file or folder path, kept with forward slashes; relative paths are relative to the working directory.
/// </summary>
public class NPath
{
    private readonly string _path;

    public NPath(string path) => _path = path.Replace('\\', '/').TrimEnd('/');

    public static implicit operator NPath(string path) => new NPath(path);

    public override string ToString() => _path;
    public override bool Equals(object obj) => obj is NPath other && other._path == _path;
    public override int GetHashCode() => _path.GetHashCode();

    public NPath Parent => Path.GetDirectoryName(_path);
    public string FileName => Path.GetFileName(_path);
    public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);
    public string Extension => Path.GetExtension(_path).TrimStart('.');

    public bool HasExtension(string extension) => Extension == extension;
    public bool FileExists() => File.Exists(_path);
    public bool DirectoryExists() => Directory.Exists(_path);
    public bool IsChildOf(NPath folder) => _path.StartsWith(folder._path + "/");
    public NPath RelativeTo(NPath folder) => Path.GetRelativePath(folder._path, _path);
    public string InQuotes(SlashMode slashMode = SlashMode.Forward) => _path.InQuotes();
    public string ReadAllText() => File.ReadAllText(_path);
    internal void CreateParentDirectory() => Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));

    public NPath[] Files(bool recurse) =>
        Directory.GetFiles(_path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToNPaths().ToArray();

    public NPath[] Files(string[] extensions, bool recurse) => Files(recurse).Where(f => extensions.Contains(f.Extension)).ToArray();

    /// <summary>Copies this file or folder to dest, or into dest under its own name when dest is a folder.</summary>
    public NPath Copy(NPath dest, Func<NPath, bool> filter = null)
    {
        if (dest.DirectoryExists())
            dest = $"{dest}/{FileName}";
        if (!DirectoryExists())
        {
            dest.CreateParentDirectory();
            File.Copy(_path, dest._path, true);
        }
        else foreach (var file in Files(true).Where(filter ?? (_ => true)))
            file.Copy($"{dest}/{file.RelativeTo(this)}");
        return dest;
    }
}

public static class Extensions
{
    public static NPath ToNPath(this string path) => path;
    public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => new NPath(p));
    public static string InQuotes(this string text) => $"\"{text}\"";
}
