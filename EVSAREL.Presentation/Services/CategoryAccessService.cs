/*
 * Gates access to locked categories behind the parental PIN, and makes sure a PIN exists before a
 * lock is applied. Both methods show a modal PinPromptWindow owned by the main window and return
 * whether to go ahead. RequestUnlock only checks an entered PIN, while EnsurePinForLock stores a
 * new one through ParentalPreferences.SetPin.
 */
using EVSAREL.Core.Models.Settings;
using EVSAREL.Presentation.Views.Settings;
using System.Windows;

namespace EVSAREL.Presentation.Services;

public static class CategoryAccessService
{
    public static bool RequestUnlock(string categoryName)
    {
        if (!CategoryPreferences.IsLocked(categoryName))
            return true;

        if (!ParentalPreferences.Enabled)
            return true;

        // Parental control is on but no PIN was ever set, so the category stays locked rather than
        // opening unchecked.
        if (!ParentalPreferences.HasPin)
            return false;

        var prompt = new PinPromptWindow("Locked category", categoryName, validateFormatOnly: false)
        {
            Owner = Application.Current?.MainWindow
        };

        if (prompt.ShowDialog() != true)
            return false;

        if (ParentalPreferences.Verify(prompt.PinValue))
            return true;

        MessageBox.Show("Incorrect parental PIN.", "BumPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    public static bool EnsurePinForLock()
    {
        if (ParentalPreferences.HasPin)
        {
            // An existing PIN is reused, and turning control on makes RequestUnlock enforce the
            // new lock.
            ParentalPreferences.SetEnabled(true);
            return true;
        }

        // With no stored PIN to compare against, the prompt only checks the format of what is
        // typed.
        var prompt = new PinPromptWindow("Set parental PIN", "Secure 4–8 digit PIN", validateFormatOnly: true)
        {
            Owner = Application.Current?.MainWindow
        };

        if (prompt.ShowDialog() != true)
            return false;

        ParentalPreferences.SetPin(prompt.PinValue);
        return true;
    }
}
