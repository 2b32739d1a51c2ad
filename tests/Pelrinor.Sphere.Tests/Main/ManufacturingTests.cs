/*
 * Tests ManufacturingService through the real container, one scope a call, for classifier entries
 * and their tags. Each test makes its names, codes or code ids unique, so searches and exact
 * filters on the shared database match only its own records. The entry test adds an entry and
 * finds it by phrase, Uid and exact code, then clears IsSelect and shows that the entry leaves the
 * active search and the flagged lazy list but stays in the unflagged one. The other tests check
 * that a tag is unique per code, and they check the refusals.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Manufacturing;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Classifier codes (OKPD) and their nomenclature through ManufacturingService as the Main API's
/// container builds it, one request scope a call.
/// </summary>
public class ManufacturingTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public ManufacturingTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    private Task<T> Service<T>(Func<ManufacturingService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task An_okpd_is_added_found_by_phrase_and_uid_listed_updated_and_deleted()
    {
        var suffix = Guid.NewGuid().ToString("N");
        // An Id of 77 is sent but not kept: the checks below show that the stored entry gets a
        // different id and a non-empty Uid.
        var okpd = await Service(s => s.AddOkpd(new ManOkpd
        {
            Id = 77, Name = $"Трубы стальные {suffix}", Code = $"24.20.{suffix}", IsSelect = true
        }));
        Assert.NotEqual(77, okpd.Id);
        Assert.NotEqual(Guid.Empty, okpd.Uid.Value);

        Assert.Contains(await Service(s => s.FindActiveOkpd($"Трубы стальные {suffix}")), x => x.Id == okpd.Id);
        Assert.Equal(okpd.Name, (await Service(s => s.GetOkpdByUid(okpd.Uid.Value))).Name);
        Assert.Contains(await Service(s => s.GetAllOkpd(true)), x => x.Id == okpd.Id);
        // Filters the lazy list by an exact match on the code, which the Guid suffix makes unique,
        // so Assert.Single proves that there is one match.
        var byCode = new LazyLoadArgs { Filters = new() { ["code"] = new LazyLoadFilter { ConditionName = "equals", Value = okpd.Code } } };
        Assert.Equal(okpd.Id, Assert.Single(await Service(s => s.GetAllOkpdLazy(true, byCode))).Id);

        okpd.IsSelect = false;
        await Service(s => s.UpdateOkpd(okpd));
        Assert.DoesNotContain(await Service(s => s.FindActiveOkpd($"Трубы стальные {suffix}")), x => x.Id == okpd.Id);
        Assert.Empty(await Service(s => s.GetAllOkpdLazy(true, byCode)));
        Assert.Single(await Service(s => s.GetAllOkpdLazy(false, byCode)));

        Assert.True(await Service(s => s.DeleteOkpd(okpd.Id)));
        Assert.Null(await Service(s => s.GetOkpdByUid(okpd.Uid.Value)));
    }

    [Fact]
    public async Task A_nomenclature_tag_is_added_once_under_its_code_updated_and_deleted()
    {
        // A random code id in a high range keeps this test's tags apart from others; adding the
        // same name under that code a second time returns null.
        var codeId = Random.Shared.Next(1_000_000, int.MaxValue);
        var name = $"Tag {Guid.NewGuid():N}";
        var tag = await Service(s => s.AddOkpdTag(new ManOkpdTag { CodeId = codeId, Name = name }));
        Assert.Null(await Service(s => s.AddOkpdTag(new ManOkpdTag { CodeId = codeId, Name = name })));

        tag.Comment = "changed";
        await Service(s => s.UpdateOkpdTag(tag));
        Assert.Equal("changed", Assert.Single(await Service(s => s.GetOkpdTags(codeId))).Comment);

        Assert.True(await Service(s => s.DeleteOkpdTag(tag.Id)));
        Assert.Empty(await Service(s => s.GetOkpdTags(codeId)));
    }

    [Fact]
    public async Task Empty_phrases_missing_and_never_stored_records_are_refused()
    {
        Assert.Null(await Service(s => s.FindActiveOkpd("")));
        Assert.Null(await Service(s => s.AddOkpd(null)));
        // Records that were never stored and carry no id are refused by the update methods, which
        // return null.
        Assert.Null(await Service(s => s.UpdateOkpd(new ManOkpd { Name = "new" })));
        Assert.Null(await Service(s => s.AddOkpdTag(null)));
        Assert.Null(await Service(s => s.UpdateOkpdTag(new ManOkpdTag { Name = "new" })));
    }
}
