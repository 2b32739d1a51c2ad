/*
 * Tests of the labor protection API in which each test first builds its own staff. An org branch
 * and a SecUser are written straight to the database, then a department and two hires are fed as
 * 1C actions to OneSActionsService. Sync serializes each action, queues it and polls its stored
 * OneSAction row until the row is closed or carries an error comment. The tests then call HTTP
 * endpoints with a client signed in as the new user and check the results in the responses and
 * through Db queries on views. Guid-based names, codes and addresses keep each test's rows apart
 * in the database the class shares.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.OneS;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Labor protection over HTTP (api/LaborProtection/v2), signed in as a user the test makes, on a
/// department and its employees that 1C actions bring in through the OneS services; the Main API's
/// converting server is the stand-in of <see cref="DocTemplatesFixture"/>.
/// </summary>
public class LaborProtectionTests : IClassFixture<DocTemplatesFixture>
{
    private const string Api = "/api/LaborProtection/v2";
    private readonly MainApiFactory _factory;

    public LaborProtectionTests(DocTemplatesFixture fixture)
    {
        // The fixture's Main API, which every test of the class shares together with its database.
        _factory = fixture.Main;
    }

    /// <summary>
    /// What DepartmentWithTwoEmployees returns; Employees are ordered by last name.
    /// </summary>
    private record Staff(SecUser User, HttpClient Client, LpOrgBranch Branch, LpDepartment Department, LpUser[] Employees);

    /// <summary>
    /// Runs a query or a save with a sphereContext through the factory's InScope, outside any HTTP
    /// request.
    /// </summary>
    private Task<T> Db<T>(Func<sphereContext, Task<T>> call) => _factory.InScope(call);

    /// <summary>
    /// Hands a 1C action to OneSActionsService and waits until the queue has handled it: closed, or
    /// commented with the error.
    /// </summary>
    private async Task<OneSAction> Sync(ActionObjTypes type, object action)
    {
        // The serialized string is both what gets queued and the key for finding the stored row,
        // so it must differ on each call. The fresh Uid in every action built here makes it so.
        var json = JsonSerializer.Serialize(action);
        // AddActions must have stored the row by the time it returns true, because the first
        // FirstAsync below throws if no row matches.
        Assert.True(await _factory.InScope<OneSActionsService, bool>(s => s.AddActions(type, new[] { json })));
        // Up to 100 polls spaced 100 ms apart, so roughly 10 seconds pass before the
        // TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            var stored = await Db(db => db.OneSAction.AsNoTracking().FirstAsync(x => x.Action == json));
            // A handled action is either closed (IsChecked) or left open with a comment. Either
            // case ends the wait, and each caller asserts the one it expects.
            if (stored.IsChecked || stored.Comment != null)
                return stored;
            await Task.Delay(100);
        }
        throw new TimeoutException("1C action not handled");
    }

    /// <summary>
    /// Builds a hire as a single AddWork change. PersonnelNumber repeats the last name, and Address
    /// must match an org branch's address for the employee to be placed at that branch.
    /// </summary>
    private static UserAction Hire(string lastName, DepartmentInfo department, string address) => new()
    {
        Uid = Guid.NewGuid(), LastName = lastName, FirstName = "Иван", MiddleName = "Петрович", IsMale = true,
        DateOfBirth = new DateTimeOffset(1980, 5, 17, 12, 0, 0, TimeSpan.Zero),
        Actions = new List<UserChange>
        {
            new()
            {
                ActionType = UsersActionTypes.AddWork,
                ToEmployment = new UserEmployment
                {
                    Department = department, JobTitle = "Слесарь", PersonnelNumber = lastName, Address = address,
                    EmploymentDate = DateTimeOffset.Now.Date
                }
            }
        }
    };

    /// <summary>
    /// An org branch, a department that a 1C action adds, two employees that 1C actions hire there
    /// (1C sends no sex for the second), and a signed-in user.
    /// </summary>
    private async Task<Staff> DepartmentWithTwoEmployees()
    {
        // 32 hex characters: the whole string keeps names and the login unique, and Code takes the
        // first 8.
        var id = Guid.NewGuid().ToString("N");
        var branch = new LpOrgBranch { Name = "Площадка " + id, Address = "Адрес " + id };
        var user = new SecUser { Uid = Guid.NewGuid(), Login = "lp-" + id, Displaytxt = "Охрана Труда" };
        // The branch and the user are saved directly; only the department and the hires come
        // through 1C actions.
        await Db(db => { db.AddRange(branch, user); return db.SaveChangesAsync(); });

        var department = new DepartmentAction
        {
            Uid = Guid.NewGuid(), Code = id[..8], Name = "Цех " + id,
            Actions = new List<DepartmentChange> { new() { ActionType = DepartmentActionTypes.Add, ActionDate = DateTimeOffset.Now } }
        };
        // The department must be handled before the hires, because a hire into a missing
        // department stays open with an error, as the unknown-department test shows.
        Assert.True((await Sync(ActionObjTypes.Department, department)).IsChecked);
        var hires = new[] { Hire("Иванов-" + id, department, branch.Address), Hire("Петров-" + id, department, branch.Address) };
        // The second hire covers a missing sex and a birth date at midnight +03:00.
        hires[1].IsMale = null;
        hires[1].DateOfBirth = new DateTimeOffset(1981, 3, 1, 0, 0, 0, TimeSpan.FromHours(3));
        foreach (var hire in hires)
            Assert.True((await Sync(ActionObjTypes.User, hire)).IsChecked);

        // SingleAsync fails unless the department action created exactly one LpDepartment with
        // this 1C Uid.
        var lpDepartment = await Db(db => db.LpDepartment.AsNoTracking().SingleAsync(x => x.OneSUid == department.Uid));
        var uids = hires.Select(x => x.Uid).ToArray();
        // Ordered by last name, so the Иванов hire is Employees[0] and the Петров hire, with no
        // sex, is Employees[1].
        var employees = await Db(db => db.LpUser.AsNoTracking().Where(x => uids.Contains(x.OneSUid)).OrderBy(x => x.LastName).ToArrayAsync());
        return new Staff(user, SphereSignIn.CreateClient(_factory, user.Login), branch, lpDepartment, employees);
    }

    /// <summary>
    /// Asserts exactly 200 rather than any success status. A null body sends no content, which GET
    /// calls rely on.
    /// </summary>
    private static async Task<T> Send<T>(HttpClient client, HttpMethod method, string action, object body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, $"{Api}/{action}")
        {
            Content = body == null ? null : JsonContent.Create(body)
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    private static Task<T> Get<T>(HttpClient client, string action) => Send<T>(client, HttpMethod.Get, action);

    private static Task<T> Post<T>(HttpClient client, string action, object body) => Send<T>(client, HttpMethod.Post, action, body);

    /// <summary>
    /// Builds {"filters":{field:{"matchMode":"equals","value":value}}}; the anonymous type's member
    /// name becomes the "value" key.
    /// </summary>
    private static object FilterEquals(string field, object value) => new Dictionary<string, object>
    {
        ["filters"] = new Dictionary<string, object> { [field] = new { matchMode = "equals", value } }
    };

    [Fact]
    public async Task A_1c_sync_adds_a_department_and_hires_a_user_with_a_workplace_sout_and_training()
    {
        var staff = await DepartmentWithTwoEmployees();

        var employee = staff.Employees[0];
        Assert.Equal("Иван", employee.FirstName);
        // Noon UTC on 17 May gives 17 May. For the second hire, midnight at +03:00 is 21:00 on 28
        // February in UTC, so expecting 1 March means the date is taken in the offset that was
        // sent.
        Assert.Equal(new DateOnly(1980, 5, 17), employee.DateOfBirth);
        // A date sent at midnight with another offset keeps its day.
        Assert.Equal(new DateOnly(1981, 3, 1), staff.Employees[1].DateOfBirth);
        // Exactly one SOUT row per hired employee, placed at the branch whose address the hire
        // sent and in the synced department.
        var sout = await Db(db => db.LpSoutView.AsNoTracking().SingleAsync(x => x.UserId == employee.Id));
        Assert.Equal(staff.Branch.Id, sout.OrgBranchId);
        Assert.Equal(staff.Department.Id, sout.DepartmentId);
        Assert.Equal("Слесарь", sout.WorkplaceJobTitle);
        // Hiring also creates a training row for the employee.
        Assert.True(await Db(db => db.LpUserEmplTrainingView.AnyAsync(x => x.UserId == employee.Id)));
        // Each hire is logged as a new SOUT of its workplace.
        Assert.Contains(await Db(db => db.LpChangeLogsView.Where(x => x.ObjId == sout.Id && x.ObjTypeId == (int)LpChangeType.Sout).ToArrayAsync()),
            x => x.PropertyName == "Сотрудник" && x.NewValue == employee.Id.ToString());
    }

    [Fact]
    public async Task A_1c_transfer_moves_the_employee_to_the_department_and_the_site_of_its_address()
    {
        // A second staff supplies another department and a branch with a different address to move
        // to.
        var staff = await DepartmentWithTwoEmployees();
        var other = await DepartmentWithTwoEmployees();
        var employee = staff.Employees[0];
        // Rebuilds the 1C department reference from a stored department, because the transfer
        // names departments by 1C Uid, code and name.
        DepartmentInfo Info(LpDepartment d) => new() { Uid = d.OneSUid, Code = d.Code, Name = d.Name };
        // Reusing the employee's OneSUid makes this a change to the existing employee rather than
        // a new hire.
        var transfer = new UserAction
        {
            Uid = employee.OneSUid, LastName = employee.LastName, FirstName = "Иван",
            Actions = new List<UserChange>
            {
                new()
                {
                    ActionType = UsersActionTypes.Transfer,
                    FromEmployment = new UserEmployment { Department = Info(staff.Department), JobTitle = "Слесарь" },
                    ToEmployment = new UserEmployment { Department = Info(other.Department), JobTitle = "Токарь", Address = other.Branch.Address }
                }
            }
        };

        Assert.True((await Sync(ActionObjTypes.User, transfer)).IsChecked);
        // The employee still has exactly one SOUT row, now with the other branch, the other
        // department and the new job title.
        var sout = await Db(db => db.LpSoutView.AsNoTracking().SingleAsync(x => x.UserId == employee.Id));
        Assert.Equal((other.Branch.Id, other.Department.Id, "Токарь"), (sout.OrgBranchId, sout.DepartmentId, sout.WorkplaceJobTitle));
    }

    [Fact]
    public async Task A_1c_hire_into_an_unknown_department_stays_open_with_the_error_as_its_comment()
    {
        var branch = new LpOrgBranch { Name = "Площадка", Address = "Адрес " + Guid.NewGuid() };
        await Db(db => { db.Add(branch); return db.SaveChangesAsync(); });
        // The department Uid is fresh, so no department has it.
        var hire = Hire("Сидоров-" + Guid.NewGuid(), new DepartmentInfo { Uid = Guid.NewGuid(), Code = "00", Name = "Нет такого" }, branch.Address);

        var action = await Sync(ActionObjTypes.User, hire);

        // The action stays open, and the reason is kept as its comment.
        Assert.False(action.IsChecked);
        Assert.Contains("Подразделение не найдено", action.Comment);
    }

    [Fact]
    public async Task A_department_and_its_two_employees_are_read()
    {
        var staff = await DepartmentWithTwoEmployees();

        Assert.Equal(staff.Department.Name, (await Get<LpDepartment>(staff.Client, $"GetDepartmentById?departmentId={staff.Department.Id}")).Name);
        Assert.Equal(staff.Employees[1].LastName, (await Get<LpUser>(staff.Client, $"GetUserById?userId={staff.Employees[1].Id}")).LastName);
        // Filtering the employment view by department returns exactly the two hires, each showing
        // the branch matched by address.
        var views = await Post<LpUserEmploymentView[]>(staff.Client, "GetUsersViewLazy", FilterEquals("departmentId", staff.Department.Id));
        Assert.Equal(staff.Employees.Select(x => x.Id).Order(), views.Select(x => x.Id!.Value).Order());
        Assert.All(views, x => Assert.Equal(staff.Branch.Name, x.OrgBranchName));
    }

    [Fact]
    public async Task A_pmo_list_gets_a_department_and_an_edited_pmo_with_a_factor_then_is_submitted_and_rejected()
    {
        var staff = await DepartmentWithTwoEmployees();
        // The random suffix keeps the factor code unique.
        var factor = await Post<LpPmoFactor>(staff.Client, "AddPmoFactor", new LpPmoFactor { Code = "4.1-" + Guid.NewGuid().ToString("N")[..6], Name = "Шум" });

        // The list starts with no departments, has the signed-in user as author and is given a
        // Uid.
        var list = await Post<LpPmoListView>(staff.Client, "CreateList?name=Список", Array.Empty<LpDepartment>());
        Assert.Equal(staff.User.Uid, list.AuthorUid);
        Assert.NotEqual(Guid.Empty, list.Uid!.Value);
        // False while the list has no department, in contrast with the check after
        // AddDepartmentToList.
        Assert.False(await Get<bool?>(staff.Client, $"IsUserInList?listId={list.Id}"));
        var added = await Send<LpDepartment>(staff.Client, HttpMethod.Put, $"AddDepartmentToList?departmentId={staff.Department.Id}&listId={list.Id}");
        Assert.Equal(staff.Department.Id, added.Id);
        // The department of a list the user made is the user's.
        Assert.True(await Get<bool?>(staff.Client, $"IsUserInList?listId={list.Id}"));
        Assert.True(await Get<bool?>(staff.Client, $"HasPmoForDepartment?departmentId={staff.Department.Id}"));

        // Both employments of the department are rows of the list, without a PMO yet.
        var rows = await Get<LpPmoView[]>(staff.Client, $"GetPmoForList?listId={list.Id}");
        Assert.Equal(2, rows.Length);
        Assert.All(rows, x => Assert.Null(x.Id));

        // The PMO is attached to the list through its employment, as the ListId in the answer
        // shows.
        var pmo = await Post<LpPmoView>(staff.Client, "AddPmo", new LpPmo { EmploymentId = rows[0].EmploymentId!.Value, WorkExp = 3, IsActive = true, Factor = { factor } });
        Assert.Equal(list.Id, pmo.ListId);
        Assert.NotEqual(Guid.Empty, pmo.Uid!.Value);
        Assert.Equal(factor.Code, Assert.Single(pmo.Factor).Code);
        Assert.Single(await Get<LpPmoView[]>(staff.Client, $"GetPmoForList?listId={list.Id}"), x => x.Id == pmo.Id);
        pmo.WorkExp = 5;
        Assert.Equal(5, (await Post<LpPmoView>(staff.Client, "UpdatePmo", pmo)).WorkExp);
        // The WorkExp change from 3 to 5 is logged with both values as strings.
        Assert.Contains(await Get<LpChangeLogsView[]>(staff.Client, $"GetChangeLog?objId={pmo.Id}&objTypeId={(int)LpChangeType.Pmo}"),
            x => x.OldValue == "3" && x.NewValue == "5");

        // Moves the list to ReadyForCheck with a new name; the rename and the later state change
        // both appear in the list's change log.
        var submitted = await Post<LpPmoListView>(staff.Client, "UpdatePmoList",
            new LpPmoList { Id = list.Id!.Value, Name = "Список цеха", StateId = LpPmoListState.ReadyForCheck, AuthorUid = staff.User.Uid });
        Assert.Equal("Список цеха", submitted.Name);

        // RejectLists answers how many lists it rejected: 1 for the one id sent.
        Assert.Equal(1, await Post<int?>(staff.Client, "RejectLists", new[] { list.Id!.Value }));
        Assert.Equal(LpPmoListState.Rejected, (await Get<LpPmoListView>(staff.Client, $"GetList?listId={list.Id}")).StateId);
        var log = await Get<LpChangeLogsView[]>(staff.Client, $"GetChangeLog?objId={list.Id}&objTypeId={(int)LpChangeType.PmoLists}");
        // AuthorName is the Displaytxt that DepartmentWithTwoEmployees gave the user.
        Assert.Contains(log, x => x.PropertyName == "Название" && x.NewValue == "Список цеха" && x.AuthorName == "Охрана Труда");
        Assert.Contains(log, x => x.PropertyName == "Состояние" && x.NewValue == "Доработать");

        // A completed list is kept as a snapshot
        await Post<LpPmoListView>(staff.Client, "UpdatePmoList",
            new LpPmoList { Id = list.Id!.Value, Name = "Список цеха", StateId = LpPmoListState.Completion, AuthorUid = staff.User.Uid });
        // SingleAsync requires exactly one snapshot, with a non-empty Uid, once the list reaches
        // Completion.
        Assert.NotEqual(Guid.Empty, await Db(db => db.LpPmoListSnapshot.Where(x => x.ListId == list.Id).Select(x => x.Uid).SingleAsync()));
    }

    [Fact]
    public async Task A_submitted_list_shows_its_pmos_whose_referrals_are_made_as_pdf_and_several_in_a_zip()
    {
        var staff = await DepartmentWithTwoEmployees();
        var ids = staff.Employees.Select(x => x.Id).ToArray();
        var employments = await Db(db => db.LpUserEmployment.AsNoTracking().Where(x => ids.Contains(x.UserId)).ToArrayAsync());
        var employment = employments.Single(x => x.UserId == staff.Employees[0].Id);
        // SubmitList takes one PMO per employment and answers 2, the number it added.
        Assert.Equal(2, await Post<int?>(staff.Client, "SubmitList?name=Поданный", employments.Select(x => new LpPmo { EmploymentId = x.Id, IsActive = true })));
        // The user is fresh, so the only list it authors is the one just submitted.
        var listId = await Db(db => db.LpPmoList.Where(x => x.AuthorUid == staff.User.Uid).Select(x => x.Id).SingleAsync());
        var rows = await Get<LpPmoView[]>(staff.Client, $"GetPmoForList?listId={listId}");
        // Rows with an Id are PMOs, and their employments are exactly the two that were submitted.
        Assert.Equal(employments.Select(x => x.Id).Order(), rows.Where(x => x.Id != null).Select(x => x.EmploymentId!.Value).Order());

        // All that the filter selects, not only its first page; the second employee has no sex.
        var filter = new Dictionary<string, object>((Dictionary<string, object>)FilterEquals("departmentId", staff.Department.Id)) { ["rows"] = 1 };
        // The filter is copied with rows = 1 added at the top level, yet the zip must still hold
        // both employees' referrals.
        using (var all = new ZipArchive(await (await staff.Client.PostAsJsonAsync($"{Api}/GetPmoReferralsForFilter", filter)).Content.ReadAsStreamAsync()))
            Assert.Equal(2, all.Entries.Count);

        var response = await staff.Client.GetAsync($"{Api}/GetPmoReferral?employmentId={employment.Id}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // A PDF file begins with the %PDF header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await response.Content.ReadAsByteArrayAsync())[..4]);

        // An employment without a PMO gets no referral.
        response = await staff.Client.PostAsJsonAsync($"{Api}/GetPmoReferrals", new[] { employment.Id, -1 });
        // -1 has no PMO, so the zip holds a single entry whose name starts with "1 " followed by
        // the first employee's last name.
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        Assert.StartsWith("1 " + staff.Employees[0].LastName, Assert.Single(zip.Entries).Name);
        // When no id has a PMO the answer is 404, not an empty zip.
        Assert.Equal(HttpStatusCode.NotFound, (await staff.Client.PostAsJsonAsync($"{Api}/GetPmoReferrals", new[] { -1 })).StatusCode);
    }

    [Fact]
    public async Task Sout_of_a_workplace_is_updated_and_totalled_through_a_right_of_the_users_role_that_is_then_removed()
    {
        var staff = await DepartmentWithTwoEmployees();
        // Roles are created through RolesService rather than over HTTP, and this one has no alias.
        var role = await _factory.InScope<RolesService, SecRole>(s => s.AddRole(new SecRole { Uid = Guid.NewGuid(), Name = "СОУТ " + Guid.NewGuid() }));
        Assert.True(await _factory.InScope<RolesService, bool>(s => s.AddUserToRole(role.Uid, staff.User.Uid)));
        // Only a full admin gives, changes or removes rights
        Assert.Equal(HttpStatusCode.Forbidden, (await staff.Client.PostAsJsonAsync($"{Api}/AddSoutRight?roleUid={role.Uid}", new SoutRight { OrgBranch = staff.Branch, CanRead = true })).StatusCode);
        // Here the FullAdmin alias is what grants right management; the name serves only as a
        // unique label.
        var admin = await _factory.InScope<RolesService, SecRole>(s => s.AddRole(new SecRole { Uid = Guid.NewGuid(), Name = "Full " + Guid.NewGuid(), Alias = "FullAdmin" }));
        Assert.True(await _factory.InScope<RolesService, bool>(s => s.AddUserToRole(admin.Uid, staff.User.Uid)));

        // The right lets the role read the staff's branch, and GetSoutRightsForUser then lists
        // exactly that branch.
        var right = await Post<SoutRight>(staff.Client, $"AddSoutRight?roleUid={role.Uid}", new SoutRight { OrgBranch = staff.Branch, CanRead = true });
        Assert.Equal(staff.Branch.Name, right.OrgBranch.Name);
        Assert.Equal(staff.Branch.Id, Assert.Single(await Get<SoutRight[]>(staff.Client, "GetSoutRightsForUser")).OrgBranch.Id);

        // The first employee's workplace, read straight from the view.
        var workplaceId = await Db(db => db.LpSoutView.Where(x => x.UserId == staff.Employees[0].Id).Select(x => x.WorkplaceId).FirstAsync());
        var sout = await Get<LpSoutView>(staff.Client, $"GetSoutForWorkplace?workplaceId={workplaceId}");
        sout.CardNumber = "К-17";
        sout.ClassOfConditions = 3.1;
        sout.HasNoise = true;
        sout.WorkplaceNumber = "17";
        var updated = await Post<LpSoutView>(staff.Client, "UpdateSout", sout);
        Assert.Equal("К-17", updated.CardNumber);
        Assert.Equal("17", updated.WorkplaceNumber);

        // Totals count what the user's rights let it read: the branch's 2 workplaces and 2
        // employees, 1 workplace with noise, and one class entry, 3.1, because only this workplace
        // was given a class.
        var totals = await Post<LpSoutTotals>(staff.Client, "GetSoutTotals", new { });
        Assert.Equal(2, totals.Workplaces);
        Assert.Equal(2, totals.UniqueEmloyees);
        Assert.Equal(1, totals.Noise);
        Assert.Equal(3.1, Assert.Single(totals.WorkplacesByClass).Class);
        // GetSoutCount with an empty filter agrees with the 2 workplaces.
        Assert.Equal(2, await Post<int?>(staff.Client, "GetSoutCount", new { }));

        var log = await Get<LpChangeLogsView[]>(staff.Client, $"GetChangeLog?objId={sout.Id}&objTypeId={(int)LpChangeType.Sout}");
        // Each changed field is logged under its display name, with the editing user as author.
        Assert.Contains(log, x => x.PropertyName == "Номер карты" && x.NewValue == "К-17" && x.AuthorUid == staff.User.Uid);
        Assert.Contains(log, x => x.PropertyName == "Номер рабочего места" && x.NewValue == "17");

        // Removing the right is a DELETE. Afterwards the role has no rights and the totals drop to
        // 0, even though the user stays in the FullAdmin role.
        var removed = await staff.Client.DeleteAsync($"{Api}/RemoveSoutRight?soutRightId={right.Id}");
        Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
        Assert.Empty(await Get<SoutRight[]>(staff.Client, $"GetSoutRightsForRole?roleUid={role.Uid}"));
        Assert.Equal(0, (await Post<LpSoutTotals>(staff.Client, "GetSoutTotals", new { })).Workplaces);
    }

    [Fact]
    public async Task An_employees_training_is_updated_and_logged()
    {
        var staff = await DepartmentWithTwoEmployees();
        // The second employee has exactly one training row, the one created by the hire.
        var training = Assert.Single(await Post<LpUserEmplTrainingView[]>(staff.Client, "GetEmployeeTrainingLazy", FilterEquals("userId", staff.Employees[1].Id)));
        Assert.Equal(1, await Post<int?>(staff.Client, "GetEmployeeTrainingCount", FilterEquals("userId", staff.Employees[1].Id)));

        training.CertificationDate = new DateOnly(2024, 3, 1);
        var updated = await Post<LpUserEmplTrainingView>(staff.Client, "UpdateEmployeeTraining", training);

        Assert.Equal(new DateOnly(2024, 3, 1), updated.CertificationDate);
        var log = await Get<LpChangeLogsView[]>(staff.Client, $"GetChangeLog?objId={training.Id}&objTypeId={(int)LpChangeType.EmployeeTraining}");
        // A field that was empty is logged with a null OldValue, and an edit made through the API
        // is logged as Handmade.
        Assert.Contains(log, x => x.PropertyName == "Дата аттестации" && x.OldValue == null && x.ProviderTypeId == (int)LpChangeProviderTypes.Handmade);
    }

    [Fact]
    public async Task A_login_that_is_no_user_is_refused()
    {
        // Signed in under a login that has no SecUser row.
        var client = SphereSignIn.CreateClient(_factory, "nobody-" + Guid.NewGuid());

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync($"{Api}/GetSoutTotals", new { })).StatusCode);
    }
}
