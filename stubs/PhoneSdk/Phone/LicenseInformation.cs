// Stand-in for Microsoft.Phone.Marketplace.LicenseInformation: the store's answer for this app, which has
// not been bought.
namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}
