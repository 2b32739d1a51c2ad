/*
 * Stores LpPmo records and their linked LpPmoFactor entries through the shared EF Core context,
 * and records field-level change history for them. AddAsync saves a record, links its factors as
 * entities already in the database, and returns a view built by _createPmoViewQuery, all inside
 * one transaction. AddFactorAsync saves a single factor. _addPmoChangesAsync compares two views
 * and writes the differences through AddChanges twice: once under the record and once, with
 * employee-prefixed names, under its list. The add methods log any exception and return null
 * instead of throwing.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    /// <summary>
    /// Репозиторий по ЛП.ПМО
    /// </summary>
    public partial class LpPmoRepository
    {
        /// <summary>
        /// Добавить
        /// </summary>
        public async Task<LpPmoView?> AddAsync(LpPmo item, CancellationToken ct)
        {
            try
            {
                // The transaction covers both saves and the view read; if any step throws, it is
                // disposed without a commit and the inserted row is rolled back.
                await using var transaction =
                    await _sphereContext.Database.BeginTransactionAsync(ct);

                // The factors are detached before the first save so that EF inserts only the
                // record itself and does not try to insert the factors as new rows.
                var factors = item.Factor.ToArray();
                item.Factor = null;
                var entry = _sphereContext.LpPmo.Add(item).Entity;
                await _sphereContext.SaveChangesAsync(ct);

                var list = await _sphereContext.LpPmo
                    .Include(x => x.Factor)
                    .FirstAsync(x => x.Id == entry.Id, ct);
                // The detached copies are swapped for tracked entities loaded from the database,
                // so any factor not found there is dropped from the link.
                factors = await _sphereContext.LpPmoFactor
                    .Where(x => factors.Contains(x))
                    .ToArrayAsync(ct);

                // Because the reloaded record holds only tracked factors, the second save writes
                // just the join rows.
                list.Factor.Clear();
                foreach (var factor in factors)
                    list.Factor.Add(factor);
                await _sphereContext.SaveChangesAsync(ct);

                // FirstOrDefaultAsync can yield null, and that null is still returned after the
                // commit.
                var view = await _createPmoViewQuery()
                    .FirstOrDefaultAsync(x => x.Id == entry.Id, ct);

                await transaction.CommitAsync(ct);
                return view;
            }
            catch (Exception e)
            {
                // Callers must treat null as failure, since no exception leaves this method.
                _logger.LogError(e, "Ошибка добавления ПМО");
                return null;
            }
        }

        /// <summary>
        /// Добавить фактор ПМО
        /// </summary>
        public async Task<LpPmoFactor?> AddFactorAsync(LpPmoFactor item, CancellationToken ct)
        {
            try
            {
                // After SaveChangesAsync, the returned entity carries values generated by the
                // database, such as its key.
                var entry = _sphereContext.LpPmoFactor.Add(item).Entity;
                await _sphereContext.SaveChangesAsync(ct);
                return entry;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка факторов");
                return null;
            }
        }

        private async Task _addPmoChangesAsync(LpPmoView? oldPmo, LpPmoView? newPmo, LpChangeProviderTypes providerType, Guid? authorUid)
        {
            // Without both snapshots there is nothing to compare, so no history is written.
            if (oldPmo == null || newPmo == null)
                return;

            var values = oldPmo.GetChangedValues(
                newPmo,
                new ChangedPropertyInfo<LpPmoView>(x => x.Comment, "Комментарий"),
                new ChangedPropertyInfo<LpPmoView>(x => x.WorkExp, "Стаж работы с вредными производственными факторами, лет"),
                new ChangedPropertyInfo<LpPmoView>(x => x.MedContraindicationId, "Медицинские противопоказания"),
                new ChangedPropertyInfo<LpPmoView>(x => x.NeedSpaTreatment, "Необходимость санитарно-курортного лечения"),
                new ChangedPropertyInfo<LpPmoView>(x => x.NeedAddMedExam, "Необходимость в проведении дополнительного обследования (заключение не дано)"),
                new ChangedPropertyInfo<LpPmoView>(x => x.PmoOnceYear, "Периодичность медицинского осмотра. Раз в год"),
                new ChangedPropertyInfo<LpPmoView>(x => x.PmoDates, "Даты предыдуших ПМО", typeof(DateOnly[])),
                new ChangedPropertyInfo<LpPmoView>(x => x.NextPmoDate, "Даты следующего ПМО"),
                new ChangedPropertyInfo<LpPmoView>(x => x.NeedMedExam, "Нужен мед. осмотр"),
                new ChangedPropertyInfo<LpPmoView>(x => x.IsActive, "Включен")
                );

            // The factor check depends on order: ids [1,2] against [2,1] count as a change, logged
            // as one entry with the old and new codes joined by commas.
            if (!oldPmo.Factor.Select(x => x.Id).SequenceEqual(newPmo.Factor.Select(x => x.Id)))
            {
                values = values.Union(
                    new ChangesDetector.ChangedValue[] {
                        new ("Вредные факторы",
                        string.Join(",", oldPmo.Factor.Select(x => x.Code)),
                        string.Join(",", newPmo.Factor.Select(x => x.Code)))
                    });
            }

            // Nothing is written when no tracked field and no factor differs.
            if (!values.Any())
                return;

            // The first pass records the entries under the record's own id, or 0 when it has none,
            // using the plain field names.
            await AddChanges(newPmo.Id ?? 0, values, LpChangeType.Add, providerType, authorUid);

            // Names are rewritten only after the first AddChanges call: with last name "Lastname",
            // first name "First", middle name "Mid" and job "Job", a "Comment" entry becomes
            // "LastnameF.M. (Job) – Comment".
            foreach (IChangedValue value in values)
            {
                ChangesDetector.ChangedValue changedValue = (ChangesDetector.ChangedValue)value;
                changedValue.ValueName = $"{oldPmo.UserLastName}{oldPmo.UserFirstName?[0]}.{oldPmo.UserMiddleName?[0]}. ({oldPmo.WorkplaceJobTitle}) – {value.ValueName}";
            }

            // The second pass records the same entries against the list the old record belongs to,
            // or 0 when there is none, marked as an employee update.
            await AddChanges(oldPmo.ListId ?? 0, values, LpChangeType.Update | LpChangeType.Employee, providerType, authorUid);
        }
    }
}
