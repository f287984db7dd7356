/*
 * Modal prompt that collects a parental PIN. The caller supplies the title, the subtitle and
 * whether the PIN's format is checked, shows the window as a dialog, and reads PinValue when the
 * result is true. Both the OK button and Enter in the password box go through the same submit
 * routine.
 */
using System.Windows;
using System.Windows.Input;
using EVSAREL.Core.Models.Settings;

namespace EVSAREL.Presentation.Views.Settings;

public partial class PinPromptWindow : Window
{
    private readonly bool _validateFormatOnly;

    public string PinValue { get; private set; } = "";

    public PinPromptWindow(string title, string subtitle, bool validateFormatOnly)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        _validateFormatOnly = validateFormatOnly;

        Loaded += (_, _) =>
        {
            PinBox.Focus();
            Keyboard.Focus(PinBox);
        };
    }

    private void Submit()
    {
        string pin = (PinBox.Password ?? "").Trim();

        // On a format failure, the FormatException message is shown and the entry is reselected so
        // the user can retype it.
        if (_validateFormatOnly)
        {
            try
            {
                ParentalPreferences.ValidatePin(pin);
            }
            catch (FormatException ex)
            {
                ErrorText.Text = ex.Message;
                PinBox.SelectAll();
                PinBox.Focus();
                return;
            }
        }

        // This check runs even when format checking is off, so a blank or whitespace-only entry is
        // never accepted.
        if (string.IsNullOrWhiteSpace(pin))
        {
            ErrorText.Text = "Enter the parental PIN.";
            return;
        }

        // PinValue is set before DialogResult because setting DialogResult closes a window opened
        // with ShowDialog.
        PinValue = pin;
        DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Submit();

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void PinBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        Submit();
        e.Handled = true;
    }
}
