/*
 * Tests the licence library directly, with no web host. A fixed Now keeps the rule results
 * independent of the clock. Each signing test makes a fresh P-256 key and registers its public PEM
 * under a key id in the verifier's dictionary. The tests cover code parsing, licence signing and
 * verification, the time rules, the licence file text and the release package check.
 */
using System.Security.Cryptography;
using SAP_AddOns_License;
using Xunit;

namespace SAPAddOns.Tests;

/// <summary>The library rules that the licence and update jobs rest on. A key made here signs only for these tests.</summary>
public class LicenseLibraryTests
{
    /// <summary>
    /// A fixed UTC instant that every rule test measures from.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 3, 0, 0, TimeSpan.Zero);

    [Fact]
    public void LicenceCode_CheckCharacter_CatchesOneMistypedCharacter()
    {
        var code = LicenseCode.Generate();
        // Parse accepts lower case and spaces in place of dashes.
        Assert.True(LicenseCode.Parse(code.ToLowerInvariant().Replace("-", " ")).Ok);

        var compact = code.Replace("-", "");
        // Replacing the first character with '2' or '3' keeps the characters valid and the length
        // right, so only the check character catches the change.
        var wrong = compact[0] == '2' ? '3' : '2';
        var typo = LicenseCode.Parse(wrong + compact[1..]);
        Assert.Equal(LicenseCodeError.CheckFailed, typo.Error);
        // 'O' is refused as a bad character, and 12 characters are refused for their length.
        Assert.Equal(LicenseCodeError.BadCharacters, LicenseCode.Parse("O" + compact[1..]).Error);
        Assert.Equal(LicenseCodeError.WrongLength, LicenseCode.Parse(compact[..12]).Error);
    }

    [Fact]
    public void SignedLicence_Verifies_AndTamperedOrUnknownKeyIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = new LicensePayload { LicenseId = "L1", Customer = "Test", ExpiresAt = Now.AddDays(30) };
        var signed = LicenseSigner.Sign(payload, key, "test");
        // The verifier knows one key id, "test", mapped to the public PEM of the signing key.
        var verifier = new LicenseVerifier(new Dictionary<string, string> { ["test"] = LicenseSigner.PublicPem(key) });

        Assert.Equal("L1", verifier.Verify(signed).Payload?.LicenseId);

        var other = LicenseSigner.Sign(payload with { Customer = "Other" }, key, "test");
        // One payload's signature with another payload's text gives BadSignature. An unknown key
        // id gives UnknownKey, and text that is not JSON gives BadFormat.
        Assert.Equal(LicenseVerifyError.BadSignature, verifier.Verify(signed with { Payload = other.Payload }).Error);
        Assert.Equal(LicenseVerifyError.UnknownKey, verifier.Verify(signed with { Kid = "nobody" }).Error);
        Assert.Equal(LicenseVerifyError.BadFormat, verifier.Verify("not json").Error);
    }

    [Fact]
    public void Rules_TrialOver_OfflineOver_ClockBack_AndNotCheckedWarning()
    {
        // A paid licence that expires in 100 days, was checked an hour ago and may stay offline 6
        // more days has no block.
        var active = new LicensePayload
        {
            Kind = LicenseKinds.Paid, ExpiresAt = Now.AddDays(100), CheckedAt = Now.AddHours(-1), OfflineUntil = Now.AddDays(6),
        };
        Assert.Equal(LicenseBlock.None, LicenseRules.Evaluate(active, Now).Block);

        // Expired a day ago: a trial gives TrialEnded, while the same payload as paid gives
        // Expired.
        var trial = active with { Kind = LicenseKinds.Trial, ExpiresAt = Now.AddDays(-1) };
        Assert.Equal(LicenseBlock.TrialEnded, LicenseRules.Evaluate(trial, Now).Block);
        Assert.Equal(LicenseBlock.Expired, LicenseRules.Evaluate(trial with { Kind = LicenseKinds.Paid }, Now).Block);

        // OfflineUntil one minute past gives OfflineOver.
        Assert.Equal(LicenseBlock.OfflineOver, LicenseRules.Evaluate(active with { OfflineUntil = Now.AddMinutes(-1) }, Now).Block);
        Assert.Equal(LicenseBlock.ClockBack, LicenseRules.Evaluate(active, Now, clockWentBack: true).Block);
        // Either the clockWentBack flag or a CheckedAt 3 hours after Now gives ClockBack.
        Assert.Equal(LicenseBlock.ClockBack, LicenseRules.Evaluate(active with { CheckedAt = Now.AddHours(3) }, Now).Block);

        var stale = active with { CheckedAt = Now.AddHours(-49) };
        // 49 hours since the last check gives the NotChecked warning.
        Assert.Equal(LicenseWarning.NotChecked, LicenseRules.Evaluate(stale, Now).Warning);
        // With the third time 3 hours behind the other two, TrustedNow gives no trusted time.
        Assert.Null(LicenseRules.TrustedNow(Now, Now, Now.AddHours(-3)));
    }

    [Fact]
    public void LicenceFile_RoundTrips_AndBrokenTextIsRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = new LicensePayload { LicenseId = "F1", Customer = "Khách", ExpiresAt = Now.AddDays(365), Delivery = LicenseDeliveries.File };
        var signed = LicenseSigner.Sign(payload, key, "test");

        var text = LicenseFileText.WriteLicense(signed, payload, "MAY-1");
        var read = LicenseFileText.Read(text);
        Assert.True(read.Ok);
        Assert.Equal(LicenseFileKind.License, read.Kind);
        // The licence read back equals the one signed, and text without the frame is not Ok.
        Assert.Equal(signed, read.License);

        Assert.False(LicenseFileText.Read("just text").Ok);
    }

    [Fact]
    public void ReleasePackage_SignedFilesPass_ChangedOrExtraFileOrOtherKeyRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var root = Directory.CreateTempSubdirectory("release").FullName;
        var folder = Path.Combine(root, ReleasePackage.RootFolder);
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        File.WriteAllText(Path.Combine(folder, "bin", "a.dll"), "one");
        // ListFiles runs before the manifest is written, so the manifest does not list itself.
        var manifest = new ReleaseManifest { Version = "2.0.0", Files = ReleasePackage.ListFiles(folder) };
        File.WriteAllText(Path.Combine(folder, ReleasePackage.ManifestName), ReleaseSigner.ToJson(ReleaseSigner.Sign(manifest, key, "rel")));
        var verifier = new ReleaseVerifier(new Dictionary<string, string> { ["rel"] = LicenseSigner.PublicPem(key) });

        Assert.True(ReleasePackage.Check(root, verifier).Ok);

        File.WriteAllText(Path.Combine(folder, "bin", "a.dll"), "two");
        // Changed content gives Broken. After the content is restored, an extra unlisted file also
        // gives Broken.
        Assert.Equal(PackageProblem.Broken, ReleasePackage.Check(root, verifier).Problem);
        File.WriteAllText(Path.Combine(folder, "bin", "a.dll"), "one");
        File.WriteAllText(Path.Combine(folder, "extra.txt"), "x");
        Assert.Equal(PackageProblem.Broken, ReleasePackage.Check(root, verifier).Problem);

        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A different key under the same key id "rel" makes the check fail with BadSignature.
        var untrusted = new ReleaseVerifier(new Dictionary<string, string> { ["rel"] = LicenseSigner.PublicPem(stranger) });
        Assert.Equal(ReleaseVerifyError.BadSignature, ReleasePackage.Check(root, untrusted).VerifyError);
    }
}
