/*
 * Records one audit entry: object and table, action and comment, save time, and the saving user
 * and computer details.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecAudit
    {
        public Guid? ObjUid { get; set; }
        public string? Name { get; set; }
        public string? TableName { get; set; }
        public string? Act { get; set; }
        public string? Comment { get; set; }
        public DateTime? Datesave { get; set; }
        public Guid? Usersaveuid { get; set; }
        public string? Usersaveinfo { get; set; }
        public string? Compsaveinfo { get; set; }
    }
}
