/*
 * Reads one order's documents from the AsppDocs set, either as a page-style list or as a count,
 * both shaped by the same LazyLoadArgs. Both methods query without change tracking, project each
 * row into an AsppDocument holding only a few columns, and hand the query to a lazy-load extension
 * that applies the args. Any failure is logged and turned into a null result instead of an
 * exception.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository
{
    public partial class AsppRepository
    {
        /// <summary>
        /// Returns documents whose OrderId equals orderId, each carrying its Id, Number, DateCreate
        /// and a reduced Order with just its Id and Number.
        /// </summary>
        public async Task<IEnumerable<AsppDocument>> GetAsppDocumentsAsync(int orderId, Data.Extensions.LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                // The projection runs inside the query, so only the selected columns and the
                // order's Id and Number are read.
                return await this._sphereContext.AsppDocs
                    .AsNoTracking()
                    .Where(document => document.OrderId == orderId)
                    .Select(document => new Data.Aspp.AsppDocument
                    {
                        Id = document.Id,
                        Number = document.Number,
                        DateCreate = document.DateCreate,
                        Order = new AsppOrder
                        {
                            Id = document.Order.Id,
                            Number = document.Order.Number
                        }
                    }).LazyLoadAsync(args, ct);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка получения списка документов");
                // Every exception, cancellation included, ends here, so callers must treat null as
                // failure rather than as an empty list.
                return null;
            }

        }

        /// <summary>
        /// Counts the same order's documents after the args are applied, projecting the same fields
        /// as the list except Order.
        /// </summary>
        public async Task<int?> GetAsppDocumentsCountAsync(int orderId, Data.Extensions.LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                return await this._sphereContext.AsppDocs
                    .AsNoTracking()
                    .Where(document => document.OrderId == orderId)
                    .Select(document => new AsppDocument
                    {
                        Id = document.Id,
                        Number = document.Number,
                        DateCreate = document.DateCreate
                    }).LazyGetCountAsync(args, ct);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка получения кол-ва документов");
                // A null count means the query failed or was cancelled, not that there are zero
                // documents.
                return null;
            }
        }

    }
}
