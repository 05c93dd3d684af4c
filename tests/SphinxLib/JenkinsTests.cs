/*
 * Serves canned build XML from a local web server and checks what JenkinsBuildInfo and
 * JenkinsVersionInfo read from it. Each build is looked up by its API path and answered only with
 * the right Basic authorization, so a wrong path, a missing build or missing credentials all get a
 * 404.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using JenkinsCSharpApi.Infrastructure;
using JenkinsCSharpApi.Services;
using SphinxLib.Jenkins;
using Xunit;

namespace Tests.SphinxLib
{
    public class JenkinsTests
    {
        /// <summary>
        /// Build XML with duration, result, a description holding the build mode, a level action
        /// and one artifact.
        /// </summary>
        private static string Build(int aDuration, string aResult, string aDescription) =>
            $"<freeStyleBuild><duration>{aDuration}</duration><result>{aResult}</result><description>{aDescription}</description>" +
            "<action><levelValue>2</levelValue><level>Beta</level></action>" +
            "<artifact><fileName>setup.exe</fileName><relativePath>out/setup.exe</relativePath></artifact></freeStyleBuild>";

        [Fact]
        public void BuildInfoReadsJenkinsXml()
        {
            var builds = new Dictionary<string, string>
            {
                ["/job/tools/12/api/xml"] = Build(100, "SUCCESS", "BuildMode: Release"),
                ["/job/tools/13/api/xml"] = Build(100, "FAILURE", "BuildMode: Debug"),
                ["/job/tools/14/api/xml"] = Build(0, "", "running"),
            };
            // Basic authorization is the base64 of "user:token", the same user and token passed to
            // BuildAdapter below.
            var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:token"));
            using var jenkins = new WebServer(context =>
            {
                if (context.Request.Headers["Authorization"] != authorization ||
                    !builds.TryGetValue(context.Request.Url.AbsolutePath, out var xml))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(xml);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            });
            var adapter = new BuildAdapter(new HttpAdapter(new WebProxy()), jenkins.Url, "tools", "user", "token");
            // Each build starts from a short summary with number and url; its details are fetched
            // from that url plus "api/xml", matching the paths served above.
            JenkinsBuildInfo Info(int aNumber) =>
                new JenkinsBuildInfo(adapter, $"<build><number>{aNumber}</number><url>{jenkins.Url}job/tools/{aNumber}/</url></build>");

            var success = Info(12);
            Assert.Equal(12, success.BuildNumberVal);
            Assert.Equal(JenkinsBuildInfo.BuildState.Success, success.State);
            Assert.Equal(JenkinsBuildInfo.EBuildMode.Release, success.BuildMode);
            Assert.Equal(2, success.LevelValue);
            Assert.Equal("Beta", success.Level);
            Assert.Equal(new KeyValuePair<string, string>("setup.exe", "out/setup.exe"), success.Artifacts[0]);
            // The full artifact path is the build url plus "artifact/" plus the artifact's
            // relative path.
            Assert.Equal(jenkins.Url + "job/tools/12/artifact/out/setup.exe", success.GetFullPath(0));
            // The name is "v", the number, "-Rel" or "-Dbg" from the build mode, then the level.
            Assert.Equal("v12-Rel Beta", new JenkinsVersionInfo(success).Name);

            var failure = Info(13);
            Assert.Equal(JenkinsBuildInfo.BuildState.Failure, failure.State);
            // The failed build lists no artifacts even though its XML names one.
            Assert.Empty(failure.Artifacts);
            Assert.Equal("v13-Dbg Beta", new JenkinsVersionInfo(failure).Name);
            // Build 14 has an empty result and no build mode, so both read Unknown; build 15 has
            // no entry, is answered with 404 and also reads Unknown.
            Assert.Equal(JenkinsBuildInfo.BuildState.Unknown, Info(14).State);
            Assert.Equal(JenkinsBuildInfo.EBuildMode.Unknown, Info(14).BuildMode);
            Assert.Equal(JenkinsBuildInfo.BuildState.Unknown, Info(15).State);
        }
    }
}
