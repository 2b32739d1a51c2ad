namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS
{
    /// <summary>
    /// Виды объектов событий из 1С
    /// </summary>
    public enum ActionObjTypes
    {
        Department,
        DepDomain,
        User
    }

    /// <summary>
    /// Виды событий пользователя из 1С
    /// </summary>
    public enum UsersActionTypes
    {
        EditInfo,
        AddWork,
        Transfer,
        Dismissal
    }

    /// <summary>
    /// Виды событий подразделения из 1С
    /// </summary>
    public enum DepartmentActionTypes
    {
        Add,
        Delete
    }

    /// <summary>
    /// Виды событий связи подразделения с доменом из 1С
    /// </summary>
    public enum DepDomainActionTypes
    {
        Add,
        Delete
    }
}
