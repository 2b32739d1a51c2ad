/*
 * Adds a nullable IndexNumber to the fields inherited from Models.BoardTaskState.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Extensions;

public class BoardTaskStateView : Models.BoardTaskState
{
    public int? IndexNumber { get; set; }
}
