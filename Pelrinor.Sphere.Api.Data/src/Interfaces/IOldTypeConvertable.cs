namespace Pelrinor.Sphere.Api.Data.Interfaces
{
    /// <summary>
    /// Объект, который конвертируется в олдовый тип
    /// </summary>
    public interface IOldTypeConvertable<TOld>
    {
        TOld ToOldType();
    }
}
