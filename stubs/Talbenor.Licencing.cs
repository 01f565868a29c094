// Stand-in for the maker's licence library, which cannot be had. It holds only the members
// WizardPage1 calls and always answers LIC_NOT_FOUND: it never grants a licence and never throws.
namespace Talbenor.Licencing
{
    public enum LicCheckResultEnum
    {
        LIC_OK,
        LIC_NOT_FOUND,
        LIC_EXPIRED_INVALID_USAGE,
        LIC_TIMEBOMB_PERIOD_EXPIRED,
        LIC_EXPIRED_DONGLE_INVALID_LICENCE_FOR_DONGLE
    }

    public class FeatureLicence
    {
        public FeatureLicence(string feature, string version)
        {
        }
    }

    public static class TalbenorLicChecker
    {
        public static LicCheckResultEnum IsLicensed(FeatureLicence licence, bool checkOnline)
        {
            return LicCheckResultEnum.LIC_NOT_FOUND;
        }
    }
}
