// Stand-in for the JenkinsCSharpApi library, which no registry serves: the members SphinxLib calls.
namespace JenkinsCSharpApi.Interfaces
{
    public interface IBuildAdapter
    {
        string GetBuildStatusXml();
        string GetSpecificBuildStatusXml(string buildNumber);
    }
}
