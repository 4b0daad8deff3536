/*
 * Holds per-type priorities for interactions and looks one up by type name, falling back to a
 * fixed priority when a type has no entry. InteractionPriority is a serializable, change-notifying
 * pair of a type string and an integer, and GetPriority searches a sequence of them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mint.OpticalSystem
{
    [System.Runtime.Serialization.DataContract]
    public class InteractionPriority : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // properties

        string type;

        [System.Runtime.Serialization.DataMember]
        public string Type
        {
            get { return type; }
            set
            {
                if (string.Equals(type, value, System.StringComparison.Ordinal)) return;
                type = value;
                OnPropertyChanged();
            }
        }

        int priority;

        [System.Runtime.Serialization.DataMember]
        public int Priority
        {
            get { return priority; }
            set
            {
                if (priority == value) return;
                priority = value;
                OnPropertyChanged();
            }
        }

        public override string ToString()
        {
            return Type + " : " + Priority.ToString();
        }

        /// <summary>
        /// Priority used when no entry matches; it is zero.
        /// </summary>
        public static int FallbackPriority
        {
            get { return 000; }
        }
    }

    public static class InteractionPriorityExtensions
    {
        public static int GetPriority(this IEnumerable<InteractionPriority> priorities, string type)
        {
            // Matching ignores case through ToUpperInvariant, and the first match wins when
            // entries share a type. The entries' Type and the searched type must both be non-null.
            var priorityContainer = priorities.FirstOrDefault(x => x.Type.ToUpperInvariant() == type.ToUpperInvariant());
            if (priorityContainer == null)
            {
                return InteractionPriority.FallbackPriority;
            }
            return priorityContainer.Priority;
        }
    }
}
