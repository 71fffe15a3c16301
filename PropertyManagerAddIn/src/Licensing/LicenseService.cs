/*
 * The edition check. This build holds no licence and makes no key: IsProAllowed stays false, so
 * the add-in runs as the free edition and ProGate refuses every Pro feature.
 */
using System;
using System.Windows;

namespace PropertyManagerAddIn.Licensing
{
    public static class LicenseService
    {
        public static bool IsProAllowed { get; private set; }

        /// <summary>Raised when the licence state changes.</summary>
        public static event Action Changed;

        /// <summary>Opens the licence window; nothing is set in this build.</summary>
        public static Action ShowLicenseWindow { get; set; }
    }

    public static class ProGate
    {
        /// <summary>True when Pro is allowed; otherwise tells the user the feature is Pro and returns false.</summary>
        public static bool Check(string feature, Window ownerWindow = null)
        {
            if (LicenseService.IsProAllowed)
            {
                return true;
            }

            string text = feature + " is a feature of the Pro edition.";
            if (ownerWindow != null && ownerWindow.IsVisible)
                MessageBox.Show(ownerWindow, text, "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(text, "Property Manager", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
    }
}
