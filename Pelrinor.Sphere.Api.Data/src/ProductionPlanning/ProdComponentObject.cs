/*
 * Carries one production component row: its code, main product, order, name, manufacturing route
 * and responsibility, plus nullable planning counts (UO values, yearly plan and need, preset,
 * corrections, remainder) and an optional completion date.
 */
namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class ProdComponentObject
{
    public int Id { get; set; }
    public string Code { get; set; }
    public string MainProductCode { get; set; }
    public string OrderNumber { get; set; }
    public string Name { get; set; }
    public string ManufacturingRoute { get; set; }
    /// <summary>
    /// Nullable counts let null mark a missing value, distinct from zero.
    /// </summary>
    public int? Usefull { get; set; }
    public int? Complects { get; set; }
    public string ResponsibleManufacturing { get; set; }
    public string Ckc { get; set; }

    public string ParentName { get; set; }
    /// <summary>
    /// A plain bool, unlike the nullable counts around it, so it defaults to false.
    /// </summary>
    public bool SelectedUO { get; set; }

    public int? ReallyUO { get; set; } // По факту : Основной процент : 
    public int? CalculatedUO { get; set; } // Расчетный :
    public int? ResultUO { get; set; } // Результат :

    public int? YearPlan { get; set; } // На год :
    public int? YearNeedest { get; set; } // Потребность :
    public int? Preset { get; set; } // Запланированное

    public int? Corr { get; set; }
    public int? ChangeBack { get; set; }
    public int? LeftComplete { get; set; } // Осталось сделать :
    public DateOnly? DateComplete { get; set; }
}
