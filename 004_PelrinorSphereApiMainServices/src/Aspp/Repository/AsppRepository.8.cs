using System.Net.Http.Json;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Models.Aspp;
using Pelrinor.Sphere.Api.Main.Models.Aspp.C22;
using Pelrinor.Sphere.Api.Main.Models.Aspp.ProcessChangeStatuses;
using Pelrinor.Sphere.Api.Main.Services.Aspp.Repository.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using ao = Pelrinor.Sphere.Api.Data.Aspp.AsppOrder;
using tp = Pelrinor.Sphere.Api.Data.Aspp.AsppTechProcess;
using Mat = Pelrinor.Sphere.Api.Main.Services.Aspp.Repository.Models.ReportAsppMaterial;
using AsppProcess = Pelrinor.Sphere.Api.Main.Models.Aspp.AsppProcesses.AsppProcess;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Pelrinor.Sphere.Api.Main.Infrastructure;
using Pelrinor.Sphere.Api.Main.Models.Aspp.ShortAsppOrder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Npgsql;
using Pelrinor.Sphere.Api.Main.Services.E2.Repository;
using Pelrinor.Sphere.Api.Data.E2;
using Pelrinor.Sphere.Api.Data.Aspp.Files;
using Pelrinor.Sphere.Api.Main.Services.Encryption.Repository;
using Pelrinor.Sphere.Api.Data.SearchModels;
using Pelrinor.Sphere.Api.Main.Services.CachedRepository;
using Pelrinor.Sphere.Api.Main.Services.Files.Repository;
using Microsoft.Extensions.Caching.Memory;
using Pelrinor.Sphere.Api.Main.Infrastructure.Configuration;
using System.Threading;
using Microsoft.AspNetCore.Mvc.Routing;
using Aspp = Pelrinor.Sphere.Api.Main.Models.Aspp;
using File = Pelrinor.Sphere.Api.Main.Models.Aspp.File;
using File1 = Pelrinor.Sphere.Api.Data.Aspp.Files.File;
using Pelrinor.Sphere.Api.Main.Infrastructure.Auth;
using Pelrinor.Sphere.Api.Main.Services.Aspp.Repository.Models.Routes;
using Pelrinor.Sphere.Api.Main.Infrastructure.ActionMessages;
using ExtDetail = Pelrinor.Sphere.Api.Main.Models.Aspp.ExtensionDetails.ExtDetail;
using Pelrinor.Sphere.Api.Data.ExtensionDetails;
using Pelrinor.Sphere.Api.Main.Infrastructure.Primitives;
using Pelrinor.Sphere.Api.Main.Services.Aspp.Repository.Models.View.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Pelrinor.Sphere.Api.Main.Services.Encryption.Api;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Main.Infrastructure.ActionsQueue;
using System.Data;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Npgsql.Internal.Postgres;
using System.Data.SqlTypes;
using Pelrinor.Sphere.Api.Main.Services.XmlModels;
using DbType = System.Data.DbType;
using struct2.DataComponents;
using struct2;
using struct2.Dto;
using Pelrinor.Sphere.Api.Main.Services.JsonModels;
using Pelrinor.Sphere.Api.Main.Services.Files.Api;
using Pelrinor.Sphere.Api.Main.Services.Files.Api.Security;
using Pelrinor.Sphere.Api.Main.Services.Integration;
using struct2.Versioning;
using Pelrinor.Sphere.Api.Main.Services.Support.Repository;
using Pelrinor.Sphere.Api.Main.Services.Support.Repository.Models;
using Pelrinor.Sphere.Api.Main.Services.BackgroundTasks.Model;
using Pelrinor.Sphere.Api.Data.Aspp.Module.MaterialsOperations;
using Pelrinor.Sphere.Api.Main.Services.Settings;
using System.Data.Common;
using Pelrinor.Sphere.Api.Data.Aspp.Module;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Claims;
using Pelrinor.Sphere.Api.Main.Services.Aspp.Repository.Models.DirectoriesVersions;
using Pelrinor.Sphere.Api.Main.Infrastructure.Auth.PermissionActions;
using Pelrinor.Sphere.Api.Main.Services.Aspp.Repository.Models.Filters;
using Npgsql.EntityFrameworkCore.PostgreSQL.Diagnostics.Internal;
using Pelrinor.Sphere.Api.Data.Aspp.v2;
using Pelrinor.Sphere.Api.Main.Models.Aspp.ExtensionDetails;
using Pelrinor.Sphere.Api.Main.Models.Aspp.D11;
using Pelrinor.Sphere.Api.Main.Services.Sequence;
namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

public partial class AsppRepository
{
    /// <summary>
    /// Each row is projected to only Id and Number before the lazy-load step, so any filter or sort
    /// in args can only use those two fields.
    /// </summary>
    public async Task<IEnumerable<AsppOrder>?> GetOrders(LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            // AsNoTracking is used because the results are read-only projections, so nothing needs
            // to be attached to the context.
            return await _sphereContext.AsppOrders.AsNoTracking()
                .Select(x => new AsppOrder { Id = x.Id, Number = x.Number })
                .LazyLoadAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения списка заказов");
            // Null marks a failure; a successful query with no matching orders returns an empty
            // sequence.
            return null;
        }
    }

    /// <summary>
    /// The projection has to match the one in GetOrders so that the count and the page are computed
    /// over the same shape and filters.
    /// </summary>
    public async Task<int?> GetOrdersCount(LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            return await _sphereContext.AsppOrders.AsNoTracking()
                .Select(x => new AsppOrder { Id = x.Id, Number = x.Number })
                .LazyGetCountAsync(args, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения кол-ва заказов");
            // Null means the count could not be obtained, which is different from zero orders.
            return null;
        }
    }

    public async Task<AsppTechProcess> GetTechProcess(int procId, CancellationToken ct = default)
    {
        try
        {
            // Returns null both when no process has this id and when the query throws, so a null
            // result does not show which of the two happened.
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

    public async Task<IEnumerable<AsppTechProcess>> GetTechProcesses(int docId, CancellationToken ct = default)
    {
        try
        {
            // EF Core ignores Include and ThenInclude once the query ends in a Select projection,
            // so the loaded data comes only from the navigation paths used inside the Select
            // below.
            var processes = await _sphereContext.AsppProcesses
                .AsNoTracking()
                .Where(x => x.DocumentId == docId)
                .Include(x => x.Services)
                .ThenInclude(x => x.MaterialRequirements)
                .ThenInclude(x => x.Material.UnitDimensionState.Unit.UnitDimention)
                .Include(x => x.Services)
                .ThenInclude(x => x.MaterialRequirements)
                .ThenInclude(x => x.Material.UnitDimensionState.UnitState)
                .Include(processes => processes.Unit)
                .Include(x => x.Services)
                .ThenInclude(data => data.Service.Name)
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
                    Materials = processes.Services.SelectMany(x => x.MaterialRequirements)
                        .Select(x => new AsppMaterial(x.Material)
                        {
                            Count = x.Count
                        })
                })
                .ToArrayAsync(ct);
            return processes;
        }
        catch (Exception e)
        {
            // On failure the caller gets null, not an empty sequence, even though the return type
            // is not marked nullable.
            _logger.LogError(e, $"Ошибка получения техпроцесса {docId}");
            return null;
        }
    }
}
