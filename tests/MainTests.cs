// Main and its screens: the name setup's cleaning of the typed player name (engine-free static).
using System.Linq;
using Xunit;

namespace ShootAndDestroy.Tests;

public class MainTests
{
    [Fact]
    public void NameSetupCleansTypedNamesFallsBackToTheDefaultAndCutsAtSixteenTextElements()
    {
        Assert.Equal("Ana Lee", NameSetupView.SanitizeName("  Ana\u0007 Lee\n "));
        Assert.Equal(AppHost.StringTable.NamePrefix, NameSetupView.SanitizeName(null!));
        Assert.Equal(AppHost.StringTable.NamePrefix, NameSetupView.SanitizeName(" \t\r\n\u0001 "));
        // Each "e" + combining acute accent is one text element of two chars, and stays whole.
        string accented = string.Concat(Enumerable.Repeat("e\u0301", 20));
        Assert.Equal(string.Concat(Enumerable.Repeat("e\u0301", 16)), NameSetupView.SanitizeName(accented));
    }
}
