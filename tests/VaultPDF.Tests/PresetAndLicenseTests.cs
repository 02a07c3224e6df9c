/*
 * Tests for the preset store and the offline license service. Each test works in its own TempDir,
 * so files written by one test never reach another. The preset tests load the built-in list and
 * change it through the store. They then read the file back with a fresh store instance, which
 * proves the change reached disk and was not only held in memory. The license tests sign keys with
 * one key pair held in a static field. They check that activation, reloading and each kind of
 * broken key give the expected result and status message.
 */
using VaultPDF.Models;
using VaultPDF.Services;

namespace VaultPDF.Tests;

public class PresetAndLicenseTests
{
    [Fact]
    public void FreshStoreHasTheBuiltInsAndKeepsCustomPresetsAndCounters()
    {
        using var dir = new TempDir();
        var store = new PresetStoreService(dir["presets.json"]);
        var presets = store.LoadPresets();
        // The TempDir is new and has no presets file yet, so the store yields exactly these three
        // built-ins, in this order.
        Assert.Equal(["builtin-frcp52", "builtin-cpa", "builtin-realestate"], presets.Select(p => p.Id));

        // The counter starts at 10 and is moved to 42; the reload below checks that the new value,
        // not the starting one, reached the file.
        store.UpsertPreset(presets, new FirmPreset { Id = "matter-smith", Name = "Smith v. Jones", NextBatesNumber = 10 });
        store.AdvanceBatesCounter(presets, "matter-smith", 42);

        var reloaded = new PresetStoreService(dir["presets.json"]).LoadPresets();
        Assert.Equal(42, reloaded.Single(p => p.Id == "matter-smith").NextBatesNumber);
        // Four entries means the three built-ins survived the save alongside the one custom
        // preset.
        Assert.Equal(4, reloaded.Count);
    }

    [Fact]
    public void OnlyCustomPresetsCanBeDeleted()
    {
        using var dir = new TempDir();
        var store = new PresetStoreService(dir["presets.json"]);
        var presets = store.LoadPresets();
        store.UpsertPreset(presets, new FirmPreset { Id = "custom" });

        // Deleting a built-in returns false; the reload afterwards checks that all three built-ins
        // are still in the file.
        Assert.False(store.DeletePreset(presets, "builtin-cpa"));
        Assert.True(store.DeletePreset(presets, "custom"));
        Assert.Equal(3, new PresetStoreService(dir["presets.json"]).LoadPresets().Count(p => p.IsBuiltIn));
    }

    [Fact]
    public void BrokenJsonGivesTheBuiltInsBack()
    {
        using var dir = new TempDir();
        // The JSON is cut off partway, so it cannot be parsed.
        File.WriteAllText(dir["presets.json"], "[{\"Id\": \"half");

        var presets = new PresetStoreService(dir["presets.json"]).LoadPresets();

        Assert.Equal(3, presets.Count(p => p.IsBuiltIn));
        // A second load still gives the three built-ins, and the file text is unchanged, so the
        // broken file is neither overwritten nor deleted.
        Assert.Equal(3, new PresetStoreService(dir["presets.json"]).LoadPresets().Count);
        Assert.Equal("[{\"Id\": \"half", File.ReadAllText(dir["presets.json"]));
    }

    /// <summary>
    /// Created once for the class and shared by every license test, so services built with
    /// Keys.Public accept keys issued with Keys.Private.
    /// </summary>
    private static readonly (string Public, string Private) Keys = OfflineLicenseService.GenerateKeyPair();

    /// <summary>
    /// Leaving expires out keeps ExpiresUtc null, which the reload test expects to be shown as
    /// Perpetual.
    /// </summary>
    private static string Issue(string licensee, DateTime? expires = null) =>
        OfflineLicenseService.IssueSignedKey(Keys.Private, new LicensePayload { Licensee = licensee, Tier = "Firm", ExpiresUtc = expires });

    [Fact]
    public void IssuedKeyActivatesAndReloads()
    {
        using var dir = new TempDir();

        var activated = new OfflineLicenseService(Keys.Public, dir["license.key"]).ActivateKey(Issue("Apex Legal LLP"));
        // A second instance reading the same file shows that the activated key was stored and is
        // verified again on load.
        var reloaded = new OfflineLicenseService(Keys.Public, dir["license.key"]).LoadAndVerifyStoredLicense();

        Assert.True(activated.IsValid, activated.StatusMessage);
        Assert.True(reloaded.IsValid, reloaded.StatusMessage);
        Assert.Equal("Licensed to Apex Legal LLP (Firm · Perpetual)", reloaded.StatusMessage);
    }

    [Theory]
    [InlineData("tampered", "signature verification failed")]
    [InlineData("empty", "empty")]
    [InlineData("prefix", "prefix")]
    [InlineData("malformed", "Malformed")]
    [InlineData("garbage", "verification error")]
    [InlineData("expired", "expired on")]
    public void BadKeysAreRefusedAndNotStored(string kind, string message)
    {
        using var dir = new TempDir();
        var good = Issue("Apex Legal LLP");
        // Each case breaks one thing in an otherwise valid key. tampered joins the first
        // dot-separated part of Mallory's key with the second part of the good key. prefix
        // replaces the first five characters, and malformed drops every dot. expired is signed
        // properly but dated a day in the past.
        var key = kind switch
        {
            "tampered" => Issue("Mallory").Split('.')[0] + "." + good.Split('.')[1],
            "empty" => "  ",
            "prefix" => "ABCD-" + good[5..],
            "malformed" => good.Replace(".", ""),
            "garbage" => "VPDF-%%%.%%%",
            _ => Issue("Apex Legal LLP", DateTime.UtcNow.AddDays(-1)),
        };

        var result = new OfflineLicenseService(Keys.Public, dir["license.key"]).ActivateKey(key);

        Assert.False(result.IsValid);
        Assert.Contains(message, result.StatusMessage);
        // A refused key must leave no license file behind.
        Assert.False(File.Exists(dir["license.key"]));
    }

    [Fact]
    public void DefaultPublicKeyRefusesAKeyItDidNotSign()
    {
        using var dir = new TempDir();

        // Null selects the service's default public key, and a key signed with the test key pair
        // must fail against it.
        var result = new OfflineLicenseService(null, dir["license.key"]).VerifyKey(Issue("Apex Legal LLP"));

        Assert.False(result.IsValid);
        Assert.Contains("signature verification failed", result.StatusMessage);
    }
}
