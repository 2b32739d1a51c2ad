/*
 * Models a production plan: an order with its date, code, name and kit count, the components it
 * needs, and the kits built from them, each kit with its own components and completion date.
 * ProdPlanComponentKey is a record, so keys compare by value; its constructor lower-cases node and
 * responsible-manufacturing text, so keys built through it ignore letter case there.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
	#region План производства

	public class ProdPlan
	{
		public string Order { get; set; } = null!;

		public DateTime Date { get; set; }

		public string Code { get; set; } = null!;

		public string Name { get; set; } = null!;

		public int KitCount { get; set; }

		/// <summary>
		/// null! only silences nullability warnings; the collection stays null until it is
		/// assigned.
		/// </summary>
		public IEnumerable<ProdPlanComponent> Components { get; set; } = null!;

		public IEnumerable<ProdPlanKit> Kits { get; set; } = null!;
	}
	public class ProdPlanComponent
    {
		public string Code { get; set; }= null!;

		public string Name { get; set; } = null!;

		public string Node { get; set; } = null!;

		public int ForNodeCount { get; set; }

		public int ForFullCount { get; set; }

		public ProdPlanComponentType TypeId { get; set; }

		public string? RespManufacturing { get; set; }
		public string? ProductionRoute { get; set; }
	}
	public record ProdPlanComponentKey
	{
		public int ProdId { get; private set; }
		public string Applicability { get; private set; }
		public int TypeId { get; private set; }
		public string RespManufacturing { get; set; }

		/// <summary>
		/// Throws if node or respManufacturing is null, since ToLower is called on both; a later
		/// assignment through the public RespManufacturing setter is stored without lower-casing.
		/// </summary>
		public ProdPlanComponentKey(int code, string node, int typeId, string respManufacturing)
		{
			ProdId = code;
			Applicability = node.ToLower();
			TypeId = typeId;
			RespManufacturing = respManufacturing.ToLower();
		}
	}
	public class PlanComponentLog
    {
		public int? Count { get; set; }
		public DateOnly? Date { get; set; }
    }
	public class ProdPlanKit
	{
		public int Number { get; set; }

		public DateTime? DateComplete { get; set; }

		public IEnumerable<ProdPlanComponent> Components { get; set; } = null!;
	}
    #endregion
}
