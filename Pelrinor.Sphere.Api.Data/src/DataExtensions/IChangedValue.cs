/*
 * Reports one named value together with its old and new contents.
 */
namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    public interface IChangedValue
    {
        string ValueName { get; }

        object OldValue { get; }

        object NewValue { get; }
    }
}
