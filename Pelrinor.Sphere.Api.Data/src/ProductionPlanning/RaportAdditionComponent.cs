/*
 * Describes one component in a RaportAddition: code, name and count, CehSender and CehRecepient,
 * document number, storage room, PLM order code, transit, and the arrival, approval and document
 * dates.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.ProductionPlanning;

public class RaportAdditionComponent
{
    public string Code { get; set; }
    public string Name { get; set; }
    public int Count { get; set; }
    public string CehSender { get; set; }
    public string CehRecepient { get; set; }
    public string DocNum { get; set; }
    public string StorageRoom { get; set; }
    public string PLMOrderCode { get; set; }
    public string Transit { get; set; }
    public DateTime DateArrival { get; set; }
    public DateTime DateApproval { get; set; }
    public DateTime DateDocument { get; set; }
}
