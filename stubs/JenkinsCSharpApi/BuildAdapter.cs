// Stand-in for the JenkinsCSharpApi library, which no registry serves: reads a Jenkins job's
// builds through Jenkins' XML API.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JenkinsCSharpApi.Infrastructure;
using JenkinsCSharpApi.Interfaces;

namespace JenkinsCSharpApi.Services
{
    public class BuildAdapter : IBuildAdapter
    {
        private readonly HttpAdapter _httpAdapter;
        private readonly string _jobUrl;
        private readonly string _user;
        private readonly string _apiToken;

        public BuildAdapter(HttpAdapter httpAdapter, string url, string projectName, string user, string apiToken)
        {
            _httpAdapter = httpAdapter;
            _jobUrl = url.TrimEnd('/') + "/job/" + projectName + "/";
            _user = user;
            _apiToken = apiToken;
        }

        /// <summary>
        /// The job's XML, which lists its builds.
        /// </summary>
        public string GetBuildStatusXml()
        {
            return _httpAdapter.Get(_jobUrl + "api/xml", _user, _apiToken);
        }

        public string GetSpecificBuildStatusXml(string buildNumber)
        {
            return _httpAdapter.Get(_jobUrl + buildNumber + "/api/xml", _user, _apiToken);
        }

        /// <summary>
        /// The value of the first element of that name, or null when there is none.
        /// </summary>
        public static string GetXmlNodeValue(string xml, string nodeName)
        {
            return GetAllElementsWithNodeName(xml, nodeName).FirstOrDefault()?.Value;
        }

        public static IEnumerable<XElement> GetAllElementsWithNodeName(string xml, string nodeName)
        {
            return XDocument.Parse(xml).Descendants(nodeName);
        }
    }
}
