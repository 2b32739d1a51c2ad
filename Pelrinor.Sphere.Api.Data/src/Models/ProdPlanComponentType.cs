namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
/// Тип компонента плана производства (код типа из отчёта)
/// </summary>
public enum ProdPlanComponentType
{
}
