namespace MARSHealthCheck.DataAccess
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Exposes prototypical methods for an entity data access layer.
    /// </summary>
    /// <typeparam name="T">The data type of the entity</typeparam>
    public interface IDataAccess<T>
        where T : class
    {
        /// <summary>
        /// Inserts a new <see cref="T"/> instance in the data store.
        /// </summary>
        /// <param name="newItem">The newItem to add</param>
        /// <returns>The added <see cref="T"/>.</returns>
        T Insert(T newItem);

        /// <summary>
        /// Updates the specified <see cref="T"/> instance with the provided changes.
        /// </summary>
        /// <param name="updatedItem">The updated instance</param>
        /// <param name="modifiedPropertyNames">The modified property names</param>
        void Update(T updatedItem, string[] modifiedPropertyNames);

        /// <summary>
        /// Deletes the <see cref="T"/> with the provided <c>id</c>.
        /// </summary>
        /// <param name="id">The id</param>
        void Delete(long id);

        /// <summary>
        /// Gets a <see cref="T"/> by the specified <c>id</c>.
        /// </summary>
        /// <param name="id">The id</param>
        /// <returns>The found <see cref="T"/> or <c>null</c>.</returns>
        T Get(long id);

        /// <summary>
        /// Gets a collection of <see cref="T"/>s by the specified <paramref name="filters"/>.
        /// </summary>
        /// <param name="filters">The filters</param>
        /// <returns>A collection of <see cref="T"/>s</returns>
        Collection<T> List(Dictionary<string, object> filters);
    }
}
