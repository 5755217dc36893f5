/*
 * Fluent helper that adds a disposable to a CompositeDisposable and returns it unchanged; a null
 * input is returned without being added.
 */
using System.Reactive.Disposables;

namespace Xamarin.DataEngine.Windows
{
    public static class ReactiveExtensions
    {
        public static T DisposeWith<T>(this T observable, CompositeDisposable disposables)
            where T : class, System.IDisposable
        {
            if (observable != null) {
                disposables.Add (observable);
            }
 
            return observable;
        }
    }
}
