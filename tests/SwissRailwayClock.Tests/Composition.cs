using System.ComponentModel.Composition.Hosting;
using SwissRailwayClock.Solnedex;

namespace SwissRailwayClock.Tests
{
    /// <summary>
    /// App's one part that the tests do: the application-wide container, filled once with a catalog
    /// that holds the renderer (App's catalog of the whole program cannot load under Mono).
    /// </summary>
    static class Composition
    {
        public static readonly CompositionContainer Container = CompositionHost.Initialize(new TypeCatalog(typeof(SolnedexClockRenderer)));
    }
}
