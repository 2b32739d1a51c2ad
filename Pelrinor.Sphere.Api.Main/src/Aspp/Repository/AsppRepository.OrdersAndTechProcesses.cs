/*
 * Read-only queries for orders and technological processes, all issued through the shared
 * _sphereContext with AsNoTracking, so the returned objects are detached from change tracking.
 * Each method projects entities into fresh model instances holding only the fields it selects,
 * rather than returning tracked entities. Orders are paged and counted through the LazyLoad
 * extensions driven by the same LazyLoadArgs. Every method catches any exception, logs it through
 * _logger and returns null, so callers must treat null as failure.
 */
using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using ao = Pelrinor.Sphere.Api.Data.Aspp.AsppOrder;
using tp = Pelrinor.Sphere.Api.Data.Aspp.AsppTechProcess;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Npgsql;
using Microsoft.Extensions.Caching.Memory;
using System.Threading;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Data;
using Npgsql.Internal.Postgres;
using System.Data.SqlTypes;
using DbType = System.Data.DbType;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Claims;
using Npgsql.EntityFrameworkCore.PostgreSQL.Diagnostics.Internal;
namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

public partial class AsppRepository
{
    public async Task<IEnumerable<AsppOrder>?> GetOrders(LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            // Only Id and Number are selected; LazyLoadAsync then applies the paging and any
            // filtering carried in args to this projection, so other order fields come back unset.
            return await _sphereContext.AsppOrders.AsNoTracking()
                .Select(x => new AsppOrder { Id = x.Id, Number = x.Number })
                .LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка заказов");
            return null;
        }
    }

    /// <summary>
    /// Returns the count matching args, or null if the query throws.
    /// </summary>
    public async Task<int?> GetOrdersCount(LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            // The projection is identical to GetOrders, so LazyGetCountAsync evaluates args
            // against the same shape and the count lines up with the pages GetOrders returns.
            return await _sphereContext.AsppOrders.AsNoTracking()
                .Select(x => new AsppOrder { Id = x.Id, Number = x.Number })
                .LazyGetCountAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения кол-ва заказов");
            return null;
        }
    }

    /// <summary>
    /// Loads one process by id with its unit; FirstOrDefaultAsync yields null when no process has
    /// procId, which callers cannot tell apart from the null returned after a logged failure.
    /// </summary>
    public async Task<AsppTechProcess> GetTechProcess(int procId, CancellationToken ct = default)
    {
        try
        {
            // UnitCount is set to null here, and Materials is not assigned, so neither carries
            // data from the database in this result.
            return await _sphereContext.AsppProcesses
                .AsNoTracking()
                .Where(processes => processes.Id == procId)
                .Select(processes => new AsppTechProcess
                {
                    Id = processes.Id,
                    Code = processes.Code,
                    Name = processes.Name,
                    Customizable = processes.Customizable,
                    Unit = new AsppUnit
                    {
                        Id = processes.Unit.Id,
                        Code = processes.Unit.Code,
                        Name = processes.Unit.Name
                    },
                    UnitCount = null
                })
                .FirstOrDefaultAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения техпроцесса {procId}");
            return null;
        }
    }

    /// <summary>
    /// Loads every process linked to document docId, each with its unit and its materials.
    /// </summary>
    public async Task<IEnumerable<AsppTechProcess>> GetTechProcesses(int docId, CancellationToken ct = default)
    {
        try
        {
            // A process qualifies when any of its AsppDocProcesses rows has DocId equal to docId.
            // Each material's UnitCount comes from MaterialUnitCount on the process-material link
            // row, not from the material itself, so the same material can carry different counts
            // under different processes. Expanded starts false on every returned process.
            var processes = await _sphereContext.AsppProcesses
                .AsNoTracking()
                .Where(x => x.AsppDocProcesses.Any(docProcess => docProcess.DocId == docId))
                .Include(processes => processes.Unit)
                .Select(processes => new AsppTechProcess
                {
                    Id = processes.Id,
                    Code = processes.Code,
                    Name = processes.Name,
                    Customizable = processes.Customizable,
                    Unit = new AsppUnit
                    {
                        Id = processes.Unit.Id,
                        Code = processes.Unit.Code,
                        Name = processes.Unit.Name
                    },
                    UnitCount = null,
                    Expanded = false,
                    Materials = processes.AsppProcessMaterials
                        .Select(x => new AsppMaterial
                        {
                            Id = x.Material.Id,
                            Code = x.Material.Code,
                            Name = x.Material.Name,
                            RegulationDoc = x.Material.RegulationDoc,
                            Unit = new AsppUnit
                            {
                                Id = x.Material.Unit.Id,
                                Code = x.Material.Unit.Code,
                                Name = x.Material.Unit.Name
                            },
                            UnitCount = x.MaterialUnitCount
                        })
                })
                .ToArrayAsync(ct);
            // ToArrayAsync runs the query here, so the result is fully loaded before the method
            // returns; an empty array means no process is linked to docId.
            return processes;
        }
        catch (Exception e)
        {
            // The logged id is the document id, not a process id.
            _logger.LogError(e, $"Ошибка получения техпроцесса {docId}");
            return null;
        }
    }
}
