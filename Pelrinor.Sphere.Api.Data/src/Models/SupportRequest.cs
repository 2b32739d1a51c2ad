namespace Pelrinor.Sphere.Api.Data.Models
{
    // Таблица открытых Запросов на заявку
    public class SupportRequest
    {
        /// <summary>
        /// Each request always has an initiator and a status; the responsible may be left null
        /// until assigned.
        /// </summary>
        public int Id { get; set; }
        // Тема Запроса
        public string Topic { get; set; } = null!;
        // Тип Запроса
        public int TypeId { get; set; }
        // Статус Запроса
        public int StatusId { get; set; }
        // Инициатор Запроса
        public Guid InitiatorUid { get; set; }
        // Ответственный за Запрос
        public Guid? ResponsibleUid { get; set; }
        // Дата создания Запроса
        public DateTimeOffset DateAdd { get; set; }
        // Коментарий Запроса
        public string? Comment { get; set; }
    }
}
