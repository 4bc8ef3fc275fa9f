/*
 * Declares a license check in synchronous and asynchronous forms returning LicenseCheckResultItem,
 * plus an online license grooming step.
 */
using SessionLimit.Model.Items;

namespace SessionLimit.Data.Business.Interfaces
{
    public interface ILicenseService
    {
        Telrilix.License.Items.LicenseCheckResultItem CheckLicense();
        Task<Telrilix.License.Items.LicenseCheckResultItem> CheckLicenseAsync();
        Task<ResultItem> OnlineLicenseCheckGrooming();

    }
}
