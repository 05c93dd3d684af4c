using System;

namespace SphinxLib.Jenkins
{
    public class JenkinsVersionInfo
    {
        public JenkinsVersionInfo( JenkinsBuildInfo aBuildinfo)
        {
            JenkinsBuild = aBuildinfo;
            Name = $"v{aBuildinfo.BuildNumberVal}";
            switch (JenkinsBuild.BuildMode)
            {
                case JenkinsBuildInfo.EBuildMode.Debug:
                    Name += "-Dbg";
                    break;
                case JenkinsBuildInfo.EBuildMode.Profile:
                    Name += "-Prof";
                    break;
                case JenkinsBuildInfo.EBuildMode.Release:
                    Name += "-Rel";
                    break;
                case JenkinsBuildInfo.EBuildMode.Unknown:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (JenkinsDataFetcher.LatestSuccessfullJenkinsBuildInfo == aBuildinfo)
            {
                Name += " (Latest Successful JenkinsBuild)";
            }

            if (!string.IsNullOrEmpty(aBuildinfo.Level))
            {
                Name += " " + aBuildinfo.Level;
            }
        }

        public string Name { get; }
        public JenkinsBuildInfo JenkinsBuild { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
