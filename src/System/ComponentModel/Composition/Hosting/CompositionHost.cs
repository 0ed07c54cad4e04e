/*
 * Keeps one application-wide CompositionContainer in a static field that is set at most once. Both
 * Initialize overloads go through TryGetOrCreateContainer. It checks the field, builds the
 * candidate outside the lock, then checks again under the lock and stores the candidate only if
 * the field is still empty. The catalog overload builds its own aggregate catalog and container,
 * and disposes them before rethrowing if a container was already set. The container overload
 * throws InvalidOperationException when another container got there first.
 */
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Linq;

namespace System.ComponentModel.Composition.Hosting
{
    /// <summary>
/// Thread-safe class that allows the application to get a <see cref="CompositionContainer"/>.
/// </summary>
    public static class CompositionHost
    {
        internal static CompositionContainer _container = null;
        private static object _lockObject = new object();

        /// <summary>
                /// Initialize the <see cref="CompositionContainer"/> for the application.
                /// </summary>
                /// <param name="container">
                /// The <see cref="CompositionContainer"/> to set as the global container for the application.
                /// This member cannot be null (Nothing in Visual Basic).
                /// </param>
                /// <exception cref="InvalidOperationException">
                /// A container is already set for the application. The Initialize method should only be called once from the entry point
                /// of the application to set the <see cref="CompositionContainer"/>
                /// </exception>
                public static void Initialize(CompositionContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            CompositionContainer globalContainer = null;

            // The lambda only returns the given container, so nothing is created here, and the out
            // value is not used.
            bool containerAlreadySet = TryGetOrCreateContainer(() => container, out globalContainer);

            // True means another container was stored first; the one passed in is not kept and
            // stays the caller's to handle.
            if (containerAlreadySet)
            {
                throw new InvalidOperationException(
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Strings.InvalidOperationException_GlobalContainerAlreadyInitialized));
            }
        }

        /// <summary>
/// Initialize the <see cref="CompositionContainer"/> for the application.
/// </summary>
/// <param name="catalogs">
/// An array of the <see cref="ComposablePartCatalog"/> that the <see cref="CompositionContainer"/> will expose.
/// </param>
/// <exception cref="ArgumentNullException">
/// <paramref name="catalogs"/> was null.
/// </exception>
/// <exception cref="InvalidOperationException">
/// A container is already set for the application. The Initialize method should only be called once from the entry point
/// of the application to set the <see cref="CompositionContainer"/>
/// </exception>
/// <returns>
/// Returns the <see cref="CompositionContainer"/> that was created as part of the initialization.
/// </returns>
        public static CompositionContainer Initialize(params ComposablePartCatalog[] catalogs)
        {
            AggregateCatalog catalog = new AggregateCatalog(catalogs);
            CompositionContainer container = new CompositionContainer(catalog);

            try
            {
                CompositionHost.Initialize(container);
            }
            catch
            {
                // The container is disposed first. Clearing Catalogs then detaches the caller's
                // catalogs, so disposing the aggregate does not dispose them as well.
                container.Dispose();
                catalog.Catalogs.Clear();
                catalog.Dispose();
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }

            return container;
        }

        internal static bool TryGetOrCreateContainer(Func<CompositionContainer> createContainer, out CompositionContainer globalContainer)
        {
            // This starts as true, and only the call that actually stores its container sets it to
            // false.
            bool containerAlreadySet = true;

            // This approach minimize locking while providing the guarantee that the function will only set the container once.
            if (_container == null)
            {
                // The factory runs outside the lock, so under a race several threads may each
                // build a candidate, and only one of them is stored.
                CompositionContainer newContainer = createContainer();

                bool lockTaken = false;

                try
                {
                    // The ref lockTaken form ensures Monitor.Exit runs only if the lock was really
                    // acquired.
                    Monitor.Enter(_lockObject, ref lockTaken);

                    // This second check under the lock stops two threads that both passed the
                    // first check from both storing a container.
                    if (_container == null)
                    {
                        // Make sure the container reference is not cached and re-reads again because another thread might be trying to check container null.
                        Thread.MemoryBarrier();
                        _container = newContainer;
                        containerAlreadySet = false;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_lockObject);
                    }
                }
            }

            // This returns whichever container is stored, whether it is this call's or an earlier
            // one.
            globalContainer = _container;

            return containerAlreadySet;
        }
    }
}
