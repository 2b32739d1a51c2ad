using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
	/// <summary>
	/// Реализация функций поиска и загрузки писем
	/// </summary>
	[SphereService(ServiceLifetime.Scoped)]
	public partial class LettersRepository
	{
		/// <summary>
		/// Загрузка даных письма для поручения
		/// </summary>
		/// <param name="actionUid">Uid поручения</param>
		/// <param name="ct">Токен отмены работы</param>
		/// <returns>Данные Письма</returns>
		public async Task<DocLetterView?> GetLetterByAction(Guid actionUid, CancellationToken ct)
		{
			try {
				// The id is projected as a nullable int so that a missing action gives null rather
				// than zero, which keeps "not found" apart from a real id. Actions of type 21 lead to
				// no letter.
				int? letterVersId = await _sphereContext.DocDocumentVersionAction.AsNoTracking()
					.Where(x => x.TypeId != 21)
					.Where(x => x.Uid == actionUid)
					.Select(x => (int?)x.Id)
					.FirstOrDefaultAsync(ct);
				if (letterVersId == null)
					return null;
				// This calls the action-id lookup with the id just read, not this Guid method again.
				var model = await GetLetterForCorrespondenceAsync(letterVersId.Value, ct);
				return model;
			}
			catch (Exception ex) {
				// Any failure, cancellation included, is logged and turned into null, so callers
				// cannot tell an error from an absent letter.
				_logger.LogError(ex, $"Ошибка получения письма для поручения {actionUid}");
				return null;
			}
		}

		/// <summary>
		/// Загрузка даных версии письма
		/// </summary>
		/// <param name="letterVersId">Id версии</param>
		/// <param name="ct">Токен отмены работы</param>
		/// <returns>Данные Письма</returns>
		public async Task<DocLetterView?> GetLetterByVersId(int letterVersId, CancellationToken ct)
		{
			try {
				var model = await _sphereContext.DocLetterView.AsNoTracking()
					.Where(x => x.VersId == letterVersId)
					.FirstOrDefaultAsync(ct);
				// The model may be null when no version matches, so FillLetterData receives null
				// in that case.
				var result = await FillLetterData(model, ct);
				return result;
			}
			catch (Exception ex) {
				_logger.LogError(ex, $"Ошибка получения версии письма {letterVersId}");
				return null;
			}
		}

		/// <summary>
		/// Загрузка даных версии письма
		/// </summary>
		/// <param name="letterVersUid">Uid версии</param>
		/// <param name="ct">Токен отмены работы</param>
		/// <returns>Данные Письма</returns>
		public async Task<DocLetterView?> GetLetterByVersUid(Guid letterVersUid, CancellationToken ct)
		{
			try {
				var model = await _sphereContext.DocLetterView.AsNoTracking()
					.Where(x => x.VersUid == letterVersUid)
					.FirstOrDefaultAsync(ct);
				var result = await FillLetterData(model, ct);
				return result;
			}
			catch (Exception ex) {
				_logger.LogError(ex, $"Ошибка получения версии письма {letterVersUid}");
				return null;
			}
		}

		/// <summary>
		/// Поиск документов по критериям фильтра
		/// </summary>
		/// <param name="filter">Фильтр критериев</param>
		/// <param name="ct">Токен отмены работы</param>
		/// <returns>Список найденных писем</returns>
		public async Task<IEnumerable<DocLetterView>> SearchLetters(DocLetterAdminFilter filter, CancellationToken ct)
		{
			try {
				// The filter object is passed as the single positional parameter @p0 of the table
				// function. Results are read without tracking and fully loaded before they are
				// filled.
				var readyData = await _sphereContext.DocLetterView.FromSqlRaw("SELECT * FROM dbo.DocLetterView_SearchLetters_fn (@p0)", filter).AsNoTracking().ToArrayAsync(ct);
				var result = await FillLetterData(readyData, ct);
				return result;
			}
			catch (Exception ex) {
				_logger.LogError(ex, $"Ошибка поиска документов по критериям фильтра");
				// On failure an empty sequence is returned instead of null, so callers can
				// enumerate the result without a check.
				return Enumerable.Empty<DocLetterView>();
			}
		}
	}
}
