using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CdaSignatureInfo
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Уникальный идентификатор
        /// </summary>
        public Guid Uid { get; set; }
        /// <summary>
        /// Идентификатор файла, к которому относится подпись
        /// </summary>
        public Guid DocFileUid { get; set; }
        /// <summary>
        /// Дата подписания
        /// </summary>
        public DateTime? SignDate { get; set; }
        /// <summary>
        /// Цель подписи
        /// </summary>
        public string SignatureUsageType { get; set; }
        /// <summary>
        /// Комментарий к подписи
        /// </summary>
        public string SignatureComment { get; set; }
        /// <summary>
        /// Исходные данные для подписания
        /// </summary>
        public string SignatureSourceInfo { get; set; }
        /// <summary>
        /// Страна  из сертификата
        /// </summary>
        public string CertificatesCountryName { get; set; }
        /// <summary>
        /// Регион  из сертификата
        /// </summary>
        public string CertificatesState { get; set; }
        /// <summary>
        /// Улица из сертификата
        /// </summary>
        public string CertificatesStreet { get; set; }
        /// <summary>
        /// Город из сертификата
        /// </summary>
        public string CertificatesLocality { get; set; }
        /// <summary>
        /// Организация из сертификата
        /// </summary>
        public string CertificatesOrganizationName { get; set; }
        /// <summary>
        /// Подразделение организации из сертификата
        /// </summary>
        public string CertificatesOrganizationUnitName { get; set; }
        /// <summary>
        /// ФИО  из сертификата
        /// </summary>
        public string CertificatesCommonName { get; set; }
        /// <summary>
        /// Email из сертификата
        /// </summary>
        public string CertificatesEmail { get; set; }
        /// <summary>
        /// ИНН из сертификата
        /// </summary>
        public string CertificatesInn { get; set; }
        /// <summary>
        /// ОГРН из сертификата
        /// </summary>
        public string CertificatesOgrn { get; set; }
        /// <summary>
        /// СНИЛС из сертификата
        /// </summary>
        public string CertificatesSnils { get; set; }
        /// <summary>
        /// Фамилия из сертификата
        /// </summary>
        public string CertificatesOwnerLastName { get; set; }
        /// <summary>
        /// Имя из сертификата
        /// </summary>
        public string CertificatesOwnerFirstName { get; set; }
        /// <summary>
        /// Дата выпуска сертификата
        /// </summary>
        public DateTime? CertificatesNotBefore { get; set; }
        /// <summary>
        /// Дата окончания сертификата
        /// </summary>
        public DateTime? CertificatesNotAfter { get; set; }
        /// <summary>
        /// Серийный номер  сертификата
        /// </summary>
        public string CertificatesSerialNumber { get; set; }
        /// <summary>
        /// Отпечаток  сертификата
        /// </summary>
        public string CertificatesThumbprint { get; set; }
        /// <summary>
        /// Версия сертификата
        /// </summary>
        public string CertificatesVersion { get; set; }
        /// <summary>
        /// Алгоритм подписи
        /// </summary>
        public string CertificatesAlgorithm { get; set; }
        /// <summary>
        /// Размер ключа сертификата
        /// </summary>
        public string CertificatesKeySize { get; set; }
        /// <summary>
        /// Размер шифрования сертификата
        /// </summary>
        public string CertificatesDataSize { get; set; }
    }
}
