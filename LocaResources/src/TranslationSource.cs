/*
 * Exposes localized strings to WPF bindings through a single shared instance. Changing its culture
 * raises a change notification, so every bound string is refreshed.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

// ReSharper disable once CheckNamespace
namespace LocaResources
{
    public class TranslationSource : INotifyPropertyChanged
    {
        public static TranslationSource Instance { get; } = new TranslationSource();

        /// <summary>
        /// A null culture, the initial state, makes ResourceManager use the thread's current UI
        /// culture.
        /// </summary>
        public string this[string key] => resManager.GetString(key, currentCulture);
        public CultureInfo CurrentCulture

        {
            get => currentCulture;
            set
            {
                // Setting the same culture again raises no notification.
                if (currentCulture == value)
                {
                    return;
                }

                currentCulture = value;
                // An empty property name tells WPF that all properties changed, so indexer
                // bindings re-read.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        readonly ResourceManager resManager = Loca.ResourceManager;

        CultureInfo currentCulture;
    }
}
