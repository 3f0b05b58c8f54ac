/*
 * Installs the ABCpdf license string held in l, as a redistribution license when Redistribution is
 * true and as a trial license otherwise.
 */
using System;
using WebSupergoo.ABCpdf12;

namespace PelleRo.License
{
    public static class Licensing
    {
        public static Boolean SetLicense(Boolean Redistribution)
        {
            string l = "YOUR-ABCPDF-LICENSE-KEY";

            if (Redistribution)
            {
                return XSettings.InstallRedistributionLicense(l);
            }
            else
            {
                return XSettings.InstallTrialLicense(l);
            }
        }
    }
}
