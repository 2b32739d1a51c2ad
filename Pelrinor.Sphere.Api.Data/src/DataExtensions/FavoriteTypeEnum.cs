namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    ///     Типы избранных кнопок левого меню
    /// </summary>
    public enum FavoriteTypeEnum
    {
        /// <summary>
        /// Values identify favourite left-menu buttons; they start at 1 and are not bit flags, so
        /// they cannot be combined.
        /// </summary>
        Letters = 1,
        Contracts = 2,
        RatificationsForMe = 3,
        Tasks = 4,
        RatificationsFromMe = 5
    }
}
