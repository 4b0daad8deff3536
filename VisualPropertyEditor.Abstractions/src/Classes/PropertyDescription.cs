using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VisualPropertyEditor.Abstractions.Enums;

namespace VisualPropertyEditor.Abstractions.Classes
{
    /// <summary>
    /// One editable property as PropertyHelper resolves it: its shape, its current value in the
    /// field matching GeneralProperty, and for classes and lists the nested descriptions.
    /// </summary>
    internal class PropertyDescription
    {
        public string PropertyName { get; set; }
        public int NestDepth { get; set; }
        public Type PropertyType { get; set; }
        public bool IsDataMember { get; set; }
        public bool HasSetter { get; set; }
        public bool ShouldBeIgnored { get; set; }
        public PossibleTypes GeneralProperty { get; set; }
        public string Description { get; set; }

        public Array AvailableEnumValues { get; set; }
        public object ValueAsEnum { get; set; }
        public string NumericValueAsString { get; set; }
        public string ValueAsString { get; set; }
        public bool ValueAsBool { get; set; }

        /// <summary>
        /// Properties of a class, or the single item template of a list.
        /// </summary>
        public ObservableCollection<PropertyDescription> InnerPropertyDescriptions { get; set; }

        /// <summary>
        /// Kind and class type of a list's items; the items themselves, as edited in the GUI.
        /// </summary>
        public PossibleTypes ListProperty { get; set; }
        public Type ListObjectType { get; set; }
        public ObservableCollection<PropertyDescription> ListItems { get; set; }

        /// <summary>
        /// For a list item: the list it belongs to and its position there.
        /// </summary>
        public ObservableCollection<PropertyDescription> parentListItems { get; set; }
        public int ListItemIndex { get; set; }

        /// <summary>
        /// Item values of a list, filled from ListItems by SaveGUIListDataToList; numeric items are
        /// kept as text and parsed when the list is built.
        /// </summary>
        public List<object> ObjectList { get; set; } = new List<object>();

        /// <summary>
        /// Copies this description; with deep, the nested descriptions are copied too instead of
        /// shared.
        /// </summary>
        public object Clone(bool deep)
        {
            var clone = (PropertyDescription)MemberwiseClone();
            if (deep && InnerPropertyDescriptions != null)
            {
                clone.InnerPropertyDescriptions = new ObservableCollection<PropertyDescription>(InnerPropertyDescriptions.Select(d => (PropertyDescription)d.Clone(true)));
            }
            return clone;
        }

        /// <summary>
        /// Rebuilds ObjectList from the edited ListItems; class items become new objects of their
        /// type filled from their descriptions.
        /// </summary>
        public void SaveGUIListDataToList()
        {
            ObjectList = new List<object>();
            foreach (var item in ListItems ?? new ObservableCollection<PropertyDescription>())
            {
                switch (ListProperty)
                {
                    case PossibleTypes.String:
                        ObjectList.Add(item.ValueAsString);
                        break;
                    case PossibleTypes.Numeric:
                        ObjectList.Add(item.NumericValueAsString);
                        break;
                    case PossibleTypes.Bool:
                        ObjectList.Add(item.ValueAsBool);
                        break;
                    case PossibleTypes.Enum:
                        ObjectList.Add(item.ValueAsEnum);
                        break;
                    case PossibleTypes.Class:
                        ObjectList.Add(PropertyHelper.SetObjectValuesWithPropertyDescription(Activator.CreateInstance(item.PropertyType ?? ListObjectType), item.InnerPropertyDescriptions));
                        break;
                }
            }
        }
    }
}
