/*
 * Workplace card with a number, declaration date, class of conditions, one Has flag per hazard
 * type and flags such as increased wages, extra vacation and pensions, linked to a current and a
 * previous LpWorkplace.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpSout
{
    public int Id { get; set; }

    /// <summary>
    /// VerificationDate is an int?, not a date type, so it is stored as a number.
    /// </summary>
    public int? VerificationDate { get; set; }

    public string CardNumber { get; set; } = null!;

    public DateOnly? DeclarationDate { get; set; }

    /// <summary>
    /// ClassOfConditions is a double, so fractional values fit.
    /// </summary>
    public double? ClassOfConditions { get; set; }

    public bool HasChemical { get; set; }

    public bool HasBiological { get; set; }

    public bool HasAerosol { get; set; }

    public bool HasNoise { get; set; }

    public bool HasInfrosound { get; set; }

    public bool HasUltrasonic { get; set; }

    public bool HasCommonVibration { get; set; }

    public bool HasLocalVibration { get; set; }

    public bool HasNonIonizingRadiation { get; set; }

    public bool HasIonizingRadiation { get; set; }

    public bool HasMicroclimate { get; set; }

    public bool HasLightEnvironment { get; set; }

    public bool HasSeverityOfLabor { get; set; }

    public bool HasIntensityOfLabor { get; set; }
    
    public bool HasIncreasedWages { get; set; }

    public bool HasExtraVacation { get; set; }

    public bool HasShortWorkDay { get; set; }

    public bool HasMilk { get; set; }

    public bool HasPensionFirst { get; set; }

    public bool HasPensionSecond { get; set; }

    public bool HasMedicalCheckup { get; set; }

    public int WorkplaceId { get; set; }

    /// <summary>
    /// HasChanges and PrevWorkplaceId are separate values; nothing here sets one from the other.
    /// </summary>
    public bool HasChanges { get; set; }
    public int? PrevWorkplaceId { get; set; }
    /// <summary>
    /// ProfRiskMap is a single string with no format defined here.
    /// </summary>
    public string? ProfRiskMap { get; set; }

    /// <summary>
    /// Two references point at LpWorkplace, one for the previous and one for the current workplace.
    /// </summary>
    public virtual LpWorkplace PrevWorkplace { get; set; } = null!;

    public virtual LpWorkplace Workplace { get; set; } = null!;
}
