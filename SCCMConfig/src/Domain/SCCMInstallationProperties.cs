/*
 * Holds the detected properties of an SCCM installation: folders, site and server, version,
 * architecture and site type. It also derives version checks and the admin console and log paths
 * from the installation folder. SCCMProbingException carries a message for failures while probing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SCSWMI;

namespace SCCMConfig.Domain
{
    public enum Architecture
    {
        Unknown,
        x86,
        x64
    }

    public class SCCMProbingException : Exception
    {
        public SCCMProbingException(string message) : base(message) { }
    }

    public class SCCMInstallationProperties
    {
        public string InstallationFolder { get; set; }
        public string MOFfolder { get; set; }
        public string SiteCode { get; set; }
        public string ServerName { get; set; }
        public SCCM_Version Version { get; set; }
        public Architecture Architecture { get; set; }
        public List<string> Capabilities { get; set; }
        /// <summary>
        /// Stays Unknown until it is set.
        /// </summary>
        public SCCM2012SiteType SiteType { get; set; } = SCCM2012SiteType.Unknown;
        public bool HasCAS { get; set; }
        public bool Is2007R2andAbove { get; set; }

        /// <summary>
        /// Both checks compare against Version, so at most one of them is true.
        /// </summary>
        public bool Is2007 { get { return Version == SCCM_Version.SCCM_2007; } }
        public bool Is2012 { get { return Version == SCCM_Version.SCCM_2012; } }

        /// <summary>
        /// Path.Combine throws if InstallationFolder is null. For example, folder X gives
        /// X\AdminConsole, and the log properties give X\Logs\colleval.log and X\Logs\dataldr.log.
        /// </summary>
        public string AdminFolder { get { return Path.Combine(InstallationFolder, "AdminConsole"); } }
        public string CollEvalLogFullPath { get { return Path.Combine(InstallationFolder, "Logs", "colleval.log"); } }
        public string DataLdrLogPath { get { return Path.Combine(InstallationFolder, "Logs", "dataldr.log"); } }
    }
}
