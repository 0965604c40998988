// Stand-in for the host's Curse.Common.Base.BaseSingleton<T>: one lazily made instance that
// notifies bindings of its property changes. The host itself is not here.
using System;
using System.ComponentModel;

namespace Curse.Common.Base
{
	public abstract class BaseSingleton<T> : INotifyPropertyChanged where T : new()
	{
		private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

		public static T Instance
		{
			get { return _instance.Value; }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
