/*
 * Builds a one-way WPF binding that reads a named string through the shared translation source's
 * indexer.
 */
using System.Windows.Data;

// ReSharper disable once CheckNamespace
namespace LocaResources
{
    public class LocaExtension : Binding
    {
        public LocaExtension(string name) : base($"[{name}]")
        {
            Mode = BindingMode.OneWay;
            Source = TranslationSource.Instance;
        }
    }
}
