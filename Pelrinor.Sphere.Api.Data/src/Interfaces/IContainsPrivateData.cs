namespace Pelrinor.Sphere.Api.Data.Interfaces
{
    /// <summary>
    /// Объект с приватными данными, которые стираются перед отдачей клиенту
    /// </summary>
    public interface IContainsPrivateData
    {
        void ClearPrivateData();
    }
}
