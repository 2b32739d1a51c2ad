// Stand-in for the crypto server that the Main API's CryptoService calls (ConnectionStrings:CryptoServer),
// which is not part of this project. It reads a file where the File API keeps it (FilesRoot/filePath/fileUid)
// as a CMS (PKCS#7) signed message with its content attached:
//   GET /api/Crypto/CheckSignature/?filePath=&fileUid= checks every signature and answers their
//     signers' certificate details (CdaSignatureInfo);
//   GET /api/Crypto/ExtractSourceFile/?filePath=&fileUid=&targetFileUid= writes the signed content
//     beside the file under targetFileUid and answers its size in bytes.
// 404 for a missing file, 422 for one that is not a signed message or whose signature is wrong.
// Usage: dotnet run --project stubs/Crypto -- --urls http://localhost:5030 --FilesRoot ../../Pelrinor.Sphere.Api.File/files/work
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

Pelrinor.Sphere.Stubs.CryptoServer.Create(args).Run();

namespace Pelrinor.Sphere.Stubs
{
    public static class CryptoServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.Create(args);
            var root = app.Configuration["FilesRoot"] ?? "files/work";
            app.MapGet("/api/Crypto/CheckSignature/", (string filePath, Guid fileUid) =>
                Decode(root, filePath, fileUid, cms => Results.Ok(cms.SignerInfos.Cast<SignerInfo>().Select(x => Info(x, fileUid)).ToArray())));
            app.MapGet("/api/Crypto/ExtractSourceFile/", (string filePath, Guid fileUid, Guid targetFileUid) =>
                Decode(root, filePath, fileUid, cms =>
                {
                    File.WriteAllBytes(Path.Combine(root, filePath ?? "", targetFileUid.ToString()), cms.ContentInfo.Content);
                    return Results.Ok(cms.ContentInfo.Content.Length);
                }));
            return app;
        }

        private static IResult Decode(string root, string filePath, Guid fileUid, Func<SignedCms, IResult> answer)
        {
            var path = Path.Combine(root, filePath ?? "", fileUid.ToString());
            if (!File.Exists(path))
                return Results.NotFound();
            try
            {
                var cms = new SignedCms();
                cms.Decode(File.ReadAllBytes(path));
                cms.CheckSignature(true);
                return answer(cms);
            }
            catch (CryptographicException)
            {
                return Results.UnprocessableEntity();
            }
        }

        private static object Info(SignerInfo signer, Guid fileUid)
        {
            var cert = signer.Certificate!;
            var subject = cert.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(x => !x.HasMultipleElements)
                .GroupBy(x => x.GetSingleElementType().Value!)
                .ToDictionary(x => x.Key, x => x.First().GetSingleElementValue());
            string Part(string oid) => subject.GetValueOrDefault(oid);
            var signingTime = signer.SignedAttributes.Cast<CryptographicAttributeObject>()
                .SelectMany(x => x.Values.Cast<AsnEncodedData>()).OfType<Pkcs9SigningTime>().FirstOrDefault();
            return new
            {
                Uid = Guid.NewGuid(),
                DocFileUid = fileUid,
                SignDate = signingTime?.SigningTime,
                CertificatesCountryName = Part("2.5.4.6"),
                CertificatesState = Part("2.5.4.8"),
                CertificatesStreet = Part("2.5.4.9"),
                CertificatesLocality = Part("2.5.4.7"),
                CertificatesOrganizationName = Part("2.5.4.10"),
                CertificatesOrganizationUnitName = Part("2.5.4.11"),
                CertificatesCommonName = Part("2.5.4.3"),
                CertificatesEmail = Part("1.2.840.113549.1.9.1"),
                CertificatesInn = Part("1.2.643.3.131.1.1"),
                CertificatesOgrn = Part("1.2.643.100.1"),
                CertificatesSnils = Part("1.2.643.100.3"),
                CertificatesOwnerLastName = Part("2.5.4.4"),
                CertificatesOwnerFirstName = Part("2.5.4.42"),
                CertificatesNotBefore = cert.NotBefore,
                CertificatesNotAfter = cert.NotAfter,
                CertificatesSerialNumber = cert.SerialNumber,
                CertificatesThumbprint = cert.Thumbprint,
                CertificatesVersion = cert.Version.ToString(),
                CertificatesAlgorithm = cert.SignatureAlgorithm.FriendlyName,
                CertificatesKeySize = (cert.PublicKey.GetRSAPublicKey()?.KeySize ?? cert.PublicKey.GetECDsaPublicKey()?.KeySize)?.ToString()
            };
        }
    }
}
