/*
 * Holds a stored file record and static SHA-1 helpers. CheckHash passes a path to
 * CreateHash(path), which opens the file read-only and hands the stream to CreateHash(stream). It
 * then compares the resulting hex string with a stored hash such as FileHash. The three NotMapped
 * properties exist only in memory, and clearing private data removes Path.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Interfaces;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocFile : IContainsPrivateData
{
	[NotMapped]
	public Guid AuthorUid { get; set; }
	[NotMapped]
	public string AuthorName { get; set; }
	[NotMapped]
	public AppFileTypes? FileTypeId { get; set; }

	/// <summary>
	/// Explicit interface implementation, so it can only be called through an IContainsPrivateData
	/// reference. It nulls only Path and leaves every other field as it was.
	/// </summary>
	void IContainsPrivateData.ClearPrivateData()
	{
		Path = null;
	}

	public static bool CheckHash(string filePath, string fileHash)
	{
		// A null on either side counts as a mismatch, and the disk is never touched.
		if (filePath == null || fileHash == null)
		{
			return false;
		}

		var fileHash2 = CreateHash(filePath);

		// This is exact string equality, so the stored hash must use the same lowercase hex form
		// to match.
		return fileHash2 == fileHash;
	}
	public static string CreateHash(string path)
	{
		// A missing or empty path returns string.Empty instead of throwing.
		if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
		{
			return string.Empty;
		}

		// FileShare.Read lets other readers keep the file open while it is hashed. The using
		// declaration closes the file when the method returns.
		using var IncomeFileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		return CreateHash(IncomeFileStream);
	}
	public static string CreateHash(Stream fileStream)
	{
		if (fileStream == null) { throw new NullReferenceException(nameof(fileStream)); }

		StringBuilder result = null;
		using (var sha1 = SHA1.Create())
		{
			try
			{
				var retVal = sha1.ComputeHash(fileStream);
				// Rewinding lets the caller read a seekable stream again from the start. A
				// non-seekable stream is left at its end.
				if (fileStream.CanSeek)
				{
					fileStream.Seek(0, SeekOrigin.Begin);
				}
				result = new StringBuilder();
				// Each of SHA-1's 20 bytes becomes two lowercase hex digits, so 10 becomes "0a"
				// and the whole hash is 40 characters.
				for (var i = 0; i < retVal.Length; i++)
				{
					result.Append(retVal[i].ToString("x2"));
				}
			}
			catch { }
		}
		// If hashing throws, the empty catch leaves result null, and null is returned.
		return result?.ToString();
	}

	public int Id { get; set; }
	public string Name { get; set; }
	public string Path { get; set; }
	public long? FileSize { get; set; }
	public bool IsReady { get; set; }
	public DateTime DateSaved { get; set; }
	public Guid Uid { get; set; }
	public string FileHash { get; set; }
	public string Comment { get; set; }
	public int? Approval { get; set; }
	public string Approver { get; set; }
	public bool? IsTemplate { get; set; }
	public bool? Deleted { get; set; }
	public bool IsOtherObject { get; set; }
	public bool? IsArchived { get; set; }
	public int? KindId { get; set; }
	/// <summary>
	/// Links of the file to its objects (AppObjectFile.FileUid).
	/// </summary>
	public virtual ICollection<AppObjectFile> AppObjectFiles { get; set; }
}
