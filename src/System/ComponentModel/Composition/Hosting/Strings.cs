/*
 * The messages of the exceptions that CompositionHost throws.
 */
namespace System.ComponentModel.Composition.Hosting
{
    internal static class Strings
    {
        internal static string InvalidOperationException_GlobalContainerAlreadyInitialized
        {
            get { return "A global container is already set for the application. Initialize is called only once, from the entry point of the application."; }
        }
    }
}
