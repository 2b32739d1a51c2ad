namespace Pelrinor.Sphere.Api.Data.LaborProtection;

/// <summary>
/// Итоги раздела СОУТ
/// </summary>
public class LpSoutTotals
{
    /// <summary>
    /// Всего рабочих мест
    /// </summary>
    public int Workplaces { get; set; }

    /// <summary>
    /// Уникальных сотрудников
    /// </summary>
    public int UniqueEmloyees { get; set; }

    /// <summary>
    /// Женщин с ПБ условиями труда
    /// </summary>
    public int Women { get; set; }

    /// <summary>
    /// Обслужебованы работников
    /// </summary>
    public int Checked { get; set; }

    /// <summary>
    /// Обслужебованы по годам
    /// </summary>
    public IEnumerable<CheckedByYear> CheckedByYear { get; set; }

    /// <summary>
    /// Рабочих мест по классу
    /// </summary>
    public IEnumerable<WorkplacesByClass> WorkplacesByClass { get; set; }

    /// <summary>
    /// Заявлено рабочих мест
    /// </summary>
    public int DeclaredWorkplaces { get; set; }

    /// <summary>
    /// Химический фактор
    /// </summary>
    public int Chemical { get; set; }

    /// <summary>
    /// Биологический фактор
    /// </summary>
    public int Biological { get; set; }

    /// <summary>
    /// Аэрозольный фактор
    /// </summary>
    public int Aerosol { get; set; }

    /// <summary>
    /// Шум
    /// </summary>
    public int Noise { get; set; }

    /// <summary>
    /// Инфразвук
    /// </summary>
    public int Infrosound { get; set; }

    /// <summary>
    /// Ультразвук
    /// </summary>
    public int Ultrasonic { get; set; }

    /// <summary>
    /// Общая вибрация
    /// </summary>
    public int CommonVibration { get; set; }

    /// <summary>
    /// Локальная вибрация
    /// </summary>
    public int LocalVibration { get; set; }

    /// <summary>
    /// Неионизирующие излучения
    /// </summary>
    public int NonIonizingRadiation { get; set; }

    /// <summary>
    /// Ионизирующие излучения
    /// </summary>
    public int IonizingRadiation { get; set; }

    /// <summary>
    /// Микроклимат
    /// </summary>
    public int Microclimate { get; set; }

    /// <summary>
    /// Световая среда
    /// </summary>
    public int LightEnvironment { get; set; }

    /// <summary>
    /// Тяжесть труда
    /// </summary>
    public int SeverityOfLabor { get; set; }

    /// <summary>
    /// Напряжённость труда
    /// </summary>
    public int IntensityOfLabor { get; set; }

    /// <summary>
    /// Повышенная оплата
    /// </summary>
    public int IncreasedWages { get; set; }

    /// <summary>
    /// Дополнительный отпуск
    /// </summary>
    public int ExtraVacation { get; set; }

    /// <summary>
    /// Сокр. раб. день
    /// </summary>
    public int ShortWorkDay { get; set; }

    /// <summary>
    /// Молоко
    /// </summary>
    public int Milk { get; set; }

    /// <summary>
    /// Досрочная пенсия первая
    /// </summary>
    public int PensionFirst { get; set; }

    /// <summary>
    /// Досрочная пенсия вторая
    /// </summary>
    public int PensionSecond { get; set; }

    /// <summary>
    /// Медицинский осмотр
    /// </summary>
    public int MedicalCheckup { get; set; }
}
