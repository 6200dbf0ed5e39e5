// Stand-in for the editor's Xcode API: plists and project.pbxproj, read and written by plist-cil.
using System.Text;
using Claunia.PropertyList;

namespace UnityEditor.iOS.Xcode;

/// <summary>A dictionary of a plist document.</summary>
public class PlistElementDict
{
    internal readonly NSDictionary Dict;

    internal PlistElementDict(NSDictionary dict) => Dict = dict;

    public void SetString(string key, string val) => Dict[key] = new NSString(val);
}

/// <summary>An XML property list.</summary>
public class PlistDocument
{
    public PlistElementDict root;

    public void ReadFromString(string text) => root = new PlistElementDict((NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text)));

    public string WriteToString() => root.Dict.ToXmlPropertyList();
}

/// <summary>An Xcode project, as the OpenStep text of its project.pbxproj.</summary>
public class PBXProject
{
    private NSDictionary m_Root;

    private NSDictionary Objects => (NSDictionary)m_Root["objects"];

    private NSDictionary Object(string guid) => (NSDictionary)Objects[guid];

    private static IEnumerable<string> Guids(NSObject array) => ((NSArray)array).Select(o => o.ToString());

    public void ReadFromString(string text) => m_Root = (NSDictionary)PropertyListParser.Parse(Encoding.UTF8.GetBytes(text));

    // Xcode reads a project only behind this first line.
    public string WriteToString() => "// !$*UTF8*$!\n" + m_Root.ToASCIIPropertyList();

    public string TargetGuidByName(string name) =>
        Objects.Keys.First(guid => Object(guid)["isa"].ToString() == "PBXNativeTarget" && Object(guid)["name"].ToString() == name);

    public string GetSourcesBuildPhaseByTarget(string targetGuid) => BuildPhase(targetGuid, phase => phase["isa"].ToString() == "PBXSourcesBuildPhase");

    public string GetCopyFilesBuildPhaseByTarget(string targetGuid, string dstSubfolderSpec) => BuildPhase(targetGuid,
        phase => phase["isa"].ToString() == "PBXCopyFilesBuildPhase" && phase["dstSubfolderSpec"].ToString() == dstSubfolderSpec);

    private string BuildPhase(string targetGuid, Func<NSDictionary, bool> match) => Guids(Object(targetGuid)["buildPhases"]).First(guid => match(Object(guid)));

    private IEnumerable<NSDictionary> BuildSettings(string targetGuid) =>
        Guids(Object(Object(targetGuid)["buildConfigurationList"].ToString())["buildConfigurations"]).Select(guid => (NSDictionary)Object(guid)["buildSettings"]);

    /// <summary>Sets the property in every build configuration of the target.</summary>
    public void SetBuildProperty(string targetGuid, string name, string value)
    {
        foreach (var settings in BuildSettings(targetGuid))
            settings[name] = new NSString(value);
    }

    /// <summary>Adds the value to the property's list in every build configuration of the target.</summary>
    public void AddBuildProperty(string targetGuid, string name, string value)
    {
        foreach (var settings in BuildSettings(targetGuid))
        {
            var values = settings.ContainsKey(name) ? settings[name] as NSArray ?? new NSArray(settings[name]) : new NSArray();
            values.Add(new NSString(value));
            settings[name] = values;
        }
    }

    /// <summary>Adds a file, relative to the project's folder, to the main group; returns its guid.</summary>
    public string AddFile(string path)
    {
        var fileGuid = AddObject(new NSDictionary { { "isa", "PBXFileReference" }, { "path", path }, { "sourceTree", "SOURCE_ROOT" } });
        ((NSArray)Object(Object(m_Root["rootObject"].ToString())["mainGroup"].ToString())["children"]).Add(new NSString(fileGuid));
        return fileGuid;
    }

    public void AddFileToBuildSection(string sectionGuid, string fileGuid) =>
        ((NSArray)Object(sectionGuid)["files"]).Add(new NSString(AddObject(new NSDictionary { { "isa", "PBXBuildFile" }, { "fileRef", fileGuid } })));

    private string AddObject(NSDictionary obj)
    {
        var guid = Guid.NewGuid().ToString("N")[..24].ToUpperInvariant();
        Objects[guid] = obj;
        return guid;
    }
}
