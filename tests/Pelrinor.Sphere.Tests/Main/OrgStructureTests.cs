/*
 * Covers the security and structure services: roles with substitutions, domains and their tree,
 * rights masks, the org structure with 1C user actions, and departments. Rows for which no service
 * call exists are written through the context by Save; everything else goes through the service
 * helpers. SubstitutedPair is the shared setup of two users, a substitution in force today and one
 * role each, and the role and domain tests build on it. The last test checks that empty
 * identifiers, a role with children, a repeated role and malformed 1C messages are refused.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Departments.Repository;
using Pelrinor.Sphere.Api.Main.Services.Domains;
using Pelrinor.Sphere.Api.Main.Services.OrgStructure;
using Pelrinor.Sphere.Api.Main.Services.Rights;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Xunit;
using AppDomain = Pelrinor.Sphere.Api.Data.Models.AppDomain;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Roles, domains, rights, departments and the org structure through the services the Main API's
/// container builds, one request scope a call.
/// </summary>
public class OrgStructureTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public OrgStructureTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// One helper per service, each running a single call through the factory's InScope.
    /// </summary>
    private Task<T> Roles<T>(Func<RolesService, Task<T>> call) => _factory.InScope(call);
    private Task<T> Domains<T>(Func<DomainsService, Task<T>> call) => _factory.InScope(call);
    private Task<T> Rights<T>(Func<RightsService, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Adds rows of any entity types in one SaveChanges and returns the number of rows written; EF
    /// Core sets generated keys on the passed objects, which is why tests can read parent.Id or
    /// root.Id afterwards.
    /// </summary>
    private Task<int> Save(params object[] rows) =>
        _factory.InScope<sphereContext, int>(db => { db.AddRange(rows); return db.SaveChangesAsync(); });

    /// <summary>
    /// User "main" and user "sub", who substitutes main now, each with a role of his own.
    /// </summary>
    private async Task<(Guid main, Guid sub, SecRole mainRole, SecRole subRole)> SubstitutedPair()
    {
        var (main, sub) = (new SecUser { Uid = Guid.NewGuid() }, new SecUser { Uid = Guid.NewGuid() });
        await Save(main, sub);
        // The substitution runs from yesterday to tomorrow, so it is in force whenever the test
        // runs.
        Assert.NotNull(await _factory.InScope<SubstitutionsService, SecUserSub>(s => s.AddSubstitution(
            new SecUserSub { MainUid = main.Uid, SubUid = sub.Uid, DateBegin = DateTime.Today.AddDays(-1), DateEnd = DateTime.Today.AddDays(1) })));

        var roles = new List<SecRole>();
        foreach (var user in new[] { main.Uid, sub.Uid })
        {
            // Both roles carry the same Alias so that the role test can check it also comes back
            // for a role gained through substitution.
            var role = await Roles(s => s.AddRole(new SecRole { Uid = Guid.NewGuid(), Name = $"Role {Guid.NewGuid()}", Alias = "alias" }));
            Assert.True(await Roles(s => s.AddUserToRole(role.Uid, user)));
            roles.Add(role);
        }
        // roles[0] belongs to main and roles[1] to sub, following the loop order.
        return (main.Uid, sub.Uid, roles[0], roles[1]);
    }

    [Fact]
    public async Task A_user_has_his_roles_and_those_of_whom_he_substitutes()
    {
        var (main, sub, mainRole, subRole) = await SubstitutedPair();

        // sub gets his own role and main's through the substitution; main, who substitutes nobody,
        // gets only his own.
        var subRoles = await Roles(s => s.GetRolesForUser(sub));
        Assert.Equal(new[] { mainRole.Uid, subRole.Uid }.Order(), subRoles.Select(x => x.Uid).Order());
        Assert.All(subRoles, x => Assert.Equal("alias", x.Alias));
        Assert.Equal(mainRole.Uid, Assert.Single(await Roles(s => s.GetRolesForUser(main))).Uid);
    }

    [Fact]
    public async Task A_user_sees_the_domains_of_his_roles_and_with_a_substitution_those_of_whom_he_substitutes()
    {
        var (_, sub, mainRole, subRole) = await SubstitutedPair();
        var own = await Domains(s => s.AddDomain(new AppDomain { Uid = Guid.NewGuid(), Name = $"Own {Guid.NewGuid()}" }));
        var substituted = await Domains(s => s.AddDomain(new AppDomain { Uid = Guid.NewGuid(), Name = $"Substituted {Guid.NewGuid()}" }));
        Assert.True(await Roles(s => s.AddDomainToRole(subRole.Uid, own.Uid)));
        Assert.True(await Roles(s => s.AddDomainToRole(mainRole.Uid, substituted.Uid)));

        // Without a substitution type, only domains of sub's own roles come back; with Documents
        // or All, the domain of main's role is added.
        Assert.Equal(own.Uid, Assert.Single(await Domains(s => s.GetDomainsForUser(sub))).Uid);
        var withSubs = await Domains(s => s.GetDomainsForUser(sub, SubstitutionTypes.Documents));
        Assert.Equal(new[] { own.Uid, substituted.Uid }.Order(), withSubs.Select(x => x.Uid).Order());
        Assert.Equal(new[] { own.Uid, substituted.Uid }.Order(), (await Domains(s => s.GetDomainsUidsForUser(sub, SubstitutionTypes.All))).Order());
        Assert.Equal(substituted.Uid, Assert.Single(await Domains(s => s.GetDomainsForRole(mainRole.Uid))).Uid);

        // A domain moved under another is its child in the tree.
        Assert.True(await Domains(s => s.MoveDomainToCat(substituted.Id, own.Id)));
        // Tree nodes carry the domain Id as Key and its name as Label; the moved domain is the
        // only child under own's node.
        var node = Assert.Single(await Domains(s => s.GetAllDomainsTree()), x => x.Key == own.Id);
        Assert.Equal(substituted.Name, Assert.Single(node.Children).Label);
    }

    [Fact]
    public async Task Rights_of_a_role_are_stored_as_a_mask_and_a_denial_of_another_role_takes_a_right_away()
    {
        // The parent category is saved first so that its generated Id can serve as the child's
        // CatId.
        var parent = new SecRightCat { Name = $"Rights {Guid.NewGuid()}" };
        await Save(parent);
        var cat = new SecRightCat { Name = $"Child rights {Guid.NewGuid()}", CatId = parent.Id };
        var user = new SecUser { Uid = Guid.NewGuid() };
        var (grant, deny) = (Guid.NewGuid(), Guid.NewGuid());
        // The user is tied to both role Guids through SecUserRole rows alone; no SecRole rows are
        // written for them.
        await Save(cat, user, new SecUserRole { UserUid = user.Uid, RoleUid = grant }, new SecUserRole { UserUid = user.Uid, RoleUid = deny });

        // Rules maps bit positions to flags: bits 0 and 2 give 1 + 4 = 5 as the stored mask.
        var saved = await Rights(s => s.UpdateRightsForRole(new SecRoleRightCat { RoleUid = grant, CatId = cat.Id, Rules = new() { ["0"] = true, ["2"] = true } }));
        Assert.Equal(5L, saved.Mask.Value);
        Assert.Equal(5L, Assert.Single(await Rights(s => s.GetRolePermissions(grant))).Mask.Value);
        // While only the granting role has rules on the category, bit 2 checks true.
        Assert.True(await Rights(s => s.CheckRights(user.Uid, cat.Id, 2)));

        // A deny rule for bit 2 from the user's other role clears that bit from the combined mask:
        // 5 without bit 2 is 1, so bit 0 stays granted.
        await Rights(s => s.UpdateRightsForRole(new SecRoleRightCat { RoleUid = deny, CatId = cat.Id, IsDeny = true, Rules = new() { ["2"] = true } }));
        Assert.Equal(1L, Assert.Single(await Rights(s => s.GetUserPermissions(user.Uid))).Mask.Value);
        Assert.False(await Rights(s => s.CheckRights(user.Uid, cat.Id, 2)));
        Assert.True(await Rights(s => s.CheckRights(user.Uid, cat.Id, 0)));

        // The rights category tree nests the child under its parent, keyed by category Id.
        var node = Assert.Single(await Rights(s => s.GetAllCatRightsTree()), x => x.Key == parent.Id);
        Assert.Equal(cat.Name, Assert.Single(node.Children).Label);
    }

    [Fact]
    public async Task The_org_structure_is_read_and_moves_from_1C_are_stored_as_transfers()
    {
        // Root is saved first so that the child can point to its Id.
        var root = new OrgStructureDepartment { Name = $"Root {Guid.NewGuid()}", Code = "R" };
        await Save(root);
        var child = new OrgStructureDepartment { Name = $"Child {Guid.NewGuid()}", Code = "C", ParentId = root.Id };
        // Of the three actions, two transfer rows result: the first carries new user info ending
        // in the bracketed uid, and the second the move from D1, with the new code and name taken
        // from the target department's domain.
        var action = new OneSAction
        {
            DateAdd = DateTime.Today,
            Action = """
                {"lastName":"Petrov","actions":[
                  {"actionType":0},
                  {"actionType":1,"newInfo":{"lastName":"Petrov","uid":"00000000-0000-0000-0000-000000000001"}},
                  {"actionType":2,"fromEmployment":{"jobTitle":"Engineer","department":{"code":"D1","name":"Old"}},
                   "toEmployment":{"jobTitle":"Lead","department":{"code":"D2","name":"New","domain":{"code":"X","name":"Domain"}}}}]}
                """
        };
        await Save(child, action);

        var structure = await _factory.InScope<OrgStructureService, IEnumerable<OrgStructureDepartment>>(s => s.GetOrgStructure());
        Assert.Equal(root.Id, Assert.Single(structure, x => x.Id == child.Id).ParentId);

        // AddUserAction reads the saved action's JSON and writes its transfers; the filter on
        // oneSActionId then selects only those rows.
        Assert.True(await _factory.InScope<OrgStructureService, bool>(s => s.AddUserAction(action)));
        var args = new LazyLoadArgs
        {
            SortOrder = 1,
            Filters = new() { ["oneSActionId"] = new LazyLoadFilter { ConditionName = "equals", Value = action.Id } }
        };
        var transfers = (await _factory.InScope<OrgStructureService, IEnumerable<InfUserTransfer>>(s => s.GetUserTransferInfo(args, default))).ToArray();
        // The count call takes the same filter and agrees with the two rows.
        Assert.Equal(2, await _factory.InScope<OrgStructureService, int?>(s => s.GetUserTransferInfoCount(args, default)));
        Assert.Equal("Petrov", transfers[0].LastName);
        Assert.EndsWith("(00000000-0000-0000-0000-000000000001)", transfers[0].NewUserInfo);
        Assert.Equal(("X", "Domain", "Lead", "D1", "Old"), (transfers[1].DepartmentCode, transfers[1].Department, transfers[1].JobTitle, transfers[1].PrevDepartmentCode, transfers[1].PrevDepartment));

        // HasChanges is set and saved, then read back on the last row of a new query.
        transfers[1].HasChanges = true;
        Assert.NotNull(await _factory.InScope<OrgStructureService, InfUserTransfer>(s => s.UpdateUserTransferInfo(transfers[1])));
        Assert.True((await _factory.InScope<OrgStructureService, IEnumerable<InfUserTransfer>>(s => s.GetUserTransferInfo(args, default))).Last().HasChanges);
    }

    [Fact]
    public async Task A_user_joins_and_leaves_a_department()
    {
        var user = Guid.NewGuid();
        var department = await _factory.InScope<DepartmentsRepository, DocDepartment>(r => r.AddDepartment(new DocDepartment { Uid = Guid.NewGuid(), Name = $"Office {Guid.NewGuid()}" }, default));
        Assert.True(await _factory.InScope<DepartmentsRepository, bool>(r => r.AddUserToDepartment(department.Uid, user, default)));
        // Adding the same user again is still answered true.
        Assert.True(await _factory.InScope<DepartmentsRepository, bool>(r => r.AddUserToDepartment(department.Uid, user, default)));

        Assert.Equal(department.Uid, Assert.Single(await _factory.InScope<DepartmentsRepository, IEnumerable<DocDepartment>>(r => r.GetDepartments(user, default))).Uid);
        Assert.Contains(await _factory.InScope<DepartmentsRepository, IEnumerable<DocDepartment>>(r => r.GetAllDepartments(default)), x => x.Uid == department.Uid);

        Assert.True(await _factory.InScope<DepartmentsRepository, bool>(r => r.RemoveUserFromDepartment(department.Uid, user, default)));
        // After removal, the user has no departments with domains.
        Assert.Empty(await _factory.InScope<DepartmentsRepository, IEnumerable<DocDepartment>>(r => r.GetDepartmentsWithDomains(user, default)));
        // RemoveDepartment takes the numeric Id, while the membership calls take the Uid.
        Assert.True(await _factory.InScope<DepartmentsRepository, bool>(r => r.RemoveDepartment(department.Id, default)));
        Assert.DoesNotContain(await _factory.InScope<DepartmentsRepository, IEnumerable<DocDepartment>>(r => r.GetAllDepartments(default)), x => x.Uid == department.Uid);
    }

    [Fact]
    public async Task Calls_without_identifiers_a_role_with_children_and_a_bad_1C_message_are_refused()
    {
        // Each lookup by Guid.Empty answers null.
        Assert.Null(await Roles(s => s.GetRolesForUser(Guid.Empty)));
        Assert.Null(await Domains(s => s.GetDomainsForUser(Guid.Empty)));
        Assert.Null(await Rights(s => s.GetRolePermissions(Guid.Empty)));

        var parent = await Roles(s => s.AddRole(new SecRole { Uid = Guid.NewGuid(), Name = $"Parent {Guid.NewGuid()}" }));
        // A role whose CatUid is the parent blocks removing the parent, and adding the parent
        // again with its existing Uid answers null.
        await Roles(s => s.AddRole(new SecRole { Uid = Guid.NewGuid(), Name = $"Child {Guid.NewGuid()}", CatUid = parent.Uid }));
        Assert.False(await Roles(s => s.RemoveRole(parent.Uid)));
        Assert.Null(await Roles(s => s.AddRole(parent)));

        // Unparseable JSON and a message with an empty action list are both answered false.
        Assert.False(await _factory.InScope<OrgStructureService, bool>(s => s.AddUserAction(new OneSAction { Action = "{not json" })));
        Assert.False(await _factory.InScope<OrgStructureService, bool>(s => s.AddUserAction(new OneSAction { Action = """{"actions":[]}""" })));
    }
}
