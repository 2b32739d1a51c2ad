namespace Pelrinor.Sphere.Api.Data.LaborProtection.OneS
{
    /// <summary>
    /// Виды событий пользователя из 1С
    /// </summary>
    public enum UsersActionTypes
    {
        EditInfo,
        AddWork
    }

    /// <summary>
    /// Виды событий подразделения из 1С
    /// </summary>
    public enum DepartmentActionTypes
    {
    }

    /// <summary>
    /// Виды событий связи подразделения с доменом из 1С
    /// </summary>
    public enum DepDomainActionTypes
    {
    }
}
