/*
 * Writes Aspp component data through the database context. AddComponents bulk-inserts component
 * rows and then their material links in batches inside one transaction, while AddComponent links a
 * single component to a document with its unit count. Both methods log a failure and return false
 * instead of throwing.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

public partial class AsppRepository
{
    /// <summary>
    /// Serializer settings that use camel-case names, read names case-insensitively, skip default
    /// values and leave all Unicode characters unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions _auditSerializerOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
    };

    /// <summary>
    /// Stores every component and then all of their materials in one transaction. Returns false on
    /// any failure, in which case nothing is committed. Every component is saved with its own unit.
    /// </summary>
    public async Task<bool> AddComponents(IEnumerable<AsppComponent> components)
    {
        try
        {
            // With await using, an exception before CommitAsync disposes the transaction
            // uncommitted, which rolls back every batch already saved.
            await using var transaction = await _sphereContext.Database.BeginTransactionAsync();

            var allComponents = components
                .Select(x => new AsppComponents { Id = x.Id, Code = x.Code, Name = x.Name, UnitId = x.Unit.Id })
                .ToArray();

            // Batch size for both loops. For example, 4500 rows are saved as 2000, 2000 and 500,
            // and then readed is 0 and the loop ends. Empty input saves nothing, commits and still
            // returns true.
            const int count = 2000;
            var pos = 0;
            while (true)
            {
                var readed = Math.Min(count, allComponents.Length - pos);
                if (readed == 0)
                    break;

                _sphereContext.AsppComponents.AddRange(new ReadOnlySpan<AsppComponents>(allComponents, pos, readed).ToArray());
                await _sphereContext.SaveChangesAsync();
                pos += readed;
                _logger.LogWarning($"Components - {pos}");
            }

            var materials = new List<AsppComponentMaterials>();
            foreach (var component in allComponents)
            {
                // Materials are found by Code in the input, so components that share a code all
                // take the first match's materials. A null UnitCount is stored as 0.
                var values = components.Where(x => x.Code == component.Code).First().Materials.Select(x => new AsppComponentMaterials { ComponentId = component.Id, MaterialId = x.Id, MaterialUnitCount = x.UnitCount.GetValueOrDefault() });
                materials.AddRange(values);
            }

            // Materials are saved only after every component, so each ComponentId refers to a row
            // already written in this transaction.
            pos = 0;
            while (true)
            {
                var readed = Math.Min(count, materials.Count - pos);
                if (readed == 0)
                    break;

                _sphereContext.AsppComponentMaterials.AddRange(materials.GetRange(pos, readed));
                pos += readed;
                await _sphereContext.SaveChangesAsync();
                _logger.LogWarning($"Materials - {pos}");
            }

            await transaction.CommitAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return false;
        }
    }

    public async Task<bool> AddComponent(int docId, AsppComponent component, CancellationToken ct)
    {
        try
        {
            _sphereContext.AsppDocComponents.Add(new AsppDocComponents
            {
                DocId = docId,
                ComponentId = component.Id,
                ComponentUnitCount = component.UnitCount.GetValueOrDefault()
            });

            // Saves at once with the caller's token. Cancellation is caught like any other error,
            // so it also returns false.
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка при добавлении детали {component.Code} для документа {docId}");
            return false;
        }
    }
}
