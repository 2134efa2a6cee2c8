using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.EFCore
{
    public static class KeyHelper
    {
        /// <summary>
        /// Parses a key written as text. Only Guid and int keys parse; a malformed value throws.
        /// </summary>
        public static TKey ParseKeyValue<TKey>(string value) where TKey : struct, IEquatable<TKey>
        {
            if (typeof(TKey) == typeof(Guid))
                return (TKey)(object)Guid.Parse(value);
            if (typeof(TKey) == typeof(int))
                return (TKey)(object)int.Parse(value);
            throw new NotSupportedException($"Keys of type {typeof(TKey).Name} are not supported.");
        }
    }

    /// <summary>
    /// A table seen through the interface T that its entities implement. It is queried with EF
    /// Core's operators, and New makes an entity of the table's own class for Add.
    /// </summary>
    public interface IEntitySet<T> : IQueryable<T> where T : class
    {
        T New(Action<T> init);
        void Add(T entity);
    }

    public class EntitySet<T, TEntity> : IEntitySet<T> where T : class where TEntity : class, T, new()
    {
        private readonly DbSet<TEntity> set;

        public EntitySet(DbSet<TEntity> set) => this.set = set;

        public T New(Action<T> init)
        {
            var entity = new TEntity();
            init(entity);
            return entity;
        }

        public void Add(T entity) => set.Add((TEntity)entity);

        public Type ElementType => typeof(T);
        public Expression Expression => ((IQueryable)set).Expression;
        public IQueryProvider Provider => ((IQueryable)set).Provider;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<TEntity>)set).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
