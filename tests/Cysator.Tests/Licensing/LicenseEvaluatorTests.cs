using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Cysator.Licensing;

namespace Cysator.Tests.Licensing;

public class LicenseEvaluatorTests
{
    private static readonly DateTimeOffset Now = new(2026, 10, 29, 12, 0, 0, TimeSpan.Zero);
    private static readonly string Device = new('a', 64);

    [Theory]
    [InlineData("none", LicenseState.Demo, "Brak licencji")]
    [InlineData("malformed", LicenseState.Demo, "uszkodzony")]
    [InlineData("embedded-key", LicenseState.Demo, "klucza")]
    [InlineData("other-signer", LicenseState.Demo, "Podpis")]
    [InlineData("other-device", LicenseState.Demo, "innego komputera")]
    [InlineData("expired", LicenseState.Expired, "wygasła")]
    [InlineData("clock-back", LicenseState.Expired, "Zegar")]
    public void Evaluate_refuses_with_reason(string kind, LicenseState state, string reasonPart)
    {
        // A key pair made for this test only; the program itself carries no key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var device = kind == "other-device" ? new string('b', 64) : Device;
        var validUntil = kind == "expired" ? "2026-10-15T00:00:00Z" : "2026-12-31T00:00:00Z";
        var payload = $$"""{"license_id":"L-1","device_hash":"{{device}}","issued_at":"2026-10-01T00:00:00Z","valid_until":"{{validUntil}}","offline_grace_days":60}""";
        var token = Sign(kind == "other-signer" ? otherKey : key, payload);

        var snapshot = LicenseEvaluator.Evaluate(
            kind switch { "none" => null, "malformed" => "not-a-token", _ => token },
            Device,
            Now,
            kind == "clock-back" ? Now.AddDays(1) : null,
            kind == "embedded-key" ? LicensePublicKey.EmbeddedBytes : publicKey,
            fromOnlineRefresh: true,
            "a@b.pl");

        Assert.Equal(state, snapshot.State);
        Assert.Contains(reasonPart, snapshot.Reason);
        Assert.False(snapshot.AllowsWork);
    }

    internal static string Sign(ECDsa key, string payloadJson)
    {
        var bytes = Encoding.UTF8.GetBytes(payloadJson);
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(signature);
    }
}
