/*
 * Adds, replaces or removes SCS extension blocks inside SCCM hardware inventory MOF files and
 * recompiles them with mofcomp.exe. Subclasses supply PerformActions and the parameterless version
 * lookups; DoWork sets the MOF folder from the SCCM properties and then calls PerformActions. Each
 * block sits between versioned start and end marker comments inside SCCM's own "Added extensions"
 * section. UpdateSpecificMoFfile keeps a ".SCS.bak" copy of its target, rewrites and compiles the
 * file, and writes back and recompiles that copy if a step throws. Versions are read back by
 * parsing the number out of a block's start marker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Security.Principal;
using SCCMConfig.Domain;
using SCCMConfig.DAL;
using SCCMConfig.Actions.SCCM_DB_WQL;
using SCCMConfig.Properties;

namespace SCCMConfig.Actions
{
    public abstract class MofUpdaterBase
    {
        #region Constants

        /// <summary>
        /// These are names of embedded MOFs. GetMofText drops their last name segment to find the
        /// SCCM file they extend, so the first two target sms_def.mof and the third targets
        /// configuration.mof.
        /// </summary>
        protected const string sms_def_mof = @"sms_def_AMT.mof";
        protected const string sms_def_mof_discovery = @"sms_def_SCSDiscovery.mof";
        protected const string configuration_mof = @"configuration_AMT.mof";

        const string _MOFComp_File = "mofcomp.exe";
        const string _MOFComp_Param = " -class:forceupdate \"{0}\" ";

        const string _SCCM_MOF_path = @"Microsoft Configuration Manager\inboxes\clifiles.src\hinv";

        const string _SCCM_MOF_StartExtentionPart =
"//========================\r\n// Added extensions start\r\n//========================";
        const string _SCCM_MOF_EndExtentionPart =
"//========================\r\n// Added extensions end\r\n//========================";
        
        const string _SCS_MOF_StartExtentionPart1 = "//=== SCS {0} extension start ver.{1} ===";
        const string _SCS_MOF_EndExtentionPart = "//==== SCS {0} extension end ====";
        
        //This is the mof version until 1.x
        const string _SCS_MOF_StartExtention1x = "//===SCS extension start ver.{0} ===";
        const string _SCS_MOF_EndExtention1x = "//====SCS extension end ====";

        /// <summary>
        /// This is the length of the leading slice of the embedded MOF used to recognise an
        /// unmarked 1.x block; such a block is taken to end at the "};" after the last mention of
        /// the table object below.
        /// </summary>
        const int _OLD_SCS_MOF_Start_Compare_Index = 220;
        const string _SCS_MOF_Last_Table_Object = "Intel_AMT_OSInfo";

        /// <summary>
        /// Prefix for the embedded MOF resource names, e.g. "MOFs.sms_def_AMT.mof".
        /// </summary>
        protected const string mof_resource_prefix = "MOFs.";
        #endregion Constants

        #region members
        /// <summary>
        /// Folder holding SCCM's MOF files. DoWork, UpdateMOFfolder and each version lookup set it,
        /// and GetMofText reads it.
        /// </summary>
        protected string _MOFFolder = null;
        protected SCSProperties _SCSProps;
        protected SCCMInstallationProperties _SCCMProps;

        #endregion members

        #region ctor
        public MofUpdaterBase(SCSProperties pSCSProperties, SCCMInstallationProperties pSCCMProps)
        {
            _SCSProps = pSCSProperties;
            _SCCMProps = pSCCMProps;
        }
        #endregion ctor

        #region Public Properties and Functions
        public System.Version AMTMofVersion 
        {
            get
            {
                return AMTSchemaVersion();
            }
        }
        public System.Version DiscoveryMofVersion 
        {
            get
            {
                return DiscoverySchemaVersion();
            }
        }
        public bool DoWork()
        {
            _MOFFolder = _SCCMProps.MOFfolder;
            return PerformActions();
        }

        public abstract bool PerformActions();

        public void UpdateMOFfolder(string folder)
        {
            _MOFFolder = folder;
        }

        #endregion Public Properties and Functions

        #region Private Functions

        /// <summary>
        /// Get the version of a MOF.
        /// </summary>
        /// <param name="mofFile">Name of MOF file</param>
        /// <returns>The version of the MOF. null if not found.</returns>
        protected System.Version AMTSchemaVersion(string mofFile)
        {
            // Resets the folder to the SCCM properties value first, so a folder set through
            // UpdateMOFfolder is replaced for this lookup and afterwards.
            UpdateMOFfolder(_SCCMProps.MOFfolder);
            return FindVersion(mofFile, "Intel AMT");
        }
        protected System.Version DiscoverySchemaVersion(string mofFile)
        {
            UpdateMOFfolder(_SCCMProps.MOFfolder);
            System.Version version = FindVersion(mofFile, "Platform Discovery");
            // Null or 0.0 means nothing usable was found under the shorter feature name, so the
            // longer name is tried.
            if (version == null || version.Equals(new System.Version()))
            {
                version = FindVersion(mofFile, "Intel SCS Platform Discovery");
            }
            return version;
        }
        protected abstract System.Version AMTSchemaVersion();
        protected abstract System.Version DiscoverySchemaVersion();

        /// <summary>
        /// With removeOnly, the feature's block is stripped and the matching "_remove" MOF is
        /// compiled; otherwise the old block is replaced by the embedded MOF. addExtension allows
        /// creating a missing SCCM extension section and accepts an old block outside it. The
        /// method returns true or throws.
        /// </summary>
        protected bool UpdateSpecificMoFfile(string mofFile, bool removeOnly, bool addExtension, string featureName)
        {
            //initilaize mof files
            string mof_full_path;
            
            string backUp = string.Empty;
            // backUp keeps the file text exactly as read, before any section is added, so the
            // backup file reflects the original.
            string fileContent = backUp = GetMofText(mofFile, out mof_full_path);

            if (!fileContent.Contains(_SCCM_MOF_StartExtentionPart))
            {
                if (!addExtension) // possibly the mofcomp had failed and the regitry was restored but mof is still broken
                {
                    throw new Exception(Resources.CannotFindSCCMMofExtentionSection + mofFile);
                }
                else
                {
                    // The SCCM markers are appended after the existing text, separated by blank
                    // lines, so new blocks can be inserted after the start marker.
                    fileContent = string.Format
                        (
                            "{3}{3}{0}{3}{3}{1}{3}{3}{2}{3}{3}",
                                fileContent,
                                _SCCM_MOF_StartExtentionPart,
                                _SCCM_MOF_EndExtentionPart,
                                Environment.NewLine
                         );
                }
            }

            // New blocks are stamped with the entry assembly's version, so the file is rewritten
            // whenever the running program's version differs from the stamped one.
            string scsVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
            string _SCS_MOF_StartExtention = string.Format(_SCS_MOF_StartExtentionPart1, featureName, scsVersion);
            // A block already carrying the current version means the file is up to date, so
            // nothing is written and no backup is made.
            if (fileContent.Contains(_SCS_MOF_StartExtention) && !removeOnly) //there is nothing that need to be done, its already in the mof
            {
                return true;
            }
            
            //Create backup
            string backupMOF = mof_full_path + ".SCS.bak";
            // An existing backup is kept rather than overwritten, so a backup left by an earlier
            // run still holds that run's original text.
            if (!File.Exists(backupMOF))
            {
                using (StreamWriter sw = new StreamWriter(backupMOF, false))
                {
                    sw.Write(backUp);
                }
            }

            bool success = false;
            try
            {
                
                string mof = ResourceExtractor.GetTextFileFromResource(mof_resource_prefix + mofFile);
                
                #region Edit the file content
                //find SCCM extension section
                int sccmExtensionStart = fileContent.IndexOf(_SCCM_MOF_StartExtentionPart) + _SCCM_MOF_StartExtentionPart.Length;
                int sccmExtensionEnd = fileContent.IndexOf(_SCCM_MOF_EndExtentionPart);

                RemoveOldMofData(mof, ref fileContent, sccmExtensionStart, sccmExtensionEnd, addExtension, featureName, scsVersion);
                Thread.Sleep(1000);
                string tempMOFContent;
                #endregion
                if (removeOnly)
                {
                    tempMOFContent = fileContent;
                    // For example, "sms_def_AMT.mof" becomes "sms_def_AMT_remove.mof". The
                    // embedded file of that name is written to the current directory, compiled and
                    // deleted, and the file text minus the old block is then saved below.
                    string tempMOFfileName = mofFile.Replace(".", "_remove.");
                    string tempMOF = ResourceExtractor.GetTextFileFromResource(mof_resource_prefix + tempMOFfileName);
                    using (StreamWriter sw = new StreamWriter(tempMOFfileName, false))
                    {
                        sw.Write(tempMOF);
                    }

                    RunCommand(_MOFComp_File, String.Format(_MOFComp_Param, tempMOFfileName));

                    File.Delete(tempMOFfileName);
                }
                else
                {
                    #region Append the mof content
                    // Block layout is the start marker with feature and current version, then the
                    // embedded MOF, then the end marker, each separated by a line break.
                    string config_mof_extention = string.Format
                        (
                        "{3}{0}{3}{2}{3}{1}{3}", 
                        _SCS_MOF_StartExtention,
                        string.Format(_SCS_MOF_EndExtentionPart, featureName),
                        mof,
                        Environment.NewLine
                        );

                    tempMOFContent = AppendToMofExtentionSection(fileContent, config_mof_extention);
                }
                #endregion
                using (StreamWriter sw = new StreamWriter(mof_full_path, false))
                {
                    sw.Write(tempMOFContent);
                }

                // A failure here or in any step above lands in the catch, which restores the
                // backup text.
                RunCommand(_MOFComp_File, String.Format(_MOFComp_Param, mof_full_path));

                success = true;
            }
            catch (Exception)
            {
                // Writes the backup text over the target and recompiles it. Setting success lets
                // the finally block delete the backup, and the original exception is then
                // rethrown. If the restore itself throws, success stays false and the backup
                // remains.
                backUp = string.Empty;
                using (StreamReader sr = new StreamReader(mof_full_path + ".SCS.bak"))
                {
                    backUp = sr.ReadToEnd();
                }
                using (StreamWriter sw = new StreamWriter(mof_full_path, false))
                {
                    sw.Write(backUp);
                }
                RunCommand(_MOFComp_File, String.Format(_MOFComp_Param, mof_full_path));
                success = true; //not to delete the backup file
                throw;
            }
            finally
            {
                if (success)
                {
                    File.Delete(mof_full_path + ".SCS.bak");
                }
            }
            return true;
        }

        /// <summary>
        /// Maps an embedded MOF name to the SCCM file by removing one underscore segment: the third
        /// part when there are more than two, else the second. For example,
        /// "sms_def_SCSDiscovery.mof" loses "_SCSDiscovery" to give sms_def.mof, and
        /// "configuration_AMT.mof" gives configuration.mof. The name needs at least one underscore,
        /// and a missing target file throws.
        /// </summary>
        private string GetMofText(string mofFile, out string mof_full_path)
        {
            string fileContent = string.Empty;

            string sccmMofFolder = _MOFFolder;

            mof_full_path = Path.Combine(sccmMofFolder, mofFile);
            var spliters = mofFile.Split(new char[]{'_'});
            string moffilepostfix = string.Empty;
            if (spliters.Length > 2)
            {
                moffilepostfix = spliters[2].Split(new char[] { '.' })[0];
            }
            else
            {
                moffilepostfix = spliters[1].Split(new char[] { '.' })[0];
            }

            mof_full_path = mof_full_path.Replace("_"+moffilepostfix, "");

            if (!File.Exists(mof_full_path))
            {
                throw new Exception(Resources.CannotFindSCCMMof + mofFile);
            }

            fileContent = string.Empty;
            using (StreamReader sr = new StreamReader(mof_full_path))
            {
                fileContent = sr.ReadToEnd();
            }
            return fileContent;
        }

        /// <summary>
        /// Runs the tool hidden with redirected streams and throws if it is still running after
        /// five minutes (after killing it) or exits with a non-zero code; its output is placed in
        /// the exception message.
        /// </summary>
        static private void RunCommand(string com, string parameters)
        {
            if (com == null)
            {
                throw new ArgumentNullException("com");
            }

            using Process p = new Process
            {
                StartInfo =
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    FileName = com,
                    Arguments = parameters ,
                    RedirectStandardInput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Minimized,
                }
            };

            p.Start();
            // A fixed string is sent and input is closed, so the tool cannot block waiting for
            // more console input.
            p.StandardInput.Write("ydf");
            p.StandardInput.Close();
            // Output is drained before waiting, so a full output pipe cannot keep the process from
            // exiting.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(1000 * 60 * 5); //5 Minutes
            if (!p.HasExited)
            {
                p.Kill();
                throw new Exception(string.Format(Resources.MofCompilationDidntFinish, com + parameters, output));
            }

            if (p.ExitCode != 0)
            {
                throw new Exception(string.Format(Resources.MofCompilationFailed, p.ExitCode, com+parameters, output));
            }
        }

        /// <summary>
        /// Find MOF Version
        /// </summary>
        /// <param name="mofFile"></param>
        /// <returns>MOF Version</returns>
        private System.Version FindVersion(string mofFile, string extensionPostfix)
        {
            // Any exception, such as a missing file or an unparsable version text, leaves the
            // result null.
            System.Version version = null;
            try
            {
                //search for the version string in MOF file, use prefix of format but without version
                string _SCS_MOF_StartExtentionPart = string.Format(_SCS_MOF_StartExtentionPart1, extensionPostfix, String.Empty);
                //remove the last 4 characters from the string - the empty " ===" replacements of the empty version string - so will not compare beyond the end of the string
                _SCS_MOF_StartExtentionPart = _SCS_MOF_StartExtentionPart.Remove(_SCS_MOF_StartExtentionPart.Length - 4);
                string _SCS_MOF_EndExtention = string.Format(_SCS_MOF_EndExtentionPart, extensionPostfix);
                version = GetVersionFromMof(mofFile, _SCS_MOF_StartExtentionPart, _SCS_MOF_EndExtention);
                // 0.0 means the new-style end marker was absent, so the 1.x markers are tried.
                // Null means an end marker exists without a start marker and is returned as is.
                if (version != null && version.Equals(new System.Version()))
                {
                    //if mof is 1.x - the MOF version is in a different structure format
                    _SCS_MOF_StartExtentionPart = string.Format(_SCS_MOF_StartExtention1x, string.Empty);
                    _SCS_MOF_StartExtentionPart = _SCS_MOF_StartExtentionPart.Remove(_SCS_MOF_StartExtentionPart.Length - 4);

                    version = GetVersionFromMof(mofFile, _SCS_MOF_StartExtentionPart, _SCS_MOF_EndExtention1x);
                }
            }
            catch (Exception)
            {
            }
            return version;
        }

        /// <summary>
        /// Return MOF Version from MOF file containing the data between the start and end markers
        /// </summary>
        /// <param name="mofFile">MOF file to get data from</param>
        /// <param name="startExtension">Start marker of comparison</param>
        /// <param name="endExtension">End marker of comparison</param>
        /// <returns>MOF version</returns>
        private System.Version GetVersionFromMof(string mofFile, string startExtension, string endExtension)
        {
            System.Version version = null;
            
            string mof_full_path = string.Empty; //not in use
            string fileContent = GetMofText(mofFile, out mof_full_path);
            if (fileContent.Contains(endExtension))
            {
                if (fileContent.Contains(startExtension))
                {
                    int mof_version_start = fileContent.IndexOf(startExtension) + startExtension.Length;
                    int mof_version_end = fileContent.IndexOf(" ===", mof_version_start);
                    string mof_version = fileContent.Substring(mof_version_start, mof_version_end - mof_version_start);
                    if (string.IsNullOrEmpty(mof_version))
                    {
                        version = new System.Version(1, 0);
                    }
                    else
                    {
                        version = new System.Version(mof_version);
                    }
                }
            }
            else //in case the end MOF section index was not found in the provided file
            {
                version = new System.Version();
            }
            return version;
        }

        /// <summary>
        /// Remove the old MOF script section and its version
        /// </summary>
        private static void RemoveOldMofData(string mofText, ref string txt, int extensionStart, int extensionEnd, bool addExtension, string extensionPostfix, string version)
        {
            // Finds the feature's existing block in txt and cuts it out together with a preceding
            // and a following line break. The block is either new-style, found by its markers, or
            // 1.x-style, found by matching the embedded MOF's opening text.
            string startExtension = string.Format(_SCS_MOF_StartExtentionPart1, extensionPostfix, version);
            string endExtension = string.Format(_SCS_MOF_EndExtentionPart, extensionPostfix);

            int removeOldScript_start_index = -1;
            int removeOldScript_end_index = -1;
            //if contains the _SCS_MOF_EndExtention text
            if (txt.Contains(endExtension))
            {
                // Cuts the version and its dot from the start marker so blocks of any version
                // match. For example, "//=== SCS Platform Discovery extension start ver.2.1.0.5
                // ===" becomes "//=== SCS Platform Discovery extension start ver". A match at
                // index 0 has no preceding character to check.
                removeOldScript_start_index = txt.IndexOf(startExtension.Substring(0,startExtension.IndexOf(" ===")-(1+version.Length)));
                if (removeOldScript_start_index > 0) //in case -1 still leave it
                {
                    char prevChar = txt[removeOldScript_start_index - 1];
                    if (prevChar.Equals('\n'))
                    {
                        removeOldScript_start_index--;
                    }
                }

                // Start and end are both first occurrences, so with several blocks for one feature
                // only the span from the first start to the first end is cut.
                removeOldScript_end_index = txt.IndexOf(endExtension) + endExtension.Length;
                if (removeOldScript_end_index < txt.Length)
                {
                    if (txt[removeOldScript_end_index].Equals('\n'))
                    {
                        removeOldScript_end_index++;
                    }
                }
            }
            //if comparison with length 220 returns the MOF file name, indicate MOF 1.x.x and remove its specific mof section
            else if (txt.Contains(mofText.Substring(0, _OLD_SCS_MOF_Start_Compare_Index)))
            {
                removeOldScript_start_index = txt.IndexOf(mofText.Substring(0, _OLD_SCS_MOF_Start_Compare_Index));
                int last_class_definition_object = txt.LastIndexOf(_SCS_MOF_Last_Table_Object);
                // The end lands just past the closing "};" that follows the last mention of the
                // last table object.
                removeOldScript_end_index = txt.IndexOf("};", last_class_definition_object + 1) + 2;
            }

            //remove only if found one of the indexes and within a valid range of MOF extension definitions
            if (0 <= removeOldScript_start_index || 0 <= removeOldScript_end_index)
            {
                // Throws when either index is missing, when end precedes start, or, without
                // addExtension, when the block reaches outside SCCM's extension section. When
                // neither index was found, nothing is removed.
                if ((!addExtension && (extensionStart > removeOldScript_start_index || removeOldScript_end_index > extensionEnd)) ||
                    (0 > removeOldScript_start_index || 0 > removeOldScript_end_index || removeOldScript_end_index < removeOldScript_start_index))
                {
                    throw new Exception(Resources.OldMofScriptOutOfExtensionScope + mofText);
                }

                txt = txt.Remove(removeOldScript_start_index, removeOldScript_end_index - removeOldScript_start_index);
            }
        }

        /// <summary>
        /// Inserts the block directly after SCCM's start marker, so it precedes any blocks already
        /// in the section; UpdateSpecificMoFfile makes sure that marker is present before calling.
        /// </summary>
        private static string AppendToMofExtentionSection(string fileContent, string config_mof_extention)
        {
            //find SCCM extension section
            int sccmExtensionStart = fileContent.IndexOf(_SCCM_MOF_StartExtentionPart) + _SCCM_MOF_StartExtentionPart.Length;

            List<char> lst = new List<char>();
            lst.AddRange(fileContent);

            lst.InsertRange(sccmExtensionStart, config_mof_extention);

            return new string(lst.ToArray());
        }

        #endregion Private Functions

    }
}
