/*
 * Adds or removes the schema definition sections for the remote-management and platform-discovery
 * features, driven by each listed feature's install, remove and upgrade flags, and reports the
 * oldest schema version found. PerformActions handles the remote-management feature first and the
 * discovery feature only after that succeeds. Each feature's step returns true without touching
 * files when the feature is not listed. For an upgrade, the old sections are removed before the
 * new ones are written.
 */
#region Using Directives

using System;
using System.Linq;
using System.Linq.Expressions;

using SCCMConfig.Domain;
using SCCMConfig.Actions.MofUpdater;

using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;

#endregion


namespace SCCMConfig.Actions.MofUpdater {
	public class MOFUpdater2007 : MofUpdaterBase {

		public MOFUpdater2007(SCSProperties pSCSProps, SCCMInstallationProperties pSCCMProps) :
			base(pSCSProps, pSCCMProps) {
		}


		/// <summary>
		/// Returns null when either version is missing, otherwise the lower one, so 2.1 against 2.0
		/// gives 2.0.
		/// </summary>
		private Version ReturnOldestVersion(Version first, Version sec)	{
			if ( (null == first) || (null == sec) )	return null;
			if ( first == sec )								return first;
			if ( first > sec )								return sec;
			return first;
		}


		protected override Version AMTSchemaVersion() {
			// The section is checked in both the configuration and definition files, and the site
			// counts as only as current as the older copy.
			return ReturnOldestVersion(AMTSchemaVersion(configuration_mof), AMTSchemaVersion(sms_def_mof));
		}


		protected override Version DiscoverySchemaVersion() {
			return DiscoverySchemaVersion(sms_def_mof_discovery);
		}


		public override bool PerformActions() {
			// The && short-circuits, so a failed remote-management update skips the discovery
			// update entirely.
			return (UpdateMofForAMT() && UpdateMofForPlatformDiscovery());
		}


		private bool UpdateMofForAMT() {

			bool rc = true;

			if ( false == _SCSProps.AllFeatureProperties.Any(y => y.FeatureName.Equals("Intel AMT", StringComparison.InvariantCultureIgnoreCase)) )	return true;

			FeatureProperties feat = _SCSProps.AllFeatureProperties.First(y => y.FeatureName.Equals("Intel AMT", StringComparison.InvariantCultureIgnoreCase));
			string currentName = feat.FeatureName;
			// On upgrade, the removal pass looks for sections written under the former feature
			// name, while the install pass writes them under the current name.
			string removedName = (feat.ToUpgrade) ? feat.FormerFeatureName : feat.FeatureName;

			// An upgrade sets both branches, so it runs removal and then re-adding in that order.
			if ( feat.ToRemove || feat.ToUpgrade )
				rc = (
					rc &&
					UpdateSpecificMoFfile(configuration_mof, true, false, removedName) &&
					UpdateSpecificMoFfile(sms_def_mof, true, true, removedName)
				);

			if ( feat.ToInstall || feat.ToUpgrade )
				rc = (
					rc &&
					UpdateSpecificMoFfile(configuration_mof, false, false, currentName) &&
					UpdateSpecificMoFfile(sms_def_mof, false, true, currentName)
				);

			return rc;
		}


		private bool UpdateMofForPlatformDiscovery() {

			bool rc = true;

			if ( false == _SCSProps.AllFeatureProperties.Any(y => y.FeatureName.Equals("Platform Discovery", StringComparison.InvariantCultureIgnoreCase)) )	return true;

			bool oth_feats_to_upgrade     = _SCSProps.AllFeatureProperties.Any(y => (!y.FeatureName.Equals("Intel AMT", StringComparison.InvariantCultureIgnoreCase) && y.ToUpgrade));
			// All() is true for an empty sequence, so with no other features this counts as
			// remove-only, and preserved-but-uninstalled features count as removed.
			bool oth_feats_to_remove_only = _SCSProps.AllFeatureProperties
											.Where(y => (!y.FeatureName.Equals("Intel AMT", StringComparison.InvariantCultureIgnoreCase)))
											.All(y => (y.ToRemove || (y.ToPreserve && !y.IsInstalled)));

			bool discovery_to_install   = _SCSProps.AllFeatureProperties.Any(y => y.FeatureName.Equals("Platform Discovery", StringComparison.InvariantCultureIgnoreCase) && y.ToInstall);

			// if other features are getting removed or upgraded...
			if ( oth_feats_to_remove_only || oth_feats_to_upgrade )
				try {
					// Any exception from the current-name removal triggers one retry under the
					// former name; an exception from that retry propagates.
					rc = (rc && UpdateSpecificMoFfile(sms_def_mof_discovery, true, true, "Platform Discovery") );
				} catch {		// workaround:  'Platform Discovery' is formerly known as 'Intel SCS Platform Discovery'
					rc = (rc && UpdateSpecificMoFfile(sms_def_mof_discovery, true, true, "Intel SCS Platform Discovery") );
				}

			// if 'Platform Discovery' is getting installed or other features are upgraded...
			if ( discovery_to_install || oth_feats_to_upgrade )
				rc = (rc && UpdateSpecificMoFfile(sms_def_mof_discovery, false, true, "Platform Discovery") );

			// False if any removal or install pass above reported failure.
			return rc;
		}
	}
}
