/*
 * Holds the file service settings bound from the FileServiceOptions configuration section.
 */
namespace Pelrinor.Sphere.Api.File.Services;

public class FileServiceOptions
{
    public string WorkingDirPath { get; set; }
    public string TempDirPath { get; set; }
    public int FileBufferSize { get; set; }
    public bool DeletePhysicalFiles { get; set; }
    public string LibreOfficePath { get; set; }
}
