/*
 * Treats two contract nomenclature rows as equal only when both have a non-empty Uid and their Id
 * and Uid both match; the hash code combines the same two fields.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts
{
	internal class NomenclatureByIdAndUidComparer : IEqualityComparer<DocContractNomenclature>
	{
		public bool Equals(DocContractNomenclature x, DocContractNomenclature y)
		{
			if (ReferenceEquals(x, y))
			{
				return true;
			}

			if (x is null && y is null)
			{
				return true;
			}

			if (x is null|| y is null)
			{
				return false;
			}

			// Distinct objects lacking a Uid never match, even with equal Id values, so such rows
			// stay separate in sets and in Distinct.
			if (x.Uid is null || x.Uid == Guid.Empty || y.Uid is null || y.Uid == Guid.Empty)
			{
				return false;
			}

			return (x.Id == y.Id && x.Uid == y.Uid);

		}

		public int GetHashCode(DocContractNomenclature obj)
		{
			return HashCode.Combine(obj.Id, obj.Uid);
		}
	}
}
