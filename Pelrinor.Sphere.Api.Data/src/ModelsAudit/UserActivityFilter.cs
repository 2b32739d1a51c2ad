using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.ModelsAudit;

/// <summary>
/// Фильтры для событий пользователя
/// </summary>
public class UserActivityFilter
{
    /// <summary>
    /// Id пользователя
    /// </summary>
    public Guid UserUid { get; set; }

    /// <summary>
    /// Текст запроса
    /// </summary>
    public string FindText { get; set; }

    /// <summary>
    /// "сохраненное" значение <see cref="Period"/>
    /// </summary>
    public int PeriodVal { get; set; }
    
    /// <summary>
    /// Дата: период из <see cref="Period"/>
    /// </summary>
    public FilterPeriod Period
    {
        // Period is kept as an int in PeriodVal, and this property casts it back to the enum.
        get => (FilterPeriod)PeriodVal;
        set
        {
            // Setting Period also recomputes PeriodDates; setting PeriodVal directly leaves
            // PeriodDates unchanged.
            PeriodVal = (int)value;
            PeriodDates = new(value);
        }
    }

    /// <summary>
    /// Даты для периода <see cref="Period"/>
    /// </summary>
    public Period PeriodDates { get; set; }
    
    /// <summary>
    /// Точное совпадение
    /// </summary>
    public bool IsExactly { get; set; }
}
