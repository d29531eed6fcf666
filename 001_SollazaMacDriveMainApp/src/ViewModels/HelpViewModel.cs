using Sollaza.MacDrive.MainApp.Services;

namespace Sollaza.MacDrive.MainApp.ViewModels
{
    internal static class HelpViewModel
    {
        public static bool CanActivatePro
        {
            get { return CanActivate(Product.MacDrivePro); }
        }

        public static bool CanActivateStandard
        {
            get { return CanActivate(Product.MacDriveStandard); }
        }

        /// <summary>
        /// An installed product can be activated unless its licence is active for good (no
        /// expiration).
        /// </summary>
        private static bool CanActivate(Product product)
        {
            if (!product.IsInstalled)
                return false;

            var license = product.License;
            return !(license.State == QueryMacDriveLicense.LICENSE_STATE.Active && license.ExpirationType == QueryMacDriveLicense.LICENSE_EXPIRATION.None);
        }
    }
}
