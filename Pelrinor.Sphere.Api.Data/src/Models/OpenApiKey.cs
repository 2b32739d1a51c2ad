using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models;
/// <summary>
/// Stored API key record. The two user names are not mapped and must be filled in separately.
/// </summary>
public class OpenApiKey
{
    /// <summary>
    /// Ид записи
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// УИД записи
    /// </summary>
    public Guid Uid { get; set; }

    /// <summary>
    /// Человеческое описание ключа
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Значение ключа ключ
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Дата создания записи (Зашли на страницу и свгенерировали что-то)
    /// </summary>
    public DateTime DateCreate { get; set; }

    /// <summary>
    /// УИД Пользователя по кому смотреть инфу
    /// </summary>
    public Guid? CreatorUserUid { get; set; }

    /// <summary>
    /// Имя Пользователя по кому смотреть инфу
    /// </summary>
    [NotMapped]
    public string CreatorUserName { get; set; }

    /// <summary>
    /// Дата создания записи ключа (Сейчас сгенерил)
    /// </summary>
    public DateTime? ApiKeyDateUpdate { get; set; }

    /// <summary>
    /// УИД Пользователя сгенерировавшего ключ
    /// </summary>
    public Guid? GeneratedByUserUid { get; set; }

    /// <summary>
    /// Имя Пользователя сгенерировавшего ключ
    /// </summary>
    [NotMapped]
    public string GeneratedByUserName { get; set; }

    /// <summary>
    /// Роль сгенерированного ключа
    /// </summary>
    public string Role { get; set; }
}
