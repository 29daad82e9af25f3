/*
 * Picks the WQL action set by SCCM version: 2012 installations get WQLActions2012, and every other
 * version gets WQLActions2007, both built from the same properties.
 */
using SCCMConfig.DAL;
using SCCMConfig.Domain;

namespace SCCMConfig.Actions.SCCM_DB_WQL {
    public class WQLActionsFactory {

        public static WQLActionsBase CreateInstance(SCCMInstallationProperties pProps, SCSProperties pSCSProps) {
            if (!pProps.Is2012) return new WQLActions2007(pProps, pSCSProps);
            return new WQLActions2012(pProps, pSCSProps);
        }
    }
}
