/*
 * Reads and writes document numbering data through an EF Core context: counters, numbering
 * templates, and a registry of issued numbers. Almost every public method catches any exception,
 * logs it and returns null or false, so callers must treat null as failure and cannot tell it
 * apart from "not found". The central path is GeneratedDocNumerations. It finds a template, locks
 * that template's counter row in a transaction, and advances the counter once per requested
 * number. Along the way it may write registry rows, then saves the counter and commits. All
 * methods share one context instance, so entities tracked by one call stay visible to later calls
 * on the same repository.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Numeration.Repository
{
    /// <summary>
    /// Registered with a scoped lifetime through the attribute, so each scope gets its own
    /// repository and, with it, its own set of tracked entities.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class NumerationRepository
    {
        /// <summary>
        /// Shared by every method, so an entity left tracked by one call is still pending in the
        /// next SaveChangesAsync. AddNumerationRegistry detaches on failure for this reason.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly ILogger<NumerationRepository> _logger;

        public NumerationRepository(sphereContext sphereContext, ILogger<NumerationRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        #region Nums Repository

        /// <summary>
        /// Returns detached entities because of AsNoTracking; an empty table gives an empty array,
        /// while a failed query gives null.
        /// </summary>
        public async Task<IEnumerable<DocNumerationCounters>> GetDocNumerationCounters(CancellationToken ct)
        {
            try
            {
                var result = await _sphereContext.DocNumerationCounters
                    .AsNoTracking()
                    .ToArrayAsync(ct);

                return result;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка получения счетчиков нумератора");
                return null;
            }
        }

        public async Task<DocNumerationCounters> AddNewCounter(DocNumerationCounters counter, CancellationToken ct)
        {
            try
            {
                // A negative Id is reset to 0, the CLR default, which EF Core treats as an unset
                // key when the key is store-generated; zero and positive ids are kept as given.
                if (counter.Id < 0)
                    counter.Id = 0;

                // Entity is the same instance that was passed in, so after SaveChangesAsync the
                // caller's object carries any generated key as well.
                var max = _sphereContext.DocNumerationCounters
                    .Add(counter)
                    .Entity;

                await _sphereContext.SaveChangesAsync(ct);

                return max;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления нового счетчика");
                return null;
            }
        }

        public async Task<DocNumerationCounters> GetCounterById(int id, CancellationToken ct)
        {
            try
            {
                // Returns null both when no row has this id and when the query fails.
                var template = await _sphereContext.DocNumerationCounters
                    .AsNoTracking()
                    .FirstOrDefaultAsync(f => f.Id == id, ct);

                return template;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка получения счетчика по id");
                return null;
            }
        }

        public async Task<bool> RemoveCounterById(int id, CancellationToken ct)
        {
            try
            {
                // RemoveRange enumerates the query, loading the matching rows and marking them
                // deleted; when nothing matches, the save changes nothing and the method still
                // returns true.
                _sphereContext.DocNumerationCounters
                    .RemoveRange(_sphereContext.DocNumerationCounters
                    .Where(f => f.Id == id));

                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка удаления счетчика по id");
                return false;
            }
        }

        public async Task<DocNumerationCounters> UpdateDocNumerationCounter(DocNumerationCounters counter, CancellationToken ct)
        {
            try
            {
                // The lookup is tracked, so only Counter, MacroType and DateGenerated are copied
                // and other columns keep their stored values. When called from
                // GeneratedDocNumerations, the context already tracks the locked counter. EF Core
                // then resolves this query to that same instance without overwriting its values.
                var c = await _sphereContext.DocNumerationCounters
                   .FirstOrDefaultAsync(x => x.Id == counter.Id);

                // No row with the given Id gives null, the same result as a failure.
                if (c == null)
                    return null;

                c.Counter = counter.Counter;
                c.MacroType = counter.MacroType;
                c.DateGenerated = counter.DateGenerated;

                await _sphereContext.SaveChangesAsync(ct);

                return c;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка обновления счетчика");
                return null;
            }
        }

        #endregion

        #region Doc Numeration Templates Repository

        public async Task<IEnumerable<DocNumerationTemplates>> GetDocNumerationTemplates(CancellationToken ct)
        {
            try
            {
                // Detached entities; null signals an error, an empty array an empty table.
                var result = await _sphereContext.DocNumerationTemplates
                    .AsNoTracking()
                    .ToArrayAsync(ct);

                return result;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка получения шаблонов нумератора");
                return null;
            }
        }

        public async Task<DocNumerationTemplates> AddNewTemplate(DocNumerationTemplates template, CancellationToken ct)
        {
            try
            {
                // Same key rule as AddNewCounter: a negative Id becomes 0, other ids are kept.
                if (template.Id < 0)
                    template.Id = 0;

                var max = _sphereContext.DocNumerationTemplates
                    .Add(template)
                    .Entity;

                await _sphereContext.SaveChangesAsync(ct);

                return max;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления нового шаблона");
                return null;
            }
        }
         
        public async Task<DocNumerationTemplates> GetTemplate(int id, CancellationToken ct)
        {
            try
            {
                var template = await _sphereContext.DocNumerationTemplates
                    .AsNoTracking()
                    .FirstOrDefaultAsync(f => f.Id == id, ct);

                return template;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка получения шаблона по id");
                return null;
            }
        }

        public async Task<DocNumerationTemplates> GetTemplate(int kind, int type, int subtype, Guid orgUnitUid, CancellationToken ct)
        {
            try
            {
                // Looks first for a template bound to the exact org unit.
                var template = await _sphereContext.DocNumerationTemplates
                    .AsNoTracking()
                    .Where(w => w.OrgUnitUid == orgUnitUid
                        && w.Type == type
                        && w.Subtype == subtype
                        && w.Kind == kind)
                    .ToArrayAsync(ct);

                if (template == null || !template.Any())
                {
                    // Falls back to a template whose OrgUnitUid is Guid.Empty, shared by org units
                    // without their own. For example, an org unit with no template for kind 1,
                    // type 2, subtype 3 gets the Guid.Empty template for that triple.
                    template = await _sphereContext.DocNumerationTemplates
                    .AsNoTracking()
                    .Where(w => w.OrgUnitUid == Guid.Empty
                        && w.Type == type
                        && w.Subtype == subtype
                        && w.Kind == kind)
                    .ToArrayAsync(ct);
                }

                if (template == null || !template.Any())
                {
                    _logger.LogInformation("Шаблон нумератора не найден");
                    return null;
                }

                // Single throws when more than one template matches; the catch turns that into a
                // logged error and null, so duplicate templates for one key make every lookup
                // fail.
                var result = template.Single();

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения шаблона по type, subtype, kind, orgUnitUid");
                return null;
            }
        }

        public async Task<bool> RemoveTemplateById(int id, CancellationToken ct)
        {
            try
            {
                _sphereContext.DocNumerationTemplates
                    .RemoveRange(_sphereContext.DocNumerationTemplates
                    .Where(f => f.Id == id));

                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка удаления шаблона по id");
                return false;
            }
        }

        public async Task<DocNumerationTemplates> UpdateDocNumerationTemplate(DocNumerationTemplates template, CancellationToken ct)
        {
            try
            {
                // Update marks every property of the passed object as modified, so all columns are
                // overwritten with its values. If the context already tracks another instance with
                // the same key, Update throws and the method returns null.
                _sphereContext.Update(template);
                await _sphereContext.SaveChangesAsync(ct);

                return template;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка обновления шаблона");
                return null;
            }
        }

        public async Task<IEnumerable<DocNumerationTemplates>> GetTemplatesByCouterId(int counterId, CancellationToken ct)
        {
            try
            {
                // Several templates can reference the same CounterId, and this returns all of
                // them.
                var result = await _sphereContext.DocNumerationTemplates
                    .AsNoTracking()
                    .Where(w => w.CounterId == counterId)
                    .ToArrayAsync(ct);

                return result;
            }
            catch(Exception e)
            {
                _logger.LogError(e, "Ошибка получения шаблонов по id счетчика");
                return null;
            }
        }

        #endregion

        public async Task<IEnumerable<AppNumerationRegistry>> GetNumerationRegistry(
            int? type, int? subtype, int? kind, bool skippedOnly, CancellationToken ct)
        {
            try
            {
                // In EF Core, comparing a column with a null parameter matches rows where that
                // column is null, so a null type, subtype or kind does not widen the filter.
                var result = await _sphereContext.AppNumerationRegistry
                    .AsNoTracking()
                    .Where(w => w.Type == type
                        && w.Subtype == subtype
                        && w.Kind == kind)
                    .Where(w => skippedOnly == false || (
                        w.UserName == "Система" && w.UserUid == Guid.Empty))                            
                    .OrderByDescending(o => o.DateGenerated)
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения зарегистрированных номеров");
                return null;
            }
        }

        public async Task<IEnumerable<AppNumerationRegistry>> GetNumerationRegistry(
            int? type, int? subtype, int? kind, DateTime? date_generated, bool skippedOnly, CancellationToken ct)
        {
            try
            {
                // Same as the overload above, plus matching only rows generated on the same
                // calendar day as date_generated, ignoring the time of day.
                var result = await _sphereContext.AppNumerationRegistry
                    .AsNoTracking()
                    .Where(w => w.Type == type
                        && w.Subtype == subtype
                        && w.Kind == kind
                        && w.DateGenerated.Value.Date == date_generated.Value.Date)
                    .Where(w => skippedOnly == false || (
                        w.UserName == "Система" && w.UserUid == Guid.Empty))
                    .OrderByDescending(o => o.DateGenerated)
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения зарегистрированных номеров");
                return null;
            }
        }

        public async Task<AppNumerationRegistry> AddNumerationRegistry(AppNumerationRegistry numerationRegistry, CancellationToken ct)
        {
            try
            {
                if (numerationRegistry.Id < 0)
                    numerationRegistry.Id = 0;

                // Added to the shared context; SaveChangesAsync also flushes any other pending
                // changes, such as a tracked counter.
                _sphereContext.AppNumerationRegistry.Add(numerationRegistry);
                await _sphereContext.SaveChangesAsync(ct);

                return numerationRegistry;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка регистрации номера документа");
                // Detaching the failed entity keeps it from being inserted again by the next
                // SaveChangesAsync on this shared context.
                _sphereContext.Entry(numerationRegistry).State = EntityState.Detached;
                return null;
            }
        }

        public async Task<AppNumerationRegistry> UpdateNumerationRegistry(AppNumerationRegistry numerationRegistry, CancellationToken ct)
        {
            try
            {
                // Update marks all properties modified, so the whole row is rewritten from the
                // passed object.
                _sphereContext.Update(numerationRegistry);
                await _sphereContext.SaveChangesAsync(ct);

                return numerationRegistry;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка обновления зарегистрированного номера");
                return null;
            }
        }

        /// <summary>
        /// With the default arguments this builds a system row with no document, user name
        /// "Система" and an empty UserUid, which is what the skippedOnly filter selects. The text
        /// number is the prefix followed by the number, e.g. prefix "A-" and 57 give "A-57".
        /// DateGenerated is local time.
        /// </summary>
        private AppNumerationRegistry CreateAppNumerationRegistry(DocNumerationTemplates template, int numberGenerated,
            Guid? docUid = null, string userName = "Система", Guid? userUid = null)
        {
            return new AppNumerationRegistry
            {
                ObjUid = template.OrgUnitUid,
                Type = template.Type,
                Subtype = template.Subtype,
                Kind = template.Kind,
                UserName = userName,
                UserUid = userUid ?? Guid.Empty,
                NumberGenerated = numberGenerated,
                DateGenerated = DateTime.Now,
                DocUid = docUid,
                TextNumberGenerated = $"{template.Prefix}{numberGenerated}"
            };
        }

        /// <summary>
        /// Генерация номера документа
        /// </summary>
        /// <param name="count">Количество генерируемых номеров</param>
        public async Task<IEnumerable<string>> GeneratedDocNumerations(Guid docUID, int type, int subtype, int kind,
            Guid orgUnitUid, Guid userUid, string userName, int count = 1, CancellationToken ct = default)
        {
            try
            {
                var listNumbers = new List<string>();

                // The template is looked up before the transaction starts, so no lock is taken
                // when no template exists.
                var template = await GetTemplate(kind, type, subtype, orgUnitUid, ct);
                if (template == null)
                {
                    _logger.LogInformation($"Шаблон нумератора не найден");

                    return null;
                }

                // await using disposes the transaction on every exit. Any early return or
                // exception before CommitAsync rolls back all saves made inside it.
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync();

                // FOR UPDATE locks the counter row until commit or rollback, so concurrent calls
                // for the same counter wait instead of reading the same value. The query has no
                // AsNoTracking, so the returned counter is tracked.
                var counter = await _sphereContext.DocNumerationCounters
                    .FromSqlInterpolated($@"SELECT * FROM doc_numeration_counters WHERE id = {template.CounterId} FOR UPDATE")
                    .FirstOrDefaultAsync(ct);

                // Returning here rolls back the still-open transaction on dispose.
                if (counter == null)
                {
                    _logger.LogError($"Счетчик не найден. type: {type}, subtype: {subtype}, kind: {kind}, orgUnitUid: {orgUnitUid}");

                    return null;
                }

                var counterText = string.Empty;
                int counterNum;

                for (var i = 0; i < count; i++)
                {
                    // Counter and DateGenerated are updated at the end of each pass, so each call
                    // here sees the value from the previous pass.
                    counterText = Pelrinor.Sphere.Api.Data.Models.DocNumeration.GetNextDocCounter(counter);

                    // Text that does not parse as an int leaves counterNum at 0, and registry rows
                    // in this pass then use 0.
                    int.TryParse(counterText, out counterNum);

                    // Fires when a Numbers counter was last used on a different day of the year; a
                    // null DateGenerated gives day 1. It writes two system rows for the two
                    // numbers below counterNum, e.g. counterNum 57 gives 55 and 56. The day of the
                    // year is compared without the year. After the first pass, DateGenerated is
                    // today, so later passes in the same call normally skip this.
                    if (counter.MacroType == (int)MacroType.Numbers && counter.DateGenerated.GetValueOrDefault().DayOfYear != DateTime.Now.DayOfYear)
                    {
                        for (var n = 2; n > 0; n--)
                        {
                            var appRegister0 = CreateAppNumerationRegistry(template, counterNum - n);

                            // Registry writes pass CancellationToken.None, so once the lock is
                            // held, cancelling ct cannot stop them partway; a null result aborts
                            // and rolls everything back.
                            if (await AddNumerationRegistry(appRegister0, CancellationToken.None) == null)
                                return null;
                        }
                    }

                    // A null IsToRegistry counts as false.
                    if (template.IsToRegistry == true)
                    {
                        var appRegister1 = CreateAppNumerationRegistry(template, counterNum, docUID, userName, userUid);

                        if (await AddNumerationRegistry(appRegister1, CancellationToken.None) == null)
                            return null;
                    }

                    // Each registry save above also flushes these tracked changes, inside the same
                    // transaction.
                    counter.Counter = counterText;
                    counter.DateGenerated = DateTime.Now;

                    listNumbers.Add($"{template.Prefix}{counterText}");
                }

                // Persists the final counter value after all passes; a failure returns null, and
                // the transaction rolls back the registry rows saved so far.
                if (await UpdateDocNumerationCounter(counter, CancellationToken.None) == null)
                    return null;

                // Committing makes all rows permanent and releases the row lock for waiting
                // callers.
                await transaction.CommitAsync(ct);

                return listNumbers;
            }
            catch (Exception e)
            {
                // Any exception, including one from the locked query or the commit, ends here with
                // null after the transaction is rolled back on dispose.
                _logger.LogError(e, "Ошибка генерации номера документа");
                return null;
            }
        }
    }
}
