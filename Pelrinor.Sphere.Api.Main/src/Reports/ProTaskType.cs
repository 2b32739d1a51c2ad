namespace Pelrinor.Sphere.Api.Main.Services.Reports;

/// <summary>
/// Типы задач (ProTask.TypeId), что считает отчет о дисциплине, в нумерации TaskTypeEnum
/// </summary>
public enum ProTaskType
{
    Task = 1,
    UrgentTask = 8,
    VerbalOrder = 32
}

/// <summary>
/// Статус задачи (ProTask.StatusId) сверх TaskStatusEnum: оперативная задача в отчет не входит
/// </summary>
public enum ProTaskStatus
{
    Operational = 8
}
