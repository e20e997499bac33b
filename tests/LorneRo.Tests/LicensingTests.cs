/*
 * Covers which targets each license level may monitor, how activation tokens are verified, and how
 * a license is described. Two RSA keys are made once per test class; tokens signed with either are
 * checked against the trusted key's public PEM and a device id. Claims builds every token's
 * content, so the tests differ only in device, expiry and product.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LorneRo.Models;
using LorneRo.Services;
using VelraLin.Licensing;
using Xunit;

namespace LorneRo.Tests;

/// <summary>
/// The keys here are made for the test and trusted by nothing in the program. Every token signed
/// with them is only ever shown to Verify in a form that it refuses.
/// </summary>
[Collection("AppData")]
public class LicensingTests
{
    private static readonly RSA TrustedKey = RSA.Create(3072);
    private static readonly RSA OtherKey = RSA.Create(3072);
    private static readonly string TrustedPem = TrustedKey.ExportSubjectPublicKeyInfoPem();
    private static readonly string ThisDevice = new('A', 64);

    /// <summary>
    /// Each claim gets a new Guid, plus a time 30 days before its expiry in the slot ahead of it.
    /// The product is optional.
    /// </summary>
    private static ActivationClaims Claims(string hardwareId, DateTime expiresUtc, string? product = null) =>
        new(1, "VelraLin", "VelraLin.Desktop", Guid.NewGuid(), hardwareId, expiresUtc.AddDays(-30), expiresUtc, Product: product);

    [Fact]
    public void LocalOnlyAllowsOnlyThisWindowsHostAndProductsGrantRemoteAndClusters()
    {
        // The machine name in lower case with a trailing dot must still count as this host.
        var local = new MonitoringTarget("me", Environment.MachineName.ToLowerInvariant() + ".", TargetKind.Host);
        var remote = new MonitoringTarget("srv", "srv01", TargetKind.Host);
        var localLinux = new MonitoringTarget("me", Environment.MachineName, TargetKind.Host, operatingSystem: HostOperatingSystem.Linux);
        var hyperVCluster = new MonitoringTarget("hv", "hv-cluster", TargetKind.Host, hostType: HostType.HyperVCluster);
        var cluster = new MonitoringTarget("c", "cluster", TargetKind.Cluster);

        var localOnly = MonitoringEntitlements.LocalOnly;
        Assert.True(localOnly.Allows(local));
        Assert.False(localOnly.Allows(remote));
        // The same machine marked as Linux is refused, and so is this host once it belongs to a
        // cluster.
        Assert.False(localOnly.Allows(localLinux));
        Assert.False(localOnly.Allows(local, belongsToCluster: true));
        Assert.False(localOnly.Allows(cluster));

        // The product text is matched after trimming and without regard to case. This level allows
        // remote hosts but not a cluster host type.
        var free = MonitoringEntitlements.FromClaims(Claims(ThisDevice, DateTime.UtcNow, " velralin free "));
        Assert.True(free.Allows(remote));
        Assert.False(free.Allows(hyperVCluster));
        var pro = MonitoringEntitlements.FromClaims(Claims(ThisDevice, DateTime.UtcNow, "Pro"));
        Assert.True(pro.Allows(hyperVCluster) && pro.Allows(remote, belongsToCluster: true));
        // A Trial product gives entitlements equal to LocalOnly.
        Assert.Equal(localOnly, MonitoringEntitlements.FromClaims(Claims(ThisDevice, DateTime.UtcNow, "Trial")));
    }

    [Fact]
    public void VerifyRefusesATokenSignedByAnotherKey()
    {
        var token = ActivationToken.Sign(Claims(ThisDevice, DateTime.UtcNow.AddDays(30)), OtherKey);
        // A signature from a key other than the trusted one is refused with the untrusted message.
        var refused = Assert.Throws<CryptographicException>(() => ActivationToken.Verify(token, TrustedPem, ThisDevice, DateTime.UtcNow));
        Assert.Equal("Untrusted activation signature.", refused.Message);

        // Claiming the trusted key's id does not help: the signature itself fails.
        var envelope = JsonSerializer.Deserialize<ActivationEnvelope>(token)!;
        // The key id is the uppercase hex of SHA-256 over the trusted key's public key info. With
        // that id in place, the failure turns into the invalid-signature message.
        var forged = JsonSerializer.Serialize(envelope with { KeyId = Convert.ToHexString(SHA256.HashData(TrustedKey.ExportSubjectPublicKeyInfo())) });
        refused = Assert.Throws<CryptographicException>(() => ActivationToken.Verify(forged, TrustedPem, ThisDevice, DateTime.UtcNow));
        Assert.Equal("Invalid activation signature.", refused.Message);
    }

    [Fact]
    public void VerifyRefusesAnotherDeviceAnExpiredTokenAndAMalformedOne()
    {
        var otherDevice = ActivationToken.Sign(Claims(new string('B', 64), DateTime.UtcNow.AddDays(30)), TrustedKey);
        Assert.Throws<CryptographicException>(() => ActivationToken.Verify(otherDevice, TrustedPem, ThisDevice, DateTime.UtcNow));

        // This token expired one minute before the check time.
        var expired = ActivationToken.Sign(Claims(ThisDevice, DateTime.UtcNow.AddMinutes(-1)), TrustedKey);
        Assert.Throws<CryptographicException>(() => ActivationToken.Verify(expired, TrustedPem, ThisDevice, DateTime.UtcNow));

        // Damaged tokens fail as CryptographicException, which the callers catch, and not as the
        // parser's own exceptions.
        Assert.Throws<CryptographicException>(() => ActivationToken.Verify("not a token", TrustedPem, ThisDevice, DateTime.UtcNow));
        var keyId = Convert.ToHexString(SHA256.HashData(TrustedKey.ExportSubjectPublicKeyInfo()));
        // The key id is right, but the last two fields are not Base64, so decoding must also fail
        // as a CryptographicException.
        var badPayload = JsonSerializer.Serialize(new ActivationEnvelope("PS256", keyId, "%%%", "%%%"));
        Assert.Throws<CryptographicException>(() => ActivationToken.Verify(badPayload, TrustedPem, ThisDevice, DateTime.UtcNow));
    }

    [Fact]
    public async Task StatusTextIsFreeWithoutATokenAndNamesTheLicenseWithOne()
    {
        // The test folder holds no activation file, which is the case that must read as Free.
        Assert.False(File.Exists(Path.Combine(TestEnvironment.AppData, "VelraLin", "activation.json")));
        Assert.Equal("Free", await new ActivationClient().GetStatusAsync());

        var claims = Claims(ThisDevice, new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc), " pro ") with { CompanyName = "Contoso" };
        // The product " pro " is shown as Pro and the expiry as a UTC date. The Licensed to line
        // stays empty, with the company on its own line.
        Assert.Equal("Activated until 2030-01-02 UTC\nLicense type: Pro\nLicensed to:\nCompany: Contoso", ActivationStatusFormatter.Format(claims));
    }
}
