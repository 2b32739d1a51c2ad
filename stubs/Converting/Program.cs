// Stand-in for the converting server that the File API calls (ConnectionStrings:ConvertingServer),
// which is not part of this project. POST /api/Converting/ConvertToPdf takes the multipart field
// "file" and answers with it converted to PDF by LibreOffice headless (Debian's
// libreoffice-writer-nogui, command "soffice"); 422 when LibreOffice makes no PDF of it.
// Usage: dotnet run --project stubs/Converting -- --urls http://localhost:5020
using System.Diagnostics;

Pelrinor.Sphere.Stubs.ConvertingServer.Create(args).Run();

namespace Pelrinor.Sphere.Stubs
{
    public static class ConvertingServer
    {
        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.Create(args);
            app.MapPost("/api/Converting/ConvertToPdf", ConvertToPdf).DisableAntiforgery();
            return app;
        }

        private static async Task<IResult> ConvertToPdf(IFormFile file)
        {
            // Each conversion has its own folder and LibreOffice profile, so calls can run at once.
            var dir = Directory.CreateTempSubdirectory("converting").FullName;
            try
            {
                var source = Path.Combine(dir, "source" + Path.GetExtension(file.FileName));
                await using (var stream = File.Create(source))
                    await file.CopyToAsync(stream);

                using var soffice = Process.Start(new ProcessStartInfo("soffice",
                    ["--headless", "--norestore", $"-env:UserInstallation=file://{dir}/profile",
                        "--convert-to", "pdf", "--outdir", dir, source]) { RedirectStandardOutput = true });
                await soffice!.StandardOutput.ReadToEndAsync();
                await soffice.WaitForExitAsync();

                var pdf = Path.ChangeExtension(source, ".pdf");
                return File.Exists(pdf)
                    ? Results.File(await File.ReadAllBytesAsync(pdf), "application/pdf")
                    : Results.UnprocessableEntity();
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
