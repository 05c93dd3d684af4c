using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using log4net;
using Newtonsoft.Json;
using SphinxLib.Network;
using JenkinsCSharpApi.Infrastructure;
using JenkinsCSharpApi.Interfaces;
using JenkinsCSharpApi.Services;


namespace SphinxLib.Jenkins
{
    public class JenkinsDataFetcher
    {
        // Each is read from the host's appSettings under its own name, with these defaults.
        private static readonly string JenkinsUrl = Setting(nameof(JenkinsUrl), "");
        private static readonly string JenkinsUser = Setting(nameof(JenkinsUser), "");
        private static readonly string JenkinsApiToken = Setting(nameof(JenkinsApiToken), "");
        private static readonly string ProjectNameSphinxTools = Setting(nameof(ProjectNameSphinxTools), "");

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly WebProxy Proxy = new WebProxy(Setting(nameof(Proxy), "http://192.168.178.1:8080"));

        private static string Setting(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public static JenkinsBuildInfo LatestSuccessfullJenkinsBuildInfo { get; private set; }

        public static JenkinsBuildInfo SphinxOperatorUpdateJenkinsBuildInfo { get; private set; }

        public static async Task FetchData()
        {
            await Task.Factory.StartNew( TaskFetchBuildInfos);
        }

        public static async Task FetchAndRunToolsUpdate()
        {
            await Task.Factory.StartNew(() => TaskFetchAndRunUpdate(SphinxOperatorUpdateJenkinsBuildInfo, "SphinxToolsSetup.exe"));
        }

        private static void TaskFetchBuildInfos()
        {
            try
            {
                Version currentOperatorVersion = Assembly.GetEntryAssembly().GetName().Version;
                List<JenkinsBuildInfo> buildInfos = FetchBuildInfos(ProjectNameSphinxTools);
                LatestSuccessfullJenkinsBuildInfo = buildInfos.FirstOrDefault(buildInfo => buildInfo.State == JenkinsBuildInfo.BuildState.Success);

                SphinxOperatorUpdateJenkinsBuildInfo = null;

                foreach (JenkinsBuildInfo jenkinsBuildInfo in buildInfos)
                {
                    if (jenkinsBuildInfo.State == JenkinsBuildInfo.BuildState.Success && currentOperatorVersion.Revision < jenkinsBuildInfo.BuildNumberVal)
                    {
                        if (SphinxOperatorUpdateJenkinsBuildInfo == null || SphinxOperatorUpdateJenkinsBuildInfo.BuildNumberVal < jenkinsBuildInfo.BuildNumberVal)
                        {
                            SphinxOperatorUpdateJenkinsBuildInfo = jenkinsBuildInfo;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Can't update the Operator. Please contact the Sphinx team to get the most recent version.");
                Log.Error("Can't reach jenkins. Detailed message: ", e);
            }
        }

        private static async void TaskFetchAndRunUpdate(JenkinsBuildInfo aJenkinsBuildInfo, string aUpdaterFilename)
        {
            try
            {
                string buildNumber = aJenkinsBuildInfo.BuildNumber;

                string toupdate = Path.Combine(Path.GetTempPath(), Path.GetFileName(aUpdaterFilename));

                string url = @"\\buildshare.example\builds\Sphinx\BUILD_ARTIFACTS\SphinxTools\" + buildNumber + @"\SPHINX\Tools\SphinxTools\" + aUpdaterFilename;


                Task<FileDownloader.ReturnValues> ret = FileDownloader.DownloadAsyncFromNas(new FileDownloader.DownloadOptions(Path.GetTempPath(),
                    url, aUpdaterFilename)
                {CancellationToken = new CancellationTokenSource(300000).Token});

                ret.Wait();

                if (ret.Result == FileDownloader.ReturnValues.Success)
                {
                    Process.Start(new ProcessStartInfo{ FileName = toupdate});
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Can't update the Operator. Please contact the Sphinx team to get the most recent version.");
                Log.Error("Can't reach jenkins. Detailed message: ", e);
            }
        }

        private static List<JenkinsBuildInfo> FetchBuildInfos(string aProjectName)
        {
            List<JenkinsBuildInfo> buildBayInfoList = new List<JenkinsBuildInfo>();
            var buildAdapter = new BuildAdapter(new HttpAdapter(Proxy), JenkinsUrl, aProjectName, JenkinsUser,
                JenkinsApiToken);
            var builds = BuildAdapter.GetAllElementsWithNodeName(buildAdapter.GetBuildStatusXml(), "build");
            int allReleaseCount = 0;
            int releaseCount = 0;
            foreach (XElement build in builds)
            {
                JenkinsBuildInfo buildBayInfo = new JenkinsBuildInfo(buildAdapter, build.ToString());
                if (buildBayInfo.LevelValue == 0)
                {
                    if (allReleaseCount < 10)
                    {
                        buildBayInfoList.Add(buildBayInfo);
                    }
                    allReleaseCount++;
                } else
                {
                    if (releaseCount < 3)
                    {
                        buildBayInfoList.Add(buildBayInfo);
                    }
                    releaseCount++;
                }

                if (allReleaseCount >= 10 && releaseCount >= 3)
                {
                    break;
                }
            }

            buildBayInfoList.Sort((JenkinsBuildInfo aLeft, JenkinsBuildInfo aRight) =>
            {
                return aLeft.BuildNumberVal.CompareTo(aRight.BuildNumberVal) * -1;
            });

            return buildBayInfoList;
        }
    }
}
