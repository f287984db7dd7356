/*
 * Exercises the process-wide parental PIN and category preferences: setting, verifying and
 * removing a PIN, refusing stored values that are missing or unreadable, the PIN format rule, and
 * the rule that a category is hidden or locked but not both. Both types keep static state, so each
 * test undoes what it set or works on a unique category name.
 */
using EVSAREL.Core.Models.Settings;
using Xunit;

namespace EVSAREL.Tests;

// One class: both preference sets are process-wide.
public class PreferencesTests
{
    [Fact]
    public void Pin_is_set_verified_and_removed()
    {
        // Surrounding spaces are trimmed before the PIN is stored, so the plain "0042" verifies.
        ParentalPreferences.SetPin(" 0042 ");
        Assert.True(ParentalPreferences.Enabled);
        Assert.True(ParentalPreferences.Verify("0042"));
        Assert.False(ParentalPreferences.Verify("0043"));
        Assert.False(ParentalPreferences.Verify(" "));
        // Neither the stored hash nor the salt contains the PIN text.
        Assert.DoesNotContain("0042", ParentalPreferences.Hash + ParentalPreferences.Salt);

        ParentalPreferences.RemovePin();
        Assert.False(ParentalPreferences.Verify("0042"));
        // Enabling without a PIN leaves the flag off.
        ParentalPreferences.SetEnabled(true); // refused without a PIN
        Assert.False(ParentalPreferences.Enabled);
    }

    [Fact]
    public void Stored_pin_without_hash_or_with_corrupt_values_never_unlocks()
    {
        // A salt with no hash must not switch protection on.
        ParentalPreferences.Configure(true, "c2FsdA==", null);
        Assert.False(ParentalPreferences.Enabled);
        // Values that are not valid Base64 make verification fail instead of throwing.
        ParentalPreferences.Configure(true, "not base64!", "neither!");
        Assert.False(ParentalPreferences.Verify("1234"));
        ParentalPreferences.RemovePin();
    }

    [Theory]
    [InlineData("1234", true)]
    [InlineData("12345678", true)]
    [InlineData("123", false)]
    [InlineData("123456789", false)]
    [InlineData("12a4", false)]
    [InlineData(null, false)]
    public void Pin_must_be_four_to_eight_digits(string? pin, bool valid)
    {
        // Valid PINs have 4 to 8 digits: "123" and "123456789" fall outside that range, "12a4" has
        // a letter, and null is refused too, each with a FormatException.
        var error = Record.Exception(() => ParentalPreferences.ValidatePin(pin));
        if (valid) Assert.Null(error); else Assert.IsType<FormatException>(error);
    }

    [Fact]
    public void Category_is_hidden_or_locked_but_never_both()
    {
        // A unique name keeps this test apart from anything else stored in the shared preferences.
        var name = "Adult " + Guid.NewGuid().ToString("N");
        CategoryPreferences.SetHidden(name, true);
        // Lookup ignores case and surrounding spaces.
        Assert.True(CategoryPreferences.IsHidden(" " + name.ToUpperInvariant() + " "));

        CategoryPreferences.SetLocked(name, true);
        Assert.True(CategoryPreferences.IsLocked(name));
        Assert.False(CategoryPreferences.IsHidden(name));

        // Hiding a locked category clears the lock.
        CategoryPreferences.SetHidden(name, true);
        Assert.False(CategoryPreferences.IsLocked(name));

        CategoryPreferences.SetHidden(name, false);
        Assert.False(CategoryPreferences.IsHidden(name));
        // A blank name is ignored.
        CategoryPreferences.SetHidden("  ", true);
        Assert.False(CategoryPreferences.IsHidden("  "));
    }
}
