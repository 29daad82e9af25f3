/*
 * Picks the inventory schema source for this server version and applies Intel AMT plugin changes.
 * PerformActions looks at the plugin flags and calls UpdateSpecificMoFfile with configuration_mof,
 * first to remove and then to add. AddHIClassesThroughWMI scans the sms_def_mof text one line at a
 * time. It gathers the namespace, class ID, class name and properties, and imports each class
 * through WMI when it reaches the class's closing "};".
 */
namespace SCCMConfig.Actions.MofUpdater
{
	using System.Linq;

	public class MOFUpdater2012 : MofUpdaterBase
	{
		#region Constructor

		public MOFUpdater2012(Domain.SCSProperties pSCSProps, Domain.SCCMInstallationProperties pSCCMProps)
			: base(pSCSProps, pSCCMProps)
		{
		}

		#endregion

		#region schema version measurement methods

		protected override System.Version AMTSchemaVersion()
		{
			// the AMT classes are read from configuration.mof
			return AMTSchemaVersion(configuration_mof);
		}

		protected override System.Version DiscoverySchemaVersion()
		{
			// the ADDisco classes are read from configuration.mof
			return DiscoverySchemaVersion(configuration_mof);
		}

		#endregion

		#region Perform AMT Action

		public override bool PerformActions()
		{
			var result = true;

			// Removal runs before install, so a reinstall or upgrade removes the classes and then
			// adds them again.
			if (_SCSProps.Plugins.Any(x => x.FeatureName == "Intel AMT" && (x.ToRemove || x.ToReinstall || x.ToUpgrade)))
			{
				// Because of the short-circuit &&, once result is false the later
				// UpdateSpecificMoFfile call is skipped.
				result = result && 
					UpdateSpecificMoFfile(configuration_mof, true, false, "Intel AMT");
			}

			if (_SCSProps.Plugins.Any(x => x.FeatureName == "Intel AMT" && (x.ToInstall || x.ToReinstall || x.ToUpgrade)))
			{
				result = result && 
					UpdateSpecificMoFfile(configuration_mof, false, false, "Intel AMT");
			}

			return result;
		}

		/// <summary>
		/// import hardware inventory classes trough WMI
		/// </summary>
		public bool AddHIClassesThroughWMI()
		{
			var _WMI = new SCSWMI.WMI_SCCM_Server_DAL();

			string strFile = SCCMConfig.DAL.ResourceExtractor.GetTextFileFromResource(mof_resource_prefix + sms_def_mof);

			bool hasStartedClass = false; //flag showing that we're reading the correct HInv class
			string _currentNamespace = "";
			string _currentClassName = "";
			string _currentSMS_ClassID = "";
			System.Collections.Generic.List<SCSWMI.WMI_SCCM_Server_DAL.SccmHInvClassProperty> _currentProperties = new System.Collections.Generic.List<SCSWMI.WMI_SCCM_Server_DAL.SccmHInvClassProperty>();

			foreach (var s in strFile.Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.None))
			{
				// Matching uses the lowercased copy, while names are cut from the original s so
				// their case is kept.
				string line = s.ToLower();

				#region # read lines

				if (!string.IsNullOrEmpty(line) && !line.StartsWith("//"))
				{
					// get current namespace
					if (line.StartsWith("#pragma namespace")) { _currentNamespace = s.Split(new string[] { "#pragma namespace" }, System.StringSplitOptions.None)[1].Replace("(\"", "").Replace("\")", "").Trim(); }

					if (line.StartsWith("["))
					{
						// Inside a class, "[sms_report(true),key] string name;" splits on spaces
						// into type "string" and name "name;". The name becomes "name" and IsKey
						// is true. This needs a qualifier block with no spaces.
						if (hasStartedClass)
						{
							// this assumes that this is a class property
							var classProp = new SCSWMI.WMI_SCCM_Server_DAL.SccmHInvClassProperty()
							{
								PropertyName = s.Split(' ')[2].Trim().Replace(";", ""),
								PropertyType = line.Split(' ')[1].Trim(),
								IsKey = line.Contains(",key")
							};

							// "Values[]" becomes "Values" with IsArray set.
							if (classProp.PropertyName.EndsWith("[]"))
							{
								classProp.PropertyName = classProp.PropertyName.Replace("[]", "");
								classProp.IsArray = true;
							}

							_currentProperties.Add(classProp);
						}
						else
						{
							// Before a class starts, the "[" line must contain SMS_Class_ID("…").
							// The ID is the text up to the next quote.
							_currentSMS_ClassID = s.Split(new string[] { "SMS_Class_ID(\"" }, System.StringSplitOptions.None)[1].Split(new string[] { "\"" }, System.StringSplitOptions.None)[0].Trim();
						}
					}

					//  get class start
					if (line.StartsWith("Class".ToLower()))
					{
						hasStartedClass = true;
						// "Class Foo : SMS_Class_Template" yields " Foo : SMS_", which the colon
						// split trims to "Foo".
						_currentClassName = s.Split(new string[] { "Class" }, System.StringSplitOptions.None)[1];

						// cut off the class' inheritance 
						if (_currentClassName.Contains(":")) { _currentClassName = _currentClassName.Split(new string[] { ":" }, System.StringSplitOptions.None)[0].Trim(); }
					}

					// get class end
					if (line.StartsWith("};"))
					{
						if (hasStartedClass)
						{
							hasStartedClass = false;
							var hiClass = new SCSWMI.WMI_SCCM_Server_DAL.SCCMHInvClass()
							{
								ClassName = _currentClassName,
								SMSClassID = _currentSMS_ClassID,
								Namespace = _currentNamespace,
								Properties = _currentProperties
							};
							// A new list is needed because hiClass still holds the old one.
							_currentProperties = new System.Collections.Generic.List<SCSWMI.WMI_SCCM_Server_DAL.SccmHInvClassProperty>();

							_currentClassName = _currentSMS_ClassID = "";

							// create the class in WMI
							_WMI.ImportHInvWMIClass(hiClass);
						}
					}
				}

				#endregion
			}

			// Always returns true, whatever the imports did.
			return true;
		}

		#endregion
	}
}
