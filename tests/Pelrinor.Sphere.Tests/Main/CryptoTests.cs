/*
 * Runs the Main API's CryptoService against a crypto server started in process, which reads the
 * files it is asked about from a temporary folder. CryptoServerFactory starts that server before
 * the Main API is built, puts the server's bound address into the CryptoServer connection string,
 * and on disposal stops both and deletes the folder. The tests sign content as CMS with a fresh
 * self-signed certificate and store it by DocFile path and Uid. They then check the signer details
 * and the extracted content returned through the service. For unsigned or absent files, they
 * expect HttpRequestException.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Crypto;
using Pelrinor.Sphere.Stubs;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// The Main API with its "CryptoServer" client pointed at the crypto stand-in on a free local port,
/// which reads files from a folder of its own.
/// </summary>
public class CryptoServerFactory : MainApiFactory
{
    private readonly WebApplication _crypto;

    public string FilesRoot { get; } = Directory.CreateTempSubdirectory("crypto").FullName;

    public CryptoServerFactory()
    {
        // Port 0 lets the system pick a free port, so parallel runs do not clash.
        _crypto = CryptoServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--FilesRoot", FilesRoot });
        // The server is started here, synchronously, so that Urls holds the bound address with its
        // real port before ConfigureWebHost reads it.
        _crypto.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Points the CryptoServer connection string at the first address the crypto server bound.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(
            new Dictionary<string, string> { ["ConnectionStrings:CryptoServer"] = _crypto.Urls.First() }));

    /// <summary>
    /// The Main API is disposed before the crypto server and the folder it reads from.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await _crypto.DisposeAsync();
        Directory.Delete(FilesRoot, true);
    }
}

public class CryptoTests : IClassFixture<CryptoServerFactory>
{
    private readonly CryptoServerFactory _factory;

    public CryptoTests(CryptoServerFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Lays the file out as FilesRoot/Path/Uid, with no extension. The crypto server is asked for
    /// files by that path and Uid.
    /// </summary>
    private DocFile Store(byte[] content)
    {
        var file = new DocFile { Path = "2026-12", Uid = Guid.NewGuid() };
        Directory.CreateDirectory(Path.Combine(_factory.FilesRoot, file.Path));
        File.WriteAllBytes(Path.Combine(_factory.FilesRoot, file.Path, file.Uid.ToString()), content);
        return file;
    }

    [Fact]
    public async Task A_signed_file_has_its_signer_checked_and_its_source_extracted()
    {
        // A 2048-bit RSA key, so the reported key size is "2048".
        using var key = RSA.Create(2048);
        // The certificate is valid from yesterday for a year, so it is current during the test.
        // Its CN, O and C are the values the service reports back.
        using var cert = new CertificateRequest("CN=Иванов Иван, O=Ромашка, C=RU", key, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var source = "Договор поставки"u8.ToArray();
        var cms = new SignedCms(new ContentInfo(source));
        var signer = new CmsSigner(cert);
        // A fixed UTC signing time, so the SignDate comparison below is exact.
        signer.SignedAttributes.Add(new Pkcs9SigningTime(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc)));
        // The ContentInfo is attached (not detached), so the encoded CMS carries the source bytes
        // that ExtractSourceFile recovers.
        cms.ComputeSignature(signer);
        var file = Store(cms.Encode());

        var signature = Assert.Single(await _factory.InScope<CryptoService, IEnumerable<CdaSignatureInfo>>(s => s.CheckSignature(file)));
        Assert.Equal((file.Uid, "Иванов Иван", "Ромашка", "RU", cert.Thumbprint, "2048"),
            (signature.DocFileUid, signature.CertificatesCommonName, signature.CertificatesOrganizationName,
                signature.CertificatesCountryName, signature.CertificatesThumbprint, signature.CertificatesKeySize));
        // SignDate is compared after conversion to UTC, so the result does not depend on the zone
        // it comes back in.
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), signature.SignDate?.ToUniversalTime());

        var target = Guid.NewGuid();
        // Extraction returns the source length in bytes and writes the source beside the signed
        // file, named by the target Uid.
        Assert.Equal(source.Length, await _factory.InScope<CryptoService, int?>(s => s.ExtractSourceFile(file, target)));
        Assert.Equal(source, File.ReadAllBytes(Path.Combine(_factory.FilesRoot, file.Path, target.ToString())));
    }

    [Fact]
    public async Task A_file_that_is_not_signed_or_is_missing_fails_the_call()
    {
        var file = Store("Не подписан"u8.ToArray());
        // Content that is not CMS fails the check as an HTTP error raised from the client call.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            _factory.InScope<CryptoService, IEnumerable<CdaSignatureInfo>>(s => s.CheckSignature(file)));
        // This overload takes a path and a file Uid. Since no file exists under that Uid,
        // extraction also fails with an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            _factory.InScope<CryptoService, int?>(s => s.ExtractSourceFile(file.Path, Guid.NewGuid(), Guid.NewGuid())));
    }
}
