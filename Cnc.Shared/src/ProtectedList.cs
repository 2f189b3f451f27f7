using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cnc.Shared
{
    /// <summary>
    /// Provides thread-safe operations for managing a collection of items.
    /// </summary>
    /// <remarks>The <see cref="ProtectedList{T}"/> class encapsulates a list of items
    /// and ensures that all operations on the list are thread-safe. This is particularly useful in
    /// multithreaded environments where concurrent access to shared resources must be synchronized to prevent race
    /// conditions or inconsistent states. The class provides methods to add, remove, and query items, as well as a
    /// property to retrieve the count of items, all of which are thread-safe.</remarks>
    public class ProtectedList<T> : IEnumerable<T>
    {
        // The protected list of items
        protected List<T> list;
        # region LockingObject
        // Lock object to ensure thread safety when modifying the list
        protected object lockObj = new object();
        # endregion
        # region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ProtectedList{T}"/> class.
        /// </summary>
        /// <remarks>This constructor creates an empty list, which
        /// can be populated later using appropriate methods.</remarks>
        public ProtectedList()
        {
            // The parameterless constructor starts with an empty list, so Count is 0 and
            // enumeration yields nothing until Add is called.
            this.list = new List<T>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtectedList{T}"/> class with the specified collection of
        /// items.
        /// </summary>
        /// <remarks>The items in the provided collection are copied into the internal list, ensuring
        /// that the <see cref="ProtectedList{T}"/> does not rely on the original collection for its contents.</remarks>
        /// <param name="items">The collection of items to initialize the <see cref="ProtectedList{T}"/> with. Cannot be null.</param>
        public ProtectedList(IEnumerable<T> items)
        {
            // The items are copied into a new list, so later changes to the source collection are
            // not seen here. A null argument throws before any lock exists.
            this.list = items.ToList();
        }

        # endregion // Constructors

        # region Methods
        /// <summary>
        /// Adds an item to the collection in a thread-safe manner.
        /// </summary>
        /// <remarks>This method ensures thread safety by locking the collection during the operation.
        /// Multiple threads can call this method concurrently without causing data corruption.</remarks>
        /// <param name="item">The item to add.</param>
        public void Add(T item)
        {
            // Every mutation takes the same lock object, so Add and Remove on different threads
            // never interleave inside the list.
            lock (lockObj)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// Removes the specified item from the collection.
        /// </summary>
        /// <remarks>This method is thread-safe and uses a lock to ensure synchronization when modifying
        /// the collection.</remarks>
        /// <param name="item">The item to remove.</param>
        public void Remove(T item)
        {
            lock (lockObj)
            {
                // Only the first matching item is removed. A missing item leaves the list
                // unchanged.
                list.Remove(item);
            }
        }

        /// <summary>
        /// Gets the number of elements currently stored in the collection.
        /// </summary>
        /// <remarks>Accessing this property is thread-safe, as it uses a lock to ensure synchronized access.</remarks>
        public int Count
        {
            get
            {
                lock (lockObj)
                {
                    return list.Count;
                }
            }
        }

        /// <summary>
        /// The result is copied under the lock, so callers can iterate it after the lock is
        /// released even while other threads keep adding.
        /// </summary>
        public IEnumerable<T> Where(System.Func<T, bool> predicate)
        {
            lock (lockObj)
            {
                return list.Where(predicate).ToList();
            }
        }

        # endregion //Methods
        # region IEnumerable<T> Implementation
        /// <summary>
        /// Because this is an iterator, the lock is taken on the first MoveNext and held until
        /// enumeration ends or the enumerator is disposed. A caller that stops early without
        /// disposing keeps the lock held. Calling Add from inside a foreach on the same thread
        /// re-enters the lock and then changes the list, which breaks the running enumeration.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            lock (lockObj)
            {
                foreach (var item in list)
                {
                    yield return item;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        # endregion // IEnumerable<T> Implementation
    }
}
