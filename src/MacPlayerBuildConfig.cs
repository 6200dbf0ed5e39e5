/// <summary>
/// What the editor says of a Mac player: its Info.plist values and the player variation to copy.
/// </summary>
public class MacPlayerBuildConfig
{
    public string VariationFolder;
    public string BundleIdentifier;
    public string BundleVersion;
    public string BuildNumber;
    public string ApplicationCategoryType;
    public string FullUnityVersion;
    public string UnityCopyright;
    public string CameraUsageDescription;
    public string MicrophoneUsageDescription;
}
