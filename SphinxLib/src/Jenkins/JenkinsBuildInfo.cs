using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JenkinsCSharpApi.Interfaces;
using JenkinsCSharpApi.Services;

namespace SphinxLib.Jenkins
{
    public class JenkinsBuildInfo
    {
        public enum BuildState
        {
            Unknown,
            Success,
            Aborted,
            Unstable,
            Failure,
        }

        public enum EBuildMode
        {
            Unknown,
            Debug,
            Profile,
            Release,
        }

        public JenkinsBuildInfo(IBuildAdapter aBuildAdapter, string aXmlContent)
        {
            try
            {
                Artifacts = new List<KeyValuePair<string, string>>();
                BuildNumber = BuildAdapter.GetXmlNodeValue(aXmlContent, "number");
                int tempInt;
                if (Int32.TryParse(BuildNumber, out tempInt))
                {
                    BuildNumberVal = tempInt;
                }
                Url = BuildAdapter.GetXmlNodeValue(aXmlContent, "url");
                string buildStatusXml = aBuildAdapter.GetSpecificBuildStatusXml(BuildNumber);
                int buildDuration = 0;
                if (Int32.TryParse(BuildAdapter.GetXmlNodeValue(buildStatusXml, "duration"), out tempInt))
                {
                    buildDuration = tempInt;
                }

                LevelValue = 0;
                XElement levelValEl = BuildAdapter.GetAllElementsWithNodeName(buildStatusXml, "levelValue").FirstOrDefault();
                if (Int32.TryParse(levelValEl?.Value, out tempInt))
                {
                    LevelValue = tempInt;
                }

                Level = string.Empty;
                if (LevelValue > 0)
                {
                    Level = BuildAdapter.GetXmlNodeValue(buildStatusXml, "level");
                }

                try
                {
                    string description = BuildAdapter.GetXmlNodeValue(buildStatusXml, "description");
                    if (description.IndexOf("BuildMode: Profile", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        BuildMode = EBuildMode.Profile;
                    }
                    else if (description.IndexOf("BuildMode: Debug", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        BuildMode = EBuildMode.Debug;
                    }
                    else if (description.IndexOf("BuildMode: Release", StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        BuildMode = EBuildMode.Release;
                    }
                    else
                    {
                        BuildMode = EBuildMode.Unknown;
                    }
                }
                catch (Exception)
                {
                    BuildMode = EBuildMode.Unknown;
                }

                if (buildDuration > 0)
                {
                    string result = BuildAdapter.GetXmlNodeValue(buildStatusXml, "result");
                    if (result.IndexOf("SUCCESS", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        State = BuildState.Success;
                    }
                    else if (result.IndexOf("ABORTED", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        State = BuildState.Aborted;
                    }
                    else if (result.IndexOf("UNSTABLE", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        State = BuildState.Unstable;
                    }
                    else if (result.IndexOf("FAILURE", StringComparison.InvariantCultureIgnoreCase) >= 0)
                    {
                        State = BuildState.Failure;
                    }
                    else
                    {
                        State = BuildState.Unknown;
                    }
                }
                else
                {
                    State = BuildState.Unknown;
                }

                if (State == BuildState.Success)
                {
                    IEnumerable<XElement> artifacts = BuildAdapter.GetAllElementsWithNodeName(buildStatusXml, "artifact");
                    foreach (XElement artifact in artifacts)
                    {
                        string fileName = BuildAdapter.GetXmlNodeValue(artifact.ToString(), "fileName");
                        string relativePath = BuildAdapter.GetXmlNodeValue(artifact.ToString(), "relativePath");

                        Artifacts.Add(new KeyValuePair<string, string>(fileName, relativePath));
                    }
                }
            }
            catch (Exception)
            {
                State = BuildState.Unknown;
            }
        }

        public List<KeyValuePair<string, string>> Artifacts { get; }

        public string BuildNumber { get; }

        public EBuildMode BuildMode { get; }

        public int BuildNumberVal { get; }

        public int LevelValue { get; }

        public string Level { get; }

        public string Url { get; }

        public BuildState State { get; }

        public override string ToString()
        {
            return BuildNumber;
        }

        public string GetFullPath(int aArtifactIndex)
        {
            return Url + "artifact/" + Artifacts[aArtifactIndex].Value;
        }
    }
}
