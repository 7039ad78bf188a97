/*
 * Describes an application with name, version, key and sync state, and turns its free-form version
 * text into a normalized numeric version string.
 */
using System;
using Semver;

namespace Deployment_Client.Models
{
    public class Application
    {
        public string name { get; set; }
        public string version { get; set; }
        public string key { get; set; }
        public string timeChanged { get; set; }
        public bool installed { get; set; }
        public DateTime? syncedAt { get; set; }
        /// <summary>
        /// Extracts the version part of the text, parses it leniently as SemVer and prints it as a
        /// System.Version; on any error it logs and returns the raw version unchanged.
        /// </summary>
        public string GetNormalizedVersion()
        {
            try
            {
                return SemVersion.Parse(Deployment_Client.Components.StringHelper.GetVersionFromString(version), SemVersionStyles.Any).ToVersion().ToString(); 
            }
            catch (System.Exception e)
            {
                Deployment_Client.Components.Log.Write($"Error normalizing version '{version}' for application '{name}': {e.Message}");
            }
            return version;
        }
    }
}
