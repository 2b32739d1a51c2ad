using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class DocumentsRepository
{
	/// <summary>
	/// Получить последнюю версию документа
	/// </summary>
	/// <param name="docId">Идентификатор документа</param>
	/// <param name="ct">Токен отмены</param>
	/// <returns>Данные о версии</returns>
	public async Task<DocDocumentVersionViewBase?> GetDocLastVersion(int docId, CancellationToken ct = default)
	{
		// On any failure the error is logged and null is returned. Callers get the same null for
		// an error as for a missing record.
		try
		{
			// Rows are sorted by creation date from oldest to newest and the last row matching the
			// document is taken, so the newest version is returned. Null means the document has no
			// versions.
			return await _sphereContext.DocDocumentVersionViewBase
						                .AsNoTracking()
						                .OrderBy(x => x.VersDateCreate)
						                .LastOrDefaultAsync(x => x.Id == docId, ct);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения актуальной версии для документа {docId}");
			return null;
		}
	}

	/// <summary>
	/// Получить все связи документа
	/// </summary>
	/// <param name="docUid">Документ</param>
	/// <param name="ct">Токен отмены</param>
	/// <returns>Данные о связях с проектами</returns>
	public async Task<IEnumerable<DocDocumentProjectView>?> GetDocumentRelations(Guid docUid, CancellationToken ct = default)
	{
		try
		{
			// The rows are read into an array inside the try, so query errors are caught here. A
			// document with no links gives an empty array; null means the read failed.
			return await _sphereContext.DocDocumentProjectView
						                .AsNoTracking()
						                .Where(x => x.DocUid == docUid)
						                .ToArrayAsync(ct);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения списка связей с проектами для документа ${docUid}");
			return null;
		}
	}

	/// <summary>
	/// Получить все связи по экземпляру данных
	/// </summary>
	/// <param name="args">Фильтрующие параметры</param>
	public async Task<IEnumerable<DocDocumentProjectView>?> GetDocumentRelations(LazyLoadArgs args)
	{
		try
		{
			// Each project is kept once, by its first row, because a document can link to the same
			// project through several rows. The filtering and paging come from args.
			return await Task.FromResult(_sphereContext.DocDocumentProjectView.LazyLoad(args)
				                   .DistinctBy(x => x.ProUid));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка получения списка связей с проектами для документа");
			return null;
		}
	}


	/// <summary>
	/// Получить информацию о конкретной версии документа
	/// </summary>
	/// <param name="docVersId">Идентификатор версии документа</param>
	/// <param name="ct">Токен отмены</param>
	/// <returns>Данные о версии</returns>
	public async Task<DocDocumentVersionViewBase?> GetDocVersion(int docVersId, CancellationToken ct = default)
	{
		try
		{
			// The version is matched by its numeric id. Null means no such version.
			return await _sphereContext.DocDocumentVersionViewBase
						                .AsNoTracking()
						                .FirstOrDefaultAsync(x => x.VersId == docVersId, ct);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения версии {docVersId} документа");
			return null;
		}
	}

	/// <summary>
	/// Получить информацию о проекте документа
	/// </summary>
	/// <param name="projUid">Проект</param>
	/// <param name="ct">Токен отмены</param>
	/// <returns>Данные о проекте</returns>
	public async Task<DocDocumentProjectView?> GetDocProject(Guid projUid, CancellationToken ct = default)
	{
		try
		{
			// The view has one row per document-project link. Any row with this project id holds
			// the project fields, so the first one found is used.
			return await _sphereContext.DocDocumentProjectView
									    .AsNoTracking()
									    .FirstOrDefaultAsync(x => x.ProUid == projUid, ct);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения проекта {projUid}");
			return null;
		}
	}

	/// <summary>
	/// Получить информацию о конкретной версии документа
	/// </summary>
	/// <param name="docVersUid">Уникальный идентификатор версии документа</param>
	/// <param name="ct">Токен отмены</param>
	/// <returns>Данные о версии</returns>
	public async Task<DocDocumentVersionViewBase?> GetDocVersionByUid(Guid docVersUid, CancellationToken ct = default)
	{
		try
		{
			// The version is matched by its unique id rather than by number. Null means no such
			// version.
			return await _sphereContext.DocDocumentVersionViewBase
										.AsNoTracking()
										.FirstOrDefaultAsync(x => x.VersUid == docVersUid, ct);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Ошибка получения версии {docVersUid} документа");
			return null;
		}
	}
}
