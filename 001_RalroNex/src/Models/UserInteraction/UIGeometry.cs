/*
 * Wraps a Geometry with visibility and enabled flags for data binding. Each setter stores the
 * value and then raises PropertyChanged with the property's name, even when the value is
 * unchanged, so bound views refresh on every assignment.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using JetBrains.Annotations;
using RalroNex.Utils;

namespace RalroNex.Models.UserInteraction
{
    public class UIGeometry : INotifyPropertyChanged
    {
        private Geometry _geometry;
        private bool _visible;
        private bool _enabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public Geometry Geometry
        {
            get => _geometry;
            set
            {
                _geometry = value;
                OnPropertyChanged(nameof(Geometry));
            }
        }

        public bool Visible
        {
            get => _visible;
            set
            {
                _visible = value;
                OnPropertyChanged(nameof(Visible));
            }
        }

        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// The attribute marks this method as the change-notification helper for JetBrains
        /// analysis. CallerMemberName would supply the name, but each setter passes it explicitly.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
