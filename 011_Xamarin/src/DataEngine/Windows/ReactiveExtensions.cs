/*
 * Adds a non-null disposable to a CompositeDisposable and returns it, so calls can be chained.
 */
using System;
using System.Reactive.Disposables;

namespace Xamarin.DataEngine.Windows
{
	public static class ReactiveExtensions
	{
		public static T DisposeWith<T>(this T observable, CompositeDisposable disposables) where T : class, IDisposable
		{
			if (observable != null)
				disposables.Add(observable);

			return observable;
		}
	}
}
