// Stand-in for Xamarin.Forms Device, DependencyService, Effect and Command.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        /// <summary>
        /// Always UWP and Desktop here, whatever the machine; Xamarin.Forms reports the platform
        /// and idiom it runs on.
        /// </summary>
        public static string RuntimePlatform => UWP;

        public static TargetIdiom Idiom => TargetIdiom.Desktop;

        /// <summary>
        /// Fixed sizes, 22 for Medium and 14 for the rest, where Xamarin.Forms gives
        /// platform-dependent sizes.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType) => size == NamedSize.Medium ? 22 : 14;

        public static void BeginInvokeOnMainThread(Action action)
        {
            MainLoop.Instance.Post(_ => action(), null);
        }
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, Type> _implementations = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static void Register<TInterface, TImpl>() where TInterface : class where TImpl : class, TInterface
        {
            lock (_instances)
            {
                _implementations[typeof(TInterface)] = typeof(TImpl);
                _instances.Remove(typeof(TInterface));
            }
        }

        // One instance per type, created at the first Get.
        public static T Get<T>() where T : class
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(typeof(T), out var instance) && _implementations.TryGetValue(typeof(T), out var type))
                {
                    _instances[typeof(T)] = instance = Activator.CreateInstance(type);
                }
                return (T)instance;
            }
        }

        public static T Get<T>(DependencyFetchTarget fetchTarget) where T : class => Get<T>();
    }

    // An effect that does nothing.
    public class Effect
    {
        private Effect()
        {
        }

        public static Effect Resolve(string name) => new Effect();
    }

    public class Command : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public Command(Action execute) : this(execute, () => true)
        {
        }

        public Command(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are dropped and the event is never raised, unlike Xamarin.Forms' Command, which
        /// raises it on ChangeCanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => _canExecute();

        public void Execute(object parameter) => _execute();
    }
}
